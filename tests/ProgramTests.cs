/*
 * Runs the built program under mono on WAV files written into a fresh temporary folder, then reads
 * its FWAV output byte by byte to check the header, the INFO fields and the decoded samples. Each
 * test makes its inputs with MakeWave, starts the program with Run and checks the exit code, the
 * two streams and the files left behind. AssertFile finds each channel through ChannelInfo,
 * AdpcmInfo and SampleOffset and rebuilds its samples with Decode. All multi-byte fields are read
 * big-endian by Read. The last parser test builds CommandLineParser directly instead of starting a
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using NAudio.Wave;
using Xunit;

namespace BraraTia.WaveConverterCafe.Tests
{
    /// <summary>
    /// Starts the built program under mono as a user does, in a folder of its own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Length of every generated channel, so it is also the INFO frame count whenever no loop
        /// end is given.
        /// </summary>
        private const int Frames = 3000;
        /// <summary>
        /// A random folder per test instance; Run uses it as the working directory, so relative
        /// input and output names land here.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            // Deletes recursively, so every file a run wrote goes with the folder.
            Directory.Delete(this.folder, true);
        }

        #region Jobs

        [Fact]
        public void ConvertWritesDspAdpcmBesideEachInput()
        {
            short[][] a = this.MakeWave("a.wav", 2, 16);
            short[][] b = this.MakeWave("b.wav", 1, 8);

            // No encoding option is given, so DSP ADPCM (INFO encoding 2) is the default, and
            // without -v nothing is printed. The 8-bit mono input is checked against its 16-bit
            // view from MakeWave.
            var run = this.Run("a.wav", "b.wav");

            Assert.Equal(0, run.Code);
            Assert.Equal(string.Empty, run.Output);
            this.AssertFile("a.dspadpcm.bfwav", 2, a, false, 0, Frames);
            this.AssertFile("b.dspadpcm.bfwav", 2, b, false, 0, Frames);
        }

        [Theory]
        [InlineData("--pcm16", 1)]
        [InlineData("--pcm8", 0)]
        [InlineData("--dspadpcm", 2)]
        public void EncodingOptionChoosesTheEncodingAndTheName(string option, int encoding)
        {
            short[][] a = this.MakeWave("a.wav", 2, 16);

            Assert.Equal(0, this.Run(option, "a.wav").Code);
            // The output name is the input stem plus the option without its two dashes, for
            // example "--pcm8" gives "a.pcm8.bfwav".
            this.AssertFile("a." + option.Substring(2) + ".bfwav", encoding, a, false, 0, Frames);
        }

        [Fact]
        public void LoopPointsAreWrittenAndCheckedAgainstTheWave()
        {
            short[][] a = this.MakeWave("a.wav", 2, 16);

            Assert.Equal(0, this.Run("--loopStart", "100", "--loopEnd", "2000", "a.wav").Code);
            // Samples are cut at the loop end, so INFO holds 2000 as the frame count.
            short[][] decoded = this.AssertFile("a.dspadpcm.bfwav", 2, a, true, 100, 2000);
            byte[] file = File.ReadAllBytes(Path.Combine(this.folder, "a.dspadpcm.bfwav"));
            // The second channel (index 1) is checked, so per-channel offsets are exercised too.
            int adpcmInfo = AdpcmInfo(file, 1);
            // ADPCM info bytes 38, 40 and 42 are shorts 19, 20 and 21: the header byte of the
            // frame holding sample 100 (100 / 14 = 7 frames in, 7 * 8 = 56 bytes), then decoded
            // samples 99 and 98 as the loop history.
            Assert.Equal(file[SampleOffset(file, 1) + 100 / 14 * 8], Read(file, adpcmInfo + 38, 2));
            Assert.Equal(decoded[1][99], (short)Read(file, adpcmInfo + 40, 2));
            Assert.Equal(decoded[1][98], (short)Read(file, adpcmInfo + 42, 2));

            // A loop end of END still marks the file looped, with start 0 and end at the full 3000
            // frames.
            Assert.Equal(0, this.Run("--pcm16", "--loopEnd", "END", "a.wav").Code);
            this.AssertFile("a.pcm16.bfwav", 1, a, true, 0, Frames);

            // Removed first so the final check shows that neither failing run writes a file.
            File.Delete(Path.Combine(this.folder, "a.dspadpcm.bfwav"));
            var pastEnd = this.Run("--loopEnd", "3001", "a.wav");
            Assert.Equal(1, pastEnd.Code);
            Assert.Contains("循环结束帧 3001 超出了波形的末尾", pastEnd.Error);
            // The end defaults to the 3000-frame length, so a start of 3000 is not before it and
            // is rejected.
            var startAtEnd = this.Run("--loopStart", "3000", "a.wav");
            Assert.Equal(1, startAtEnd.Code);
            Assert.Contains("循环起始帧 3000 必须在循环结束帧 3000 之前", startAtEnd.Error);
            Assert.False(File.Exists(Path.Combine(this.folder, "a.dspadpcm.bfwav")));
        }

        [Fact]
        public void OutputPathIsWrittenWithItsFolders()
        {
            short[][] a = this.MakeWave("a.wav", 1, 16);

            // Neither folder exists yet; the run must create them under the working directory.
            Assert.Equal(0, this.Run("-o", Path.Combine("new", "dir", "out.bfwav"), "a.wav").Code);
            this.AssertFile(Path.Combine("new", "dir", "out.bfwav"), 2, a, false, 0, Frames);
        }

        [Fact]
        public void UpdateConvertsOnlyAnInputNewerThanItsOutput()
        {
            this.MakeWave("a.wav", 1, 16);
            string input = Path.Combine(this.folder, "a.wav");
            string output = Path.Combine(this.folder, "a.dspadpcm.bfwav");

            Assert.Equal(0, this.Run("-u", "a.wav").Code);
            Assert.True(File.Exists(output));

            var time = new DateTime(2026, 1, 1, 12, 0, 0);
            File.WriteAllText(output, "old");
            File.SetLastWriteTime(input, time);
            File.SetLastWriteTime(output, time);
            Assert.Equal(0, this.Run("--update", "a.wav").Code);
            Assert.Equal("old", File.ReadAllText(output));

            // Only once the output is a second older is the input converted again, which restores
            // the FWAV signature.
            File.SetLastWriteTime(output, time.AddSeconds(-1));
            Assert.Equal(0, this.Run("--update", "a.wav").Code);
            Assert.Equal("FWAV", Encoding.ASCII.GetString(File.ReadAllBytes(output), 0, 4));
        }

        [Theory]
        [InlineData("-v")]
        [InlineData("--verbose")]
        public void VerbosePrintsEachConversion(string option)
        {
            this.MakeWave("a.wav", 1, 16);
            string input = Path.Combine(this.folder, "a.wav");

            var run = this.Run(option, "a.wav");

            Assert.Equal(0, run.Code);
            // Both paths are printed in full because the working folder is absolute.
            Assert.Equal("convert " + input + " -> " + Path.Combine(this.folder, "a.dspadpcm.bfwav"), run.Output.Trim());
        }

        [Theory]
        [InlineData("-h")]
        [InlineData("--help")]
        public void HelpPrintsTheUsageAndFails(string option)
        {
            var run = this.Run(option);

            // Help exits with 1, like the error cases, rather than 0.
            Assert.Equal(1, run.Code);
            Assert.StartsWith("WaveConverterCafe Ver." + ExeAssembly.GetName().Version, run.Output);
            Assert.Contains("Copyright (C) 2026 WaveConverterCafe developers", run.Output);
            Assert.Contains("  -v, --verbose  ", run.Output);
            Assert.Contains("  -u, --update  ", run.Output);
            Assert.Contains("  -h, --help  ", run.Output);
        }

        [Fact]
        public void MissingInputsFailWithoutOutput()
        {
            this.MakeWave("a.wav", 1, 16);

            var none = this.Run();
            Assert.Equal(1, none.Code);
            Assert.Equal("未指定文件.", none.Error.Trim());
            Assert.Contains("使用方法:", none.Output);

            var missing = this.Run("a.wav", "missing.wav");
            Assert.Equal(1, missing.Code);
            Assert.Equal("没有这样的文件或目录.\"missing.wav\"", missing.Error.Trim());
            // Only a.wav remains: the missing second input stops the run before the existing first
            // one is converted.
            Assert.Single(Directory.GetFiles(this.folder));
        }

        /// <summary>
        /// An unknown option, an option with no value after it, a negative loop end and a
        /// non-numeric loop end all give the same message.
        /// </summary>
        [Theory]
        [InlineData("--bad", "a.wav")]
        [InlineData("a.wav", "--loopStart")]
        [InlineData("--loopEnd", "-1", "a.wav")]
        [InlineData("--loopEnd", "abc", "a.wav")]
        public void InvalidParametersFailWithTheUsage(params string[] args)
        {
            this.MakeWave("a.wav", 1, 16);

            var run = this.Run(args);

            Assert.Equal(1, run.Code);
            Assert.Equal("Invalid parameter", run.Error.Trim());
            Assert.Contains("使用方法:", run.Output);
            Assert.Single(Directory.GetFiles(this.folder));
        }

        [Fact]
        public void ParserTakesARegisteredKeyWithoutADashAsAValue()
        {
            var parser = new CommandLineParser();
            parser.AddRule("-o", 1, 1);
            parser.AddRule("in");

            // "in" is registered as a key, but without a leading dash it is still taken as a plain
            // value, so both copies land in GetValues and only "x" goes to -o.
            Assert.Equal(CommandLineParser.Result.Kinds.Done, parser.Parse(new[] { "in", "-o", "x", "in" }).Kind);
            Assert.Equal(new[] { "in", "in" }, parser.GetValues());
            Assert.Equal(new[] { "x" }, parser.GetOptionValues("-o"));
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The program under test: its CodeBase gives the path that mono runs, and its version
        /// opens the help text.
        /// </summary>
        private static readonly System.Reflection.Assembly ExeAssembly = typeof(ConsoleApplication).Assembly;

        private (int Code, string Output, string Error) Run(params string[] args)
        {
            // Each argument is wrapped in quotes, so a path with spaces stays one argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { new Uri(ExeAssembly.CodeBase).LocalPath }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = this.folder,
            };
            // Makes the program's console output, its non-ASCII messages included, come out as
            // UTF-8, the encoding both redirected streams are decoded with.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";

            using (Process process = Process.Start(start))
            {
                // Standard error is drained in the background while standard output is read, so a
                // program that fills one pipe cannot stall while the test waits on the other.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        /// <summary>
        /// Writes a wave of two tones a channel and returns its samples as 16-bit values.
        /// </summary>
        private short[][] MakeWave(string name, int channels, int bits)
        {
            var samples = new short[channels][];
            using (var writer = new WaveFileWriter(Path.Combine(this.folder, name), new WaveFormat(32000, bits, channels)))
            {
                for (int c = 0; c < channels; c++)
                {
                    // Two sines per channel, the first one's frequency rising with the channel
                    // index so channels differ; peaks stay near 16000, inside a short. For 8 bits,
                    // clearing the low byte makes the returned value exactly what the file can
                    // hold, for example -300 becomes -512.
                    samples[c] = Enumerable.Range(0, Frames).Select(i => (short)((int)(12000 * Math.Sin(i * 0.03 * (c + 1)) + 4000 * Math.Sin(i * 0.41)) & (bits == 8 ? ~0xFF : ~0))).ToArray();
                }
                for (int i = 0; i < Frames; i++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        // 8-bit WAV samples are unsigned, so the high byte is offset by 128: -512
                        // gives -2 + 128 = 126.
                        byte[] bytes = bits == 8 ? new[] { (byte)((samples[c][i] >> 8) + 128) } : BitConverter.GetBytes(samples[c][i]);
                        writer.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return samples;
        }

        /// <summary>
        /// Checks the header and INFO fields and that the samples, decoded, follow the input;
        /// returns the decoded samples.
        /// </summary>
        private short[][] AssertFile(string name, int encoding, short[][] input, bool isLooped, int loopStart, int frameCount)
        {
            byte[] file = File.ReadAllBytes(Path.Combine(this.folder, name));
            int info = Read(file, 0x18, 4);

            Assert.Equal("FWAV", Encoding.ASCII.GetString(file, 0, 4));
            // Bytes 4 to 11: the FE FF byte-order mark, which Read's big-endian reading relies on,
            // the header size 0x40 and four version bytes.
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0x00, 0x40, 0x00, 0x01, 0x01, 0x00 }, file.Skip(4).Take(8));
            Assert.Equal(file.Length, Read(file, 0x0C, 4));
            Assert.Equal("INFO", Encoding.ASCII.GetString(file, info, 4));
            // INFO fields compared in one array: encoding byte, loop flag, the 32000 Hz rate from
            // MakeWave, loop start, frame count and channel count.
            Assert.Equal(new[] { encoding, isLooped ? 1 : 0, 32000, loopStart, frameCount, input.Length },
                new[] { file[info + 8], file[info + 9], Read(file, info + 0x0C, 4), Read(file, info + 0x10, 4), Read(file, info + 0x14, 4), Read(file, info + 0x1C, 4) });

            var decoded = new short[input.Length][];
            for (int c = 0; c < input.Length; c++)
            {
                decoded[c] = Decode(file, c, encoding, frameCount);
                double error = 0;
                double signal = 0;

                for (int i = 0; i < frameCount; i++)
                {
                    // PCM8 stores only the high byte, so the expected value drops the low one.
                    short expected = encoding == 0 ? (short)(input[c][i] & ~0xFF) : input[c][i];
                    error += Math.Pow(expected - decoded[c][i], 2);
                    signal += Math.Pow(expected, 2);
                }
                // ADPCM is lossy and must keep its error energy under a thousandth of the signal
                // energy (30 dB); both PCM encodings must match exactly.
                Assert.True(encoding == 2 ? error < signal / 1000 : error == 0, name + " channel " + c + " strays from the input");
            }
            return decoded;
        }

        private static short[] Decode(byte[] file, int channel, int encoding, int frameCount)
        {
            int samples = SampleOffset(file, channel);
            int adpcmInfo = AdpcmInfo(file, channel);
            var decoded = new short[frameCount];
            int history1 = 0;
            int history2 = 0;

            for (int i = 0; i < frameCount; i++)
            {
                if (encoding != 2)
                {
                    // PCM16 is a big-endian short; a PCM8 byte is signed and is moved back into
                    // the high byte.
                    decoded[i] = encoding == 1 ? (short)Read(file, samples + i * 2, 2) : (short)((sbyte)file[samples + i] << 8);
                    continue;
                }
                int header = file[samples + i / 14 * 8];
                // Each coefficient pair takes four bytes (two shorts), indexed by the header's
                // high nibble.
                int pair = adpcmInfo + (header >> 4) * 4;
                // Bytes after the frame header hold two nibbles each, the first in the high half.
                // Parity of i works as parity within the frame because 14 is even. Shifting the
                // nibble to the top of the int and back sign-extends it: a 0xF0 high half gives
                // -1, a 0x30 gives 3.
                int nibble = (file[samples + i / 14 * 8 + 1 + i % 14 / 2] << (i % 2 * 4) & 0xF0) << 24 >> 28;
                // The coefficients are in units of 1/2048, hence the shift by 11 and the 1024
                // added for rounding; the header's low nibble is the scale.
                int value = (((nibble << (header & 0xF)) << 11) + 1024 + (short)Read(file, pair, 2) * history1 + (short)Read(file, pair + 2, 2) * history2) >> 11;
                history2 = history1;
                // The clamped value is what feeds the history, as a decoder keeps it.
                history1 = decoded[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, value));
            }
            return decoded;
        }

        private static int ChannelInfo(byte[] file, int channel)
        {
            int info = Read(file, 0x18, 4);
            // The reference table at INFO + 0x20 has 8 bytes per channel, and its offset at +4
            // counts from INFO + 0x1C.
            return info + 0x1C + Read(file, info + 0x20 + channel * 8 + 4, 4);
        }

        private static int AdpcmInfo(byte[] file, int channel)
        {
            // This offset counts from the start of the channel info.
            return ChannelInfo(file, channel) + Read(file, ChannelInfo(file, channel) + 12, 4);
        }

        private static int SampleOffset(byte[] file, int channel)
        {
            // The DATA offset from the header at 0x24, plus 8 to skip DATA's signature and size,
            // plus the channel's own offset.
            return Read(file, 0x24, 4) + 8 + Read(file, ChannelInfo(file, channel) + 4, 4);
        }

        private static int Read(byte[] file, int offset, int size)
        {
            // Big-endian: each byte shifts the total left by 8, so 00 00 01 00 gives 256. A size
            // of 2 returns 0 to 65535, so callers cast to short for signed values.
            return file.Skip(offset).Take(size).Aggregate(0, (value, b) => value << 8 | b);
        }

        #endregion
    }
}
