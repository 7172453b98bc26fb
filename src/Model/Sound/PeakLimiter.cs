/*
 * Softly compresses audio samples above 0.85 in magnitude so that a peak of 1.5 lands exactly on
 * 1.0. Anything louder is clamped to ±1.
 */
namespace LFSRecord2.Model.Sound
{
	internal static class PeakLimiter
	{
		static float _limitThreshold = 0.85f;
		static float _limitRoom = (1.0f - _limitThreshold);
		static float _maxPeak = 1.5f;  // 150%
		static float _maxRoom = (_maxPeak - _limitThreshold);
		/// <summary>
		/// Static fields initialise in text order, so each one depends on those above it. This
		/// scale works out to 0.15 / 0.65, about 0.2308.
		/// </summary>
		static float _peakLimitMult = (_limitRoom / _maxRoom);

		public static float Limit(float sample)
		{
			float fReal;
			float level;

			// Positive Number
			if (sample >= 0.0f)
			{
				if (sample < _limitThreshold)
				{
					level = sample;
				}
				else
				{
					// For example, 1.0 gives 0.85 + 0.15 × 0.2308 ≈ 0.885.
					fReal = (sample - _limitThreshold) * _peakLimitMult;
					level = (_limitThreshold + fReal);

					if (level > 1.0f)
						level = 1.0f;
				}
			}

			// Negative Number
			else
			{
				if (sample > -_limitThreshold)
				{
					level = sample;
				}
				else
				{
					// Negative samples are mirrored, limited like positive ones, then negated
					// back.
					sample = -(sample);
					fReal = (sample - _limitThreshold) * _peakLimitMult;
					level = (_limitThreshold + fReal);

					if (level > 1.0f)
						level = -1.0f;
					else
						level = -level;
				}
			}

			return level;
		}
	}
}
