/*
 * Implements a command-line tool that converts audio input files into .bfwav files. Run parses the
 * arguments into a Settings object, handles help and missing input, and checks that every input
 * file exists before any conversion starts. It then converts each file in turn with a new
 * WaveConverter. ParseArguments maps CommandLineParser results onto Settings and throws on any
 * problem, so Run reports a single "Invalid parameter" message. The settings field is shared with
 * WriteLine, which prints only in verbose mode, so Run must assign it before WriteLine is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using BraraTia.SoundFoundation.Conversion.BraraTiaBinary;
using BraraTia.SoundFoundation.FileFormats.BraraTiaBinary;
using BraraTia.SoundFoundation.Projects;
using BraraTia.SoundFoundation.Core.Reflection;
using BraraTia.ToolDevelopmentKit;

namespace BraraTia.WaveConverterCafe
{
    public class ConsoleApplication
    {
        /// <summary>
        /// Returns true only when every listed file was converted or skipped by the update check;
        /// returns false on every error and also after showing help.
        /// </summary>
        public bool Run(string[] args)
        {
            try
            {
                // Any exception from parsing, including FormatException or OverflowException from
                // a loop frame, ends in the catch below.
                this.settings = this.ParseArguments(args);
            }
            catch
            {
                this.WriteErrorLine("Invalid parameter");
                Console.WriteLine("--");
                WriteUsage();
                return false;
            }

            // Help takes precedence over all other options and still reports failure, so the
            // process exits with 1.
            if (this.settings.DoesShowHelp)
            {
                WriteUsage();
                return false;
            }

            if (this.settings.FilePaths.Count == 0)
            {
                this.WriteErrorLine("未指定文件.");
                Console.WriteLine("--");
                WriteUsage();
                return false;
            }

            // All paths are checked first, so a missing file stops the run before any output is
            // written. Path.GetFullPath can throw on a malformed path, and the catch treats that
            // as a missing file.
            foreach (string path in this.settings.FilePaths)
            {
                try
                {
                    string fullPath = Path.GetFullPath(path);

                    if (!File.Exists(fullPath))
                    {
                        this.WriteErrorLine("没有这样的文件或目录.\"" + path + "\"");
                        return false;
                    }

                }
                catch
                {
                    this.WriteErrorLine("没有这样的文件或目录.\"" + path + "\"");
                    return false;
                }
            }

            try
            {
                foreach (string path in this.settings.FilePaths)
                {
                    string inputFilePath = Path.GetFullPath(path);
                    string outputFilePath = this.settings.OutputFilePath;

                    // Derived output name: input C:\snd\a.wav with DspAdpcm gives
                    // C:\snd\a.dspadpcm.bfwav, and an encoding without a suffix gives
                    // C:\snd\a.bfwav. When -o is given, every input is written to that same path.
                    if (outputFilePath == string.Empty)
                    {
                        string fileName = Path.GetFileNameWithoutExtension(inputFilePath);
                        outputFilePath = Path.Combine(Path.GetDirectoryName(inputFilePath), fileName);

                        string enc = this.WaveEncodingString(this.settings.WaveEncoding);
                        if (enc != string.Empty)
                        {
                            outputFilePath += "." + enc;
                        }
                        outputFilePath += ".bfwav";
                    }

                    // Resolves a relative -o path against the current directory.
                    outputFilePath = Path.GetFullPath(outputFilePath);

                    // Creates any missing output folders and does nothing when they already exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(outputFilePath));

                    if (this.settings.IsUpdate)
                    {
                        // File.GetLastWriteTime returns a fixed early time instead of throwing for
                        // a missing file, so a missing output never causes a skip.
                        DateTime inputTime = File.GetLastWriteTime(inputFilePath);

                        DateTime outputTime = File.GetLastWriteTime(outputFilePath);

                        // An input that is not newer than its output is skipped.
                        if (inputTime <= outputTime)
                        {
                            continue;
                        }
                    }

                    this.WriteLine("convert " + inputFilePath + " -> " + outputFilePath);

                    WaveConverter converter = new WaveConverter("FWAV", new BinaryVersion(0, 1, 1, 0), false);
                    converter.Convert(inputFilePath, outputFilePath, this.settings.WaveEncoding, this.settings.LoopStart, this.settings.LoopEnd);
                }
            }
            catch (Exception ex)
            {
                // The first failing conversion ends the loop, so later files are not converted.
                this.WriteErrorLine(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Suffix used in derived output names; any encoding other than the three listed maps to an
        /// empty string, and the caller then omits the extra dot.
        /// </summary>
        private string WaveEncodingString(WaveEncoding encoding)
        {
            string ret = string.Empty;
            switch (encoding)
            {
                case WaveEncoding.Pcm8:
                    ret = "pcm8";
                    break;
                case WaveEncoding.Pcm16:
                    ret = "pcm16";
                    break;
                case WaveEncoding.DspAdpcm:
                    ret = "dspadpcm";
                    break;
                default:
                    break;
            }
            return ret;

        }

        /// <summary>
        /// Builds Settings from the arguments. Switches take no values, so a value written after
        /// one becomes a file path; -o, --loopStart and --loopEnd take exactly one value each.
        /// Throws on an unknown option, a missing value, or a non-numeric or negative loop frame,
        /// and Run turns any of these into usage output.
        /// </summary>
        private Settings ParseArguments(string[] args)
        {
            Ensure.Argument.NotNull(args);

            var parser = new CommandLineParser();

            parser.AddRule("--pcm16");
            parser.AddRule("--pcm8");
            parser.AddRule("--dspadpcm");

            parser.AddRule("--loopStart", 1, 1);
            parser.AddRule("--loopEnd", 1, 1);

            parser.AddRule("--verbose");
            parser.AddRule("--update");
            parser.AddRule("--help");

            parser.AddRule("-v");
            parser.AddRule("-u");
            parser.AddRule("-h");
            parser.AddRule("-o", 1, 1);

            var result = parser.Parse(args);

            // Parse reports a missing value or an unknown option through its result rather than by
            // throwing, so these cases are turned into exceptions here.
            switch (result.Kind)
            {
                case CommandLineParser.Result.Kinds.TooLittleOptionParameters:
                    throw new Exception();
                case CommandLineParser.Result.Kinds.InvalidOption:
                    throw new Exception();
            }

            var settings = new Settings();

            // Positional values, which means every argument not taken as the value of -o or a loop
            // option.
            string[] paths = parser.GetValues();
            settings.FilePaths = new List<string>(paths);

            // GetOptionValue returns the first value, so when -o is repeated the first occurrence
            // wins.
            if (parser.ContainsOption("-o"))
            {
                settings.OutputFilePath = parser.GetOptionValue("-o");
            }

            // The short and long forms are checked separately and set the same flag.
            if (parser.ContainsOption("-v"))
            {
                settings.IsVerbose = true;

                string inputFile = parser.GetOptionValue("-v");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            if (parser.ContainsOption("--verbose"))
            {
                settings.IsVerbose = true;

                string inputFile = parser.GetOptionValue("--verbose");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            if (parser.ContainsOption("-u"))
            {
                settings.IsUpdate = true;

                string inputFile = parser.GetOptionValue("-u");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            if (parser.ContainsOption("--update"))
            {
                settings.IsUpdate = true;

                string inputFile = parser.GetOptionValue("--update");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            if (parser.ContainsOption("-h"))
            {
                settings.DoesShowHelp = true;

                string inputFile = parser.GetOptionValue("-h");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }


            if (parser.ContainsOption("--help"))
            {
                settings.DoesShowHelp = true;

                string inputFile = parser.GetOptionValue("--help");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            // Checked in the order pcm16, pcm8, dspadpcm, so the last of these that is present
            // wins; for example, --pcm16 together with --dspadpcm gives DspAdpcm. With none of
            // them, the DspAdpcm default stays.
            if (parser.ContainsOption("--pcm16"))
            {
                settings.WaveEncoding = WaveEncoding.Pcm16;

                string inputFile = parser.GetOptionValue("--pcm16");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            if (parser.ContainsOption("--pcm8"))
            {
                settings.WaveEncoding = WaveEncoding.Pcm8;

                string inputFile = parser.GetOptionValue("--pcm8");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            if (parser.ContainsOption("--dspadpcm"))
            {
                settings.WaveEncoding = WaveEncoding.DspAdpcm;

                string inputFile = parser.GetOptionValue("--dspadpcm");

                if (inputFile != null && inputFile != string.Empty)
                {
                    settings.FilePaths.Add(inputFile);
                }
            }

            if (parser.ContainsOption("--loopStart"))
            {
                var values = parser.GetOptionValues("--loopStart");

                if (values.Length == 0)
                {
                    throw new Exception();
                }

                if (1 < values.Length)
                {
                    var inputFile = values[1];

                    if (inputFile != null && inputFile != string.Empty)
                    {
                        settings.FilePaths.Add(inputFile);
                    }
                }
                // int.Parse throws FormatException on non-numeric text and OverflowException
                // outside the Int32 range; Run reports both as an invalid parameter.
                settings.LoopStart = int.Parse(values[0]);

                if (settings.LoopStart < 0)
                {
                    throw new Exception();
                }

            }

            if (parser.ContainsOption("--loopEnd"))
            {
                var values = parser.GetOptionValues("--loopEnd");

                if (values.Length == 0)
                {
                    throw new Exception();
                }

                if (1 < values.Length)
                {
                    var inputFile = values[1];

                    if (inputFile != null && inputFile != string.Empty)
                    {
                        settings.FilePaths.Add(inputFile);
                    }
                }

                // "end" in any letter case selects int.MaxValue in place of a frame number.
                if (values[0].ToLower() == "end")
                {
                    settings.LoopEnd = int.MaxValue;
                }
                else
                {
                    settings.LoopEnd = int.Parse(values[0]);

                    if (settings.LoopEnd < 0)
                    {
                        throw new Exception();
                    }
                }
            }

            return settings;
        }

        /// <summary>
        /// Output for verbose mode only; depends on settings, which Run assigns first.
        /// </summary>
        void WriteLine(string text)
        {
            if (!this.settings.IsVerbose)
            {
                return;
            }

            Console.WriteLine(text);
        }

        /// <summary>
        /// Errors go to standard error whether or not verbose mode is on.
        /// </summary>
        void WriteErrorLine(string text)
        {
            Console.Error.WriteLine(text);
        }

        void WriteUsage()
        {
            var name = AssemblyEx.GetTitle(Assembly.GetEntryAssembly());
            var version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            var copyright = AssemblyEx.GetCopyright(Assembly.GetEntryAssembly());
            var exeName = Path.GetFileName(Application.ExecutablePath);

            Console.WriteLine("{0} Ver.{1}", name, version);
            Console.WriteLine(copyright);
            Console.WriteLine();

            Console.WriteLine("使用方法:");
            Console.WriteLine("  {0} [选项...] <输入文件>...", exeName);
            Console.WriteLine();

            Console.WriteLine("选项:");
            Console.WriteLine("      --pcm16                            16bit PCM");
            Console.WriteLine("      --pcm8                             8bit PCM");
            Console.WriteLine("      --dspadpcm                         DSP ADPCM [默认]");
            Console.WriteLine("      --loopStart <循环起始帧>       指定循环起始帧");
            Console.WriteLine("      --loopEnd <循环结束帧或结束>  指定循环结束帧");
            Console.WriteLine("  -v, --verbose                          解释正在做什么");
            Console.WriteLine("  -u, --update                           仅当输入文件比输出文件新时才更新");
            Console.WriteLine("  -h, --help                             显示此帮助并退出");
            Console.WriteLine("  -o <文件名>                          指定输出文件名");
        }

        #region Setting Inner Class

        /// <summary>
        /// Parsed options with their defaults; LoopStart and LoopEnd stay -1 when their options are
        /// absent, and Run passes them to the converter unchanged.
        /// </summary>
        class Settings
        {
            private List<string> filePaths = new List<string>();

            public Settings()
            {
                this.OutputFilePath = string.Empty;
                this.WaveEncoding = WaveEncoding.DspAdpcm;
                this.IsVerbose = false;
                this.DoesShowHelp = false;
                this.IsUpdate = false;
                this.LoopStart = -1;
                this.LoopEnd = -1;
            }

            public List<string> FilePaths
            {
                get { return this.filePaths; }
                set
                {
                    Ensure.Argument.NotNull(value);

                    this.filePaths = value;
                }
            }

            public string OutputFilePath { get; set; }
            public bool IsVerbose { get; set; }
            public bool IsUpdate { get; set; }
            public bool DoesShowHelp { get; set; }
            public WaveEncoding WaveEncoding { get; set; }

            public int LoopStart { get; set; }
            public int LoopEnd { get; set; }
        }

        #endregion
        #region Field


        /// <summary>
        /// Assigned by Run from ParseArguments, and null before that.
        /// </summary>
        Settings settings;
        #endregion
    }
}
