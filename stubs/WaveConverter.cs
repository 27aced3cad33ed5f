// Stand-in for the maker's BraraTia.SoundFoundation library, which no registry serves:
// reads a WAV file with NAudio and writes it as an FWAV (.bfwav) file in PCM8, PCM16 or
// DSP ADPCM, looped or not, laid out as ../shared/fwav-format.md says.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using BraraTia.SoundFoundation.FileFormats.BraraTiaBinary;
using BraraTia.SoundFoundation.Projects;
using NAudio.Wave;

namespace BraraTia.SoundFoundation.Conversion.BraraTiaBinary
{
    public class WaveConverter
    {
        public WaveConverter(string signature, BinaryVersion version, bool isLittleEndian)
        {
            this.signature = signature;
            this.version = version;
            this.isLittleEndian = isLittleEndian;
        }

        /// <summary>
        /// A loop point of -1 is one the user did not set; an end of int.MaxValue is the last frame.
        /// </summary>
        public void Convert(string inputFilePath, string outputFilePath, WaveEncoding encoding, int loopStart, int loopEnd)
        {
            int sampleRate;
            short[][] channels = ReadWave(inputFilePath, out sampleRate);
            int frameCount = channels[0].Length;
            bool isLooped = 0 <= loopStart || 0 <= loopEnd;

            loopStart = Math.Max(loopStart, 0);
            if (loopEnd < 0 || loopEnd == int.MaxValue)
            {
                loopEnd = frameCount;
            }

            if (frameCount < loopEnd)
            {
                throw new Exception(string.Format("循环结束帧 {0} 超出了波形的末尾 ({1} 帧).", loopEnd, frameCount));
            }

            if (isLooped && loopEnd <= loopStart)
            {
                throw new Exception(string.Format("循环起始帧 {0} 必须在循环结束帧 {1} 之前.", loopStart, loopEnd));
            }

            int channelCount = channels.Length;
            var samples = new byte[channelCount][];
            var adpcmInfos = new short[channelCount][];

            for (int c = 0; c < channelCount; c++)
            {
                Array.Resize(ref channels[c], loopEnd);
                samples[c] = this.EncodeSamples(channels[c], encoding, isLooped, loopStart, out adpcmInfos[c]);
            }

            this.Write(outputFilePath, encoding, isLooped, sampleRate, loopStart, loopEnd, samples, adpcmInfos);
        }

        #region Private Methods

        private static short[][] ReadWave(string path, out int sampleRate)
        {
            using (var reader = new WaveFileReader(path))
            {
                int channelCount = reader.WaveFormat.Channels;
                ISampleProvider provider = reader.ToSampleProvider();
                var values = new List<float>();
                var buffer = new float[4096 * channelCount];
                int count;

                sampleRate = reader.WaveFormat.SampleRate;

                while ((count = provider.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        values.Add(buffer[i]);
                    }
                }

                var channels = new short[channelCount][];

                for (int c = 0; c < channelCount; c++)
                {
                    channels[c] = new short[values.Count / channelCount];

                    for (int f = 0; f < channels[c].Length; f++)
                    {
                        double value = Math.Round(values[f * channelCount + c] * 32768.0);
                        channels[c][f] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
                    }
                }

                return channels;
            }
        }

        /// <summary>
        /// Returns one channel's sample bytes; for DSP ADPCM also its info: 16 coefficients,
        /// the context, the loop context and the padding, one short each.
        /// </summary>
        private byte[] EncodeSamples(short[] channel, WaveEncoding encoding, bool isLooped, int loopStart, out short[] adpcmInfo)
        {
            adpcmInfo = null;

            if (encoding == WaveEncoding.Pcm8)
            {
                var bytes = new byte[channel.Length];

                for (int i = 0; i < channel.Length; i++)
                {
                    bytes[i] = (byte)(channel[i] >> 8);
                }
                return bytes;
            }

            if (encoding == WaveEncoding.Pcm16)
            {
                var bytes = new byte[channel.Length * 2];

                for (int i = 0; i < channel.Length; i++)
                {
                    this.Put(bytes, i * 2, channel[i], 2);
                }
                return bytes;
            }

            short[] coefficients;
            short[] decoded;
            byte[] data = DspAdpcmEncoder.Encode(channel, out coefficients, out decoded);

            adpcmInfo = new short[23];
            coefficients.CopyTo(adpcmInfo, 0);
            adpcmInfo[16] = data.Length > 0 ? data[0] : (short)0;

            if (isLooped)
            {
                adpcmInfo[19] = data[loopStart / DspAdpcmEncoder.SamplesPerFrame * DspAdpcmEncoder.BytesPerFrame];
                adpcmInfo[20] = loopStart >= 1 ? decoded[loopStart - 1] : (short)0;
                adpcmInfo[21] = loopStart >= 2 ? decoded[loopStart - 2] : (short)0;
            }
            return data;
        }

