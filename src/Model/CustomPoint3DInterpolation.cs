using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Media3D;
using LFSRecord2.Misc;
using LFSRecord2.Structures;

namespace LFSRecord2.Model
{
    /// <summary>
    /// Interpolation of Point3D key frames: the per-frame sections of a property's animation path.
    /// A section runs from one key frame up to the frame before the next one; each entry's BezierTime is the path length to the next frame.
    /// </summary>
    public static class CustomPoint3DInterpolation
    {
        /// <summary>
        /// Returns the point at t (0..1) on the straight line from a to b.
        /// </summary>
        public static Point3D InterpolateLinear(Point3D a, Point3D b, double t)
        {
            return new Point3D(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }

        /// <summary>
        /// Creates the frames from key frame a up to key frame b along a straight line, eased in time.
        /// </summary>
        public static Point3DFrameCacheObject[] createLinearSection(CustomPoint3DKeyFrame a, CustomPoint3DKeyFrame b)
        {
            // b must lie at a later frame than a. When both are at the same frame, the section is
            // empty.
            int numFrames = b.FrameNum - a.FrameNum;
            Point3DFrameCacheObject[] section = new Point3DFrameCacheObject[numFrames];
            Point3D next = a.Value;
            for (int i = 0; i < numFrames; i++)
            {
                Point3D current = next;
                // Entry i holds the point at eased time i / numFrames. Its BezierTime is the
                // distance to the point at (i + 1) / numFrames, so the last entry reaches b.Value
                // exactly.
                next = InterpolateLinear(a.Value, b.Value, CustomDoubleEase.EasingCore((double)(i + 1) / numFrames, a.EaseOutValue, b.EaseInValue));
                section[i] = new Point3DFrameCacheObject() { Value = current, BezierTime = MathHelper.PointDistance(current, next) };
            }
            return section;
        }

        /// <summary>
        /// Creates the frames from key frame a up to key frame b along the bezier curve of their handles
        /// (a linear side has its control point on its key), moving at constant speed along the curve, eased in time.
        /// </summary>
        public static Point3DFrameCacheObject[] createBezierSection(CustomPoint3DKeyFrame a, CustomPoint3DKeyFrame b)
        {
            int numFrames = b.FrameNum - a.FrameNum;
            Point3D[] controls = BezierControls(a, b);
            // There are at least 100 samples, or 4 per frame on long sections; for example, 50
            // frames give 200 samples.
            List<CustomPoint3DKeyFrameHelper> samples = SampleBezier(controls, Math.Max(100, numFrames * 4));
            double length = samples[samples.Count - 1].BezierTime;
            // Side effect: a keeps the length of the curve to b.
            a.DistanceToNextKeyFrame = length;

            Point3DFrameCacheObject[] section = new Point3DFrameCacheObject[numFrames];
            int sample = 1;
            double previousDistance = 0;
            for (int i = 0; i < numFrames; i++)
            {
                // The eased fraction is taken of the path length, not of the curve parameter, so
                // with no easing the speed along the curve is constant.
                double distance = length * CustomDoubleEase.EasingCore((double)i / numFrames, a.EaseOutValue, b.EaseInValue);
                // sample only moves forward, which assumes distance does not decrease as i grows.
                while (sample < samples.Count - 1 && samples[sample].BezierTime < distance)
                {
                    sample++;
                }
                CustomPoint3DKeyFrameHelper s0 = samples[sample - 1];
                CustomPoint3DKeyFrameHelper s1 = samples[sample];
                double span = s1.BezierTime - s0.BezierTime;
                // span is 0 when two samples coincide, such as on a curve whose controls all sit
                // at one point. The first sample is then used instead of dividing by zero.
                Point3D value = InterpolateLinear(s0.Value, s1.Value, (span > 0) ? (distance - s0.BezierTime) / span : 0);
                section[i] = new Point3DFrameCacheObject() { Value = value };
                if (i > 0)
                {
                    // The step length of frame i - 1 is known only once the distance of frame i is
                    // known.
                    section[i - 1].BezierTime = distance - previousDistance;
                }
                previousDistance = distance;
            }
            // numFrames must be at least 1 here, and the last frame's step runs to the end of the
            // curve.
            section[numFrames - 1].BezierTime = length - previousDistance;
            return section;
        }

        /// <summary>
        /// Writes the bezier handles of a key frame inserted between prev and next so that the path keeps its shape:
        /// the old curve from prev to next is split where it passes the inserted key's frame (de Casteljau).
        /// </summary>
        /// <param name="key">The inserted key frame.</param>
        /// <param name="prev">The key frame before it.</param>
        /// <param name="next">The key frame after it.</param>
        /// <param name="cache">The property's frame cache from before the insertion.</param>
        /// <param name="firstKeyFrameNum">The frame of the property's first key frame (the first frame of the cache).</param>
        public static void writeHandlesForInsertedBezierPoint(CustomPoint3DKeyFrame key, CustomPoint3DKeyFrame prev, CustomPoint3DKeyFrame next, Collection<Point3DFrameCacheObject> cache, int firstKeyFrameNum)
        {
            Point3D[] p = BezierControls(prev, next);

            // the old path's point at the key's frame, and the curve parameter nearest to it
            int cacheIndex = key.FrameNum - firstKeyFrameNum;
            // A frame outside the cache falls back to the key's own value.
            Point3D onPath = (cacheIndex >= 0 && cacheIndex < cache.Count) ? cache[cacheIndex].Value : key.Value;
            // The nearest of 201 samples is found by brute force. s is a curve parameter, not a
            // fraction of the path length.
            List<CustomPoint3DKeyFrameHelper> samples = SampleBezier(p, 200);
            CustomPoint3DKeyFrameHelper nearest = samples[0];
            foreach (CustomPoint3DKeyFrameHelper sample in samples)
            {
                if (MathHelper.PointDistance(sample.Value, onPath) < MathHelper.PointDistance(nearest.Value, onPath))
                {
                    nearest = sample;
                }
            }
            double s = nearest.NormalizedTime;

            // The split at s gives the left curve p[0], p01, p012 and the right curve p123, p23,
            // p[3]. Both meet at the point between p012 and p123.
            Point3D p01 = InterpolateLinear(p[0], p[1], s);
            Point3D p12 = InterpolateLinear(p[1], p[2], s);
            Point3D p23 = InterpolateLinear(p[2], p[3], s);
            Point3D p012 = InterpolateLinear(p01, p12, s);
            Point3D p123 = InterpolateLinear(p12, p23, s);

            // A linear side has its control on its key, so only bezier sides of the neighbours get
            // new handles.
            if (prev.InterpolationTypeOut == KeyFrameInterpolationTypes.Bezier)
            {
                prev.BezierControlOut = (Point3D)(p01 - p[0]);
            }
            if (next.InterpolationTypeIn == KeyFrameInterpolationTypes.Bezier)
            {
                next.BezierControlIn = (Point3D)(p23 - p[3]);
            }
            // Handles are stored as offsets from their key, as BezierControls expects.
            key.BezierControlIn = (Point3D)(p012 - key.Value);
            key.BezierControlOut = (Point3D)(p123 - key.Value);
        }

        /// <summary>
        /// Returns the four control points of the curve from a to b (the handles are stored relative to their key).
        /// </summary>
        private static Point3D[] BezierControls(CustomPoint3DKeyFrame a, CustomPoint3DKeyFrame b)
        {
            // A linear side puts its control point on its own key.
            Point3D c1 = (a.InterpolationTypeOut == KeyFrameInterpolationTypes.Bezier) ? a.Value + (Vector3D)a.BezierControlOut : a.Value;
            Point3D c2 = (b.InterpolationTypeIn == KeyFrameInterpolationTypes.Bezier) ? b.Value + (Vector3D)b.BezierControlIn : b.Value;
            return new Point3D[] { a.Value, c1, c2, b.Value };
        }

        /// <summary>
        /// Samples a cubic bezier curve at evenly spaced parameters; each sample's BezierTime is the path length from the start.
        /// </summary>
        private static List<CustomPoint3DKeyFrameHelper> SampleBezier(Point3D[] p, int numSteps)
        {
            List<CustomPoint3DKeyFrameHelper> samples = new List<CustomPoint3DKeyFrameHelper>(numSteps + 1);
            for (int i = 0; i <= numSteps; i++)
            {
                double t = (double)i / numSteps;
                double u = 1 - t;
                // Cubic Bernstein weights at t. Their sum is 1, so the samples run from p[0] at t
                // = 0 to p[3] at t = 1.
                double b0 = u * u * u, b1 = 3 * u * u * t, b2 = 3 * u * t * t, b3 = t * t * t;
                CustomPoint3DKeyFrameHelper sample = new CustomPoint3DKeyFrameHelper(t, new Point3D(
                    b0 * p[0].X + b1 * p[1].X + b2 * p[2].X + b3 * p[3].X,
                    b0 * p[0].Y + b1 * p[1].Y + b2 * p[2].Y + b3 * p[3].Y,
                    b0 * p[0].Z + b1 * p[1].Z + b2 * p[2].Z + b3 * p[3].Z));
                if (i > 0)
                {
                    CustomPoint3DKeyFrameHelper last = samples[i - 1];
                    // The lengths of the straight steps add up, so the last sample's BezierTime is
                    // the curve length that createBezierSection uses.
                    sample.BezierTime = last.BezierTime + MathHelper.PointDistance(last.Value, sample.Value);
                }
                samples.Add(sample);
            }
            return samples;
        }
    }
}
