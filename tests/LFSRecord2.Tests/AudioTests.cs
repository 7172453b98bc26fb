/*
 * Tests that WaveStream reads WAV and AIFF headers and samples, that ByteBuffer turns big-endian
 * words, that AudioLayer mixes 8-bit AIFF, and that non-audio files are refused. Each test builds
 * a small sound file in memory, writes it to the temporary path and opens it. xUnit makes a new
 * instance for each test and then calls Dispose, so each test gets its own file and deletes it.
 */
using System;
using System.IO;
using System.Text;
using LFSRecord2.Misc;
using LFSRecord2.Model;
using LFSRecord2.Model.Media;
using LFSRecord2.Model.Sound;
using Xunit;

namespace LFSRecord2.Tests
{
    public class AudioTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file, which each test then overwrites.
        /// </summary>
        readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        // RIFF/WAVE, 8000 Hz, 16 bit stereo; an odd-sized chunk before "fmt " (padded to even); dataSize as the header says
        static byte[] Wav(short[] samples, int dataSize)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("LIST"));
            // The LIST chunk says 3 bytes but 4 are written. The fourth byte is the pad that evens
            // an odd chunk, so a reader that skips only 3 bytes lands one byte short of "fmt ".
            w.Write(3);
            w.Write(new byte[] { 1, 2, 3, 0 });
            w.Write(Encoding.ASCII.GetBytes("fmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)2);
            w.Write(8000);
            // Byte rate 32000 is 8000 Hz times 4 bytes per frame, and block align 4 is 2 channels
            // times 2 bytes.
            w.Write(32000);
            w.Write((short)4);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            // dataSize is written apart from the samples, so the header can promise more bytes
            // than follow.
            w.Write(dataSize);
            foreach (short s in samples)
            {
                w.Write(s);
            }
            return ms.ToArray();
        }

        [Fact]
        public void Wav_ReadsFormatLengthAndSamples()
        {
            File.WriteAllBytes(_path, Wav(new short[] { 1, -2, 3, -4, 0x1234, -0x1234 }, 12));

            using (WaveStream ws = new WaveStream(_path))
            {
                Assert.Equal(WaveTypes.Wav, ws.AudioType);
                Assert.Equal(2, ws.Format.nChannels);
                Assert.Equal(8000, ws.Format.nSamplesPerSec);
                Assert.Equal(16, ws.Format.wBitsPerSample);
                Assert.Equal(4, ws.Format.nBlockAlign);
                // 12 bytes are 6 samples, which make 3 stereo frames, so the duration is 3/8000 s,
                // compared to 9 decimal places.
                Assert.Equal(12, ws.Length);
                Assert.Equal(3.0 / 8000, ws.Duration, 9);

                byte[] buf = new byte[8];
                // Position 4 skips the first frame (1, -2). Only 8 bytes remain, so the first read
                // returns 8 and the second returns 0.
                ws.Position = 4;
                Assert.Equal(8, ws.Read(buf, 0, 8));
                Assert.Equal(3, BitConverter.ToInt16(buf, 0));
                Assert.Equal(-4, BitConverter.ToInt16(buf, 2));
                Assert.Equal(0x1234, BitConverter.ToInt16(buf, 4));
                Assert.Equal(0, ws.Read(buf, 0, 8));
            }
        }

        [Fact]
        public void Wav_CutOffData_LengthIsWholeSampleFramesPresent()
        {
            // The header promises 400 bytes, the file holds 10: two whole stereo frames
            byte[] wav = Wav(new short[] { 1, 2, 3, 4, 5 }, 400);
            File.WriteAllBytes(_path, wav);

            using (WaveStream ws = new WaveStream(_path))
            {
                // The fifth sample, 2 bytes, is half a frame and is not counted.
                Assert.Equal(8, ws.Length);
            }
        }

        // FORM/AIFF, 22050 Hz mono of the given bits, the sample data as given
        static byte[] Aiff(byte bits, byte[] samples)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("FORM"));
            w.Write(new byte[4]);
            w.Write(Encoding.ASCII.GetBytes("AIFF"));
            w.Write(Encoding.ASCII.GetBytes("COMM"));
            // 18 bytes: channels 2, frames 4, bits 2 and the 10-byte extended sample rate, all
            // big-endian.
            w.Write(new byte[] { 0, 0, 0, 18 });
            w.Write(new byte[] { 0, 1 });               // 1 channel
            w.Write(new byte[] { 0, 0, 0, 2 });         // sample frames (not read)
            w.Write(new byte[] { 0, bits });
            w.Write(new byte[] { 0x40, 0x0D });         // 22050 as 80 bit extended: exponent 16383 + 14,
            byte[] mantissa = BitConverter.GetBytes(22050UL << 49);
            Array.Reverse(mantissa);
            w.Write(mantissa);                          // mantissa 22050 / 2^14 with the leading 1 at bit 63
            w.Write(Encoding.ASCII.GetBytes("SSND"));
            // SSND size is the 8 bytes of offset and block size plus the samples, held in one byte
            // here.
            w.Write(new byte[] { 0, 0, 0, (byte)(8 + samples.Length) });
            w.Write(new byte[8]);                       // offset 0, block size 0
            w.Write(samples);
            return ms.ToArray();
        }

        [Fact]
        public void Aiff_SamplesAreBigEndianAndByteBufferTurnsThem()
        {
            // Two 16-bit big-endian samples, 0x1234 and 0xFFFE (-2).
            File.WriteAllBytes(_path, Aiff(16, new byte[] { 0x12, 0x34, 0xFF, 0xFE }));

            using (WaveStream ws = new WaveStream(_path))
            {
                Assert.Equal(WaveTypes.Aif, ws.AudioType);
                Assert.Equal(1, ws.Format.nChannels);
                Assert.Equal(22050, ws.Format.nSamplesPerSec);
                Assert.Equal(4, ws.Length);

                // In BigEndian mode, ReadBytes hands back each 2-byte word reversed. On a
                // little-endian machine, BitConverter then reads the values as written.
                ByteBuffer audio = new ByteBuffer(4, EndianTypes.BigEndian);
                Assert.Equal(4, ws.Read(audio.Buf, 0, 4));
                byte[] word = new byte[2];
                audio.ReadBytes(word, 0, 2);
                Assert.Equal(0x1234, BitConverter.ToInt16(word, 0));
                audio.ReadBytes(word, 0, 2);
                Assert.Equal(-2, BitConverter.ToInt16(word, 0));
            }
        }

        [Fact]
        public void AudioLayer_Mixes8BitAiffAsSigned()
        {
            // 8-bit AIFF samples are signed: 0x80 is -128 and gives -1, 0xC0 is -64 and gives
            // -0.5, 64 gives 0.5 and 127 gives 127/128, each divided by 128.
            File.WriteAllBytes(_path, Aiff(8, new byte[] { 0, 127, 0x80, 64, 0xC0, 0 }));

            using (WaveStream ws = new WaveStream(_path))
            {
                AudioLayer layer = new AudioLayer(0, "Audio", new object());
                AudioRegion ar = new AudioRegion(layer, 0, new MediaAudioIdent { AudioFilePath = _path, MediaIndex = -1 }, ws);
                layer.AddRegion(ar);
                float[] expected = { 0, 127 / 128f, -1, 0.5f, -0.5f, 0 };

                // mono output, then stereo output (the mono region on both channels)
                Assert.Equal(expected, layer.ReadAudio(new WaveFormatEx(22050, 16, 1), 6, 6)[0]);
                // The mono read moved the playback pointer, so it is reset for the stereo read to
                // mix the same six samples.
                ar.PlaybackPtr = 0;
                float[][] stereo = layer.ReadAudio(new WaveFormatEx(22050, 16, 2), 6, 6);
                Assert.Equal(expected, stereo[0]);
                Assert.Equal(expected, stereo[1]);
            }
        }

        [Fact]
        public void NotAudio_IsRefused()
        {
            // Plain text has neither a RIFF nor a FORM header.
            File.WriteAllText(_path, "This is not a sound file, just some text.");

            Assert.Throws<InvalidDataException>(() => new WaveStream(_path));
        }
    }
}
