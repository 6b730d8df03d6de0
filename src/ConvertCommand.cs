/*
 * Implements the convert subcommand, which turns a PDF into a standards-conformant copy, such as a
 * PDF/A, PDF/X, PDF/E or PDF/UA version. Execute parses the arguments, checks the standard and the
 * ICC file, and works out an output path before it opens anything. It then builds a
 * CPDFStandardType, plus a PDF/UA config for pdfua-1, and writes the result with
 * WriteStandardPDFToFilePath. Exit codes are 0 for success or help, 1 for bad arguments or an
 * existing output file, 2 for FileNotFoundException, and 3 for a failed conversion or any other
 * exception.
 */
using System;
using System.IO;
using ComPDFKit.PDFDocument;
using PdfPageCLI.Helpers;

namespace PdfPageCLI.Commands
{
    public static class ConvertCommand
    {
        /// <summary>
        /// Returns the process exit code. All validation that needs no document runs first, so
        /// argument errors return 1 without opening the input.
        /// </summary>
        public static int Execute(string[] args)
        {
            string inputFile = null;
            string standardType = null;
            string iccPath = null;
            string title = null;
            string language = null;
            string outputName = null;
            string outputPath = null;
            bool overwrite = false;

            // Any option that takes a value reads it with args[++i], so the value is skipped as a
            // flag. This means a value starting with "-", such as --title "-draft", is still
            // accepted.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (arg == "--help" || arg == "-h")
                {
                    ShowHelp();
                    return 0;
                }
                else if (arg == "--standard")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--standard requires a format");
                        return 1;
                    }
                    // The standard is lowercased here, so "PDFA-1B" matches the lowercase names
                    // used by IsSupportedStandard, CreateStandardType and the later "pdfua-1" and
                    // "pdfx-4" comparisons.
                    standardType = args[++i].ToLowerInvariant();
                }
                else if (arg == "--icc")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--icc requires an ICC file path");
                        return 1;
                    }
                    iccPath = args[++i];
                }
                else if (arg == "--title")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--title requires a title");
                        return 1;
                    }
                    title = args[++i];
                }
                else if (arg == "--language")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--language requires a language");
                        return 1;
                    }
                    language = args[++i];
                }
                else if (arg == "--name")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--name requires a filename");
                        return 1;
                    }
                    outputName = args[++i];
                }
                else if (arg == "--output" || arg == "-o")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--output requires an output path");
                        return 1;
                    }
                    outputPath = args[++i];
                }
                else if (arg == "--overwrite")
                {
                    overwrite = true;
                }
                else if (!arg.StartsWith("-") && inputFile == null)
                {
                    inputFile = arg;
                }
                else
                {
                    ConsoleHelper.WriteError("Unknown argument: " + arg);
                    return 1;
                }
            }

            if (string.IsNullOrEmpty(inputFile))
            {
                ConsoleHelper.WriteError("Please specify an input PDF file");
                ShowHelp();
                return 1;
            }

            if (string.IsNullOrEmpty(standardType))
            {
                ConsoleHelper.WriteError("Please specify --standard argument");
                ShowHelp();
                return 1;
            }

            // This check repeats the case list in CreateStandardType, so a new format must be
            // added to both. Otherwise CreateStandardType throws, and the exception becomes exit
            // code 3.
            if (!IsSupportedStandard(standardType))
            {
                ConsoleHelper.WriteError("Unsupported standard format: " + standardType);
                ConsoleHelper.WriteError("Supported formats: pdfa-1a, pdfa-1b, pdfa-2a, pdfa-2b, pdfa-2u, pdfx-4, pdfe-1, pdfua-1");
                return 1;
            }

            // An ICC path given with --icc is only checked for existence. Without it, a bundled
            // profile next to the executable is chosen by GetDefaultIccPath and must exist too.
            if (string.IsNullOrEmpty(iccPath))
            {
                iccPath = GetDefaultIccPath(standardType);
                if (!File.Exists(iccPath))
                {
                    ConsoleHelper.WriteError("Default ICC file not found: " + iccPath);
                    ConsoleHelper.WriteError("Please use --icc to specify the ICC file path");
                    return 1;
                }
            }
            else if (!File.Exists(iccPath))
            {
                ConsoleHelper.WriteError("ICC file not found: " + iccPath);
                return 1;
            }

            // --output takes priority, and --name is ignored when it is given. The --name value is
            // used as-is, with no extension added. For example, input C:\docs\report.pdf with
            // pdfa-1b and no options gives report_pdfa-1b.pdf inside
            // Program.GetDefaultOutputDir(inputFile).
            if (string.IsNullOrEmpty(outputPath))
            {
                string baseName = Path.GetFileNameWithoutExtension(inputFile);
                string ext = Path.GetExtension(inputFile);
                string outputFileName = string.IsNullOrEmpty(outputName) 
                    ? baseName + "_" + standardType + ext 
                    : outputName;
                outputPath = Path.Combine(Program.GetDefaultOutputDir(inputFile), outputFileName);
            }

            CPDFDocument document = null;
            try
            {
                document = PdfHelper.OpenDocument(inputFile);
                int pageCount = PdfHelper.GetPageCount(document);

                ConsoleHelper.WriteInfo(string.Format("Opened file: {0} ({1} pages)", inputFile, pageCount));
                ConsoleHelper.WriteInfo("Converting to standard: " + standardType);

                // Every call passes a CPDFUAConfig. For standards other than pdfua-1 it is a
                // default-constructed one, and --title and --language are ignored.
                CPDFStandardType stdType = CreateStandardType(standardType);
                CPDFUAConfig uaConfig = new CPDFUAConfig();
                if (standardType == "pdfua-1")
                {
                    // An unsupported --language throws from MapLanguage at this point, after the
                    // document is open. The catch below then reports it with exit code 3, and
                    // finally still releases the document.
                    uaConfig = CreateUAConfig(title, language, inputFile);
                }

                // A relative output path with no directory part returns an empty string here, so
                // nothing is created. The missing directory is created before the existence check,
                // so it can remain even when the command then stops because the file exists.
                string outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                if (File.Exists(outputPath) && !overwrite)
                {
                    ConsoleHelper.WriteError("Output file already exists: " + outputPath + " (use --overwrite to overwrite)");
                    return 1;
                }

                // The ICC path is passed straight to the library, which embeds it as the
                // conversion's colour profile.
                bool success = document.WriteStandardPDFToFilePath(stdType, iccPath, outputPath, uaConfig);

                if (success)
                {
                    ConsoleHelper.WriteSuccess("Conversion successful: " + outputPath);
                    return 0;
                }
                else
                {
                    ConsoleHelper.WriteError("Standard format conversion failed: " + standardType);
                    // Only pdfx-4 gets an extra hint, because that case depends on the ICC profile
                    // matching its requirements.
                    if (standardType == "pdfx-4")
                    {
                        ConsoleHelper.WriteError("Input PDF or ICC configuration may not meet PDF/X-4 requirements");
                    }
                    return 3;
                }
            }
            catch (FileNotFoundException ex)
            {
                ConsoleHelper.WriteError(ex.Message);
                return 2;
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteError(ex.Message);
                return 3;
            }
            finally
            {
                // The document is released on every path once opened, including the early return
                // when the output already exists.
                document?.Release();
            }
        }

        /// <summary>
        /// Expects an already-lowercased name and matches the eight formats exactly.
        /// </summary>
        private static bool IsSupportedStandard(string standard)
        {
            switch (standard)
            {
                case "pdfa-1a":
                case "pdfa-1b":
                case "pdfa-2a":
                case "pdfa-2b":
                case "pdfa-2u":
                case "pdfx-4":
                case "pdfe-1":
                case "pdfua-1":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Relative to the application base directory, not the working directory. pdfx-4 gets the
        /// CMYK profile CoatedFOGRA39.icc, and every other standard gets sRGB2014.icc, both under a
        /// PDFA subfolder.
        /// </summary>
        private static string GetDefaultIccPath(string standard)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (standard == "pdfx-4")
            {
                return Path.Combine(baseDir, "PDFA", "CoatedFOGRA39.icc");
            }
            return Path.Combine(baseDir, "PDFA", "sRGB2014.icc");
        }

        /// <summary>
        /// Maps each name to format, part letter and part number. For example, "pdfa-2u" becomes
        /// PDFA, part type U, number 2. Formats with no conformance letter use
        /// CPDFPartType.Default.
        /// </summary>
        private static CPDFStandardType CreateStandardType(string standard)
        {
            switch (standard)
            {
                case "pdfa-1a":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFA, 
                        Type = CPDFPartType.A, 
                        TypeNum = 1 
                    };
                case "pdfa-1b":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFA, 
                        Type = CPDFPartType.B, 
                        TypeNum = 1 
                    };
                case "pdfa-2a":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFA, 
                        Type = CPDFPartType.A, 
                        TypeNum = 2 
                    };
                case "pdfa-2b":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFA, 
                        Type = CPDFPartType.B, 
                        TypeNum = 2 
                    };
                case "pdfa-2u":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFA, 
                        Type = CPDFPartType.U, 
                        TypeNum = 2 
                    };
                case "pdfx-4":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFX, 
                        Type = CPDFPartType.Default, 
                        TypeNum = 4 
                    };
                case "pdfe-1":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFE, 
                        Type = CPDFPartType.Default, 
                        TypeNum = 1 
                    };
                case "pdfua-1":
                    return new CPDFStandardType 
                    { 
                        Format = CPDFStandardFormat.PDFUA, 
                        Type = CPDFPartType.Default, 
                        TypeNum = 1 
                    };
                default:
                    throw new ArgumentException("Unsupported standard format: " + standard);
            }
        }

        /// <summary>
        /// If no title is given, it defaults to the input file name without its extension, so
        /// "C:\docs\report.pdf" gives "report". If no language is given, it defaults to enUS.
        /// </summary>
        private static CPDFUAConfig CreateUAConfig(string title, string language, string inputFile)
        {
            var config = new CPDFUAConfig();
            config.Title = string.IsNullOrEmpty(title) 
                ? Path.GetFileNameWithoutExtension(inputFile) 
                : title;
            if (string.IsNullOrEmpty(language))
            {
                config.Language = CPDFUALanguage.enUS;
            }
            else
            {
                config.Language = MapLanguage(language);
            }
            return config;
        }

        /// <summary>
        /// Matching ignores case, so "ZH-CN" and "zh-cn" both map to zhCN. Any other tag throws
        /// ArgumentException, with the supported list in its message.
        /// </summary>
        private static CPDFUALanguage MapLanguage(string language)
        {
            switch (language.ToLowerInvariant())
            {
                case "en-us":
                    return CPDFUALanguage.enUS;
                case "zh-cn":
                    return CPDFUALanguage.zhCN;
                case "ja-jp":
                    return CPDFUALanguage.jaJP;
                case "ko-kr":
                    return CPDFUALanguage.koKR;
                case "fr-fr":
                    return CPDFUALanguage.frFR;
                case "de-de":
                    return CPDFUALanguage.deDE;
                default:
                    throw new ArgumentException("Unsupported language: " + language + ". Supported: en-US, zh-CN, ja-JP, ko-KR, fr-FR, de-DE");
            }
        }

        private static void ShowHelp()
        {
            Console.WriteLine(@"Usage: compdf_cli.exe convert <input.pdf> --standard <format> [options]

Convert PDF files to specified standard formats.

Required parameters:
  <input.pdf>           Input PDF file path
  --standard <format>   Target standard format

Supported formats:
  pdfa-1a, pdfa-1b, pdfa-2a, pdfa-2b, pdfa-2u, pdfx-4, pdfe-1, pdfua-1

Options:
  --icc <path>         ICC configuration file path (default: PDFA/sRGB2014.icc or PDFA/CoatedFOGRA39.icc)
  --title <title>       PDF/UA title (pdfua-1 only)
  --language <language>    PDF/UA language (pdfua-1 only, default: en-US)
                        Supported: en-US, zh-CN, ja-JP, ko-KR, fr-FR, de-DE
  --name <filename>      Output filename (without path)
  --output, -o <path>  Output file path (default: {original filename}_{standard}.pdf)
  --overwrite          Allow overwriting existing files
  --help, -h           Display this help information

Examples:
  compdf_cli.exe convert document.pdf --standard pdfa-1a
  compdf_cli.exe convert document.pdf --standard pdfua-1 --title ""My Document"" --language zh-CN
  compdf_cli.exe convert document.pdf --standard pdfx-4 --icc C:\icc\custom.icc -o output.pdf --overwrite");
        }
    }
}