        private void Write(string path, WaveEncoding encoding, bool isLooped, int sampleRate, int loopStart, int frameCount, byte[][] samples, short[][] adpcmInfos)
        {
            int channelCount = samples.Length;
            int adpcmInfoSize = encoding == WaveEncoding.DspAdpcm ? 0x2E : 0;
            int infoSize = Align(0x20 + channelCount * (8 + ChannelInfoSize + adpcmInfoSize));
            var sampleOffsets = new int[channelCount];
            int dataSize = 8;

            for (int c = 0; c < channelCount; c++)
            {
                sampleOffsets[c] = Align(dataSize);
                dataSize = sampleOffsets[c] + samples[c].Length;
            }
            dataSize = Align(dataSize);

            int dataOffset = HeaderSize + infoSize;
            var file = new byte[dataOffset + dataSize];

            Encoding.ASCII.GetBytes(this.signature).CopyTo(file, 0);
            this.Put(file, 0x04, 0xFEFF, 2);
            this.Put(file, 0x06, HeaderSize, 2);
            this.version.Bytes.CopyTo(file, 0x08);
            this.Put(file, 0x0C, file.Length, 4);
            this.Put(file, 0x10, 2, 2);
            this.Put(file, 0x14, 0x7000, 2);
            this.Put(file, 0x18, HeaderSize, 4);
            this.Put(file, 0x1C, infoSize, 4);
            this.Put(file, 0x20, 0x7001, 2);
            this.Put(file, 0x24, dataOffset, 4);
            this.Put(file, 0x28, dataSize, 4);

            int info = HeaderSize;
            Encoding.ASCII.GetBytes("INFO").CopyTo(file, info);
            this.Put(file, info + 0x04, infoSize, 4);
            file[info + 0x08] = (byte)encoding;
            file[info + 0x09] = (byte)(isLooped ? 1 : 0);
            this.Put(file, info + 0x0C, sampleRate, 4);
            this.Put(file, info + 0x10, isLooped ? loopStart : 0, 4);
            this.Put(file, info + 0x14, frameCount, 4);
            this.Put(file, info + 0x1C, channelCount, 4);

            int channelInfos = 0x20 + channelCount * 8;
            int firstAdpcmInfo = channelInfos + channelCount * ChannelInfoSize;

            for (int c = 0; c < channelCount; c++)
            {
                int channelInfo = channelInfos + c * ChannelInfoSize;
                int adpcmInfo = firstAdpcmInfo + c * adpcmInfoSize;

                this.Put(file, info + 0x20 + c * 8, 0x7100, 2);
                this.Put(file, info + 0x20 + c * 8 + 4, channelInfo - 0x1C, 4);
                this.Put(file, info + channelInfo, 0x1F00, 2);
                this.Put(file, info + channelInfo + 4, sampleOffsets[c] - 8, 4);

                if (adpcmInfos[c] == null)
                {
                    this.Put(file, info + channelInfo + 12, -1, 4);
                    continue;
                }

                this.Put(file, info + channelInfo + 8, 0x0300, 2);
                this.Put(file, info + channelInfo + 12, adpcmInfo - channelInfo, 4);

                for (int i = 0; i < adpcmInfos[c].Length; i++)
                {
                    this.Put(file, info + adpcmInfo + i * 2, adpcmInfos[c][i], 2);
                }
            }

            Encoding.ASCII.GetBytes("DATA").CopyTo(file, dataOffset);
            this.Put(file, dataOffset + 4, dataSize, 4);

            for (int c = 0; c < channelCount; c++)
            {
                samples[c].CopyTo(file, dataOffset + sampleOffsets[c]);
            }

            File.WriteAllBytes(path, file);
        }

        /// <summary>
        /// Writes the low size bytes of value in the file's byte order.
        /// </summary>
        private void Put(byte[] buffer, int offset, long value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                int shift = 8 * (this.isLittleEndian ? i : size - 1 - i);
                buffer[offset + i] = (byte)(value >> shift);
            }
        }

        private static int Align(int value)
        {
            return (value + 0x1F) & ~0x1F;
        }

        #endregion

        #region Fields

        private const int HeaderSize = 0x40;
        private const int ChannelInfoSize = 20;

        private string signature;
        private BinaryVersion version;
        private bool isLittleEndian;

        #endregion
    }
}
