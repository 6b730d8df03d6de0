/*
 * Implements the optimize subcommand, which rewrites a PDF smaller or cleaner through the
 * library's optimize option and reports the change in file size. Execute parses the flags, and any
 * image-related value turns on image compression. After a PPI sanity check it opens the document,
 * resolves and prepares the output path, and fills in the document's CPDFOptimizeOption with
 * ConfigureOptimizeOption. It then writes with WriteOptimizeToFilePath. Exit codes follow the
 * convert command: 0 success, 1 argument error, 2 FileNotFoundException, 3 any other failure.
 */
using System;
using System.IO;
using ComPDFKit.PDFDocument;
using PdfPageCLI.Helpers;

namespace PdfPageCLI.Commands
{
    public static class OptimizeCommand
    {
        public static int Execute(string[] args)
        {
            string inputFile = null;
            string outputPath = null;
            string outputName = null;
            string imageAlg = null;
            // Left null when not given, so ConfigureOptimizeOption can tell "not given" apart from
            // a real value and fill in its defaults of 50, 150 and 300.
            int? imageQuality = null;
            int? targetPpi = null;
            int? upperPpi = null;
            bool compressImages = false;
            bool fastWebView = false;
            bool optimizePageContent = false;
            bool removeAnnotations = false;
            bool removeBookmarks = false;
            bool removeForm = false;
            bool removeMetadata = false;
            bool removeDocInfo = false;
            bool incremental = false;
            bool overwrite = false;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (arg == "--help" || arg == "-h")
                {
                    ShowHelp();
                    return 0;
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
                else if (arg == "--name")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--name requires a filename");
                        return 1;
                    }
                    outputName = args[++i];
                    // A .pdf extension is added unless one is already present in any case. For
                    // example, "out" becomes "out.pdf", while "Out.PDF" stays as it is.
                    if (!outputName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        outputName += ".pdf";
                    }
                }
                else if (arg == "--image-quality")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--image-quality requires an integer between 0-100");
                        return 1;
                    }
                    int qualityValue;
                    // The value is consumed with ++i even when parsing fails, and 0 and 100 are
                    // both accepted. Any valid image setting turns compression on by itself,
                    // without --compress-images.
                    if (!int.TryParse(args[++i], out qualityValue) || qualityValue < 0 || qualityValue > 100)
                    {
                        ConsoleHelper.WriteError("--image-quality must be an integer between 0-100");
                        return 1;
                    }
                    imageQuality = qualityValue;
                    compressImages = true;
                }
                else if (arg == "--target-ppi")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--target-ppi requires a positive integer");
                        return 1;
                    }
                    int ppiValue;
                    // Zero and negative values are rejected, so TargetPpi is always positive when
                    // set.
                    if (!int.TryParse(args[++i], out ppiValue) || ppiValue <= 0)
                    {
                        ConsoleHelper.WriteError("--target-ppi must be a positive integer");
                        return 1;
                    }
                    targetPpi = ppiValue;
                    compressImages = true;
                }
                else if (arg == "--upper-ppi")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--upper-ppi requires a positive integer");
                        return 1;
                    }
                    int upperPpiValue;
                    if (!int.TryParse(args[++i], out upperPpiValue) || upperPpiValue <= 0)
                    {
                        ConsoleHelper.WriteError("--upper-ppi must be a positive integer");
                        return 1;
                    }
                    upperPpi = upperPpiValue;
                    compressImages = true;
                }
                else if (arg == "--image-alg")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--image-alg requires a compression algorithm");
                        return 1;
                    }
                    // Lowercased before validation, so "JPEG2000" is accepted. The list here must
                    // stay in step with the cases in MapImageAlg.
                    imageAlg = args[++i].ToLowerInvariant();
                    if (!IsSupportedImageAlg(imageAlg))
                    {
                        ConsoleHelper.WriteError("--image-alg only supports jpeg, jpeg2000, jbig2, ccitt3, ccitt4");
                        return 1;
                    }
                    compressImages = true;
                }
                else if (arg == "--compress-images")
                {
                    compressImages = true;
                }
                else if (arg == "--fast-web-view")
                {
                    fastWebView = true;
                }
                else if (arg == "--optimize-page-content")
                {
                    optimizePageContent = true;
                }
                else if (arg == "--remove-annotations")
                {
                    removeAnnotations = true;
                }
                else if (arg == "--remove-bookmarks")
                {
                    removeBookmarks = true;
                }
                else if (arg == "--remove-form")
                {
                    removeForm = true;
                }
                else if (arg == "--remove-metadata")
                {
                    removeMetadata = true;
                }
                else if (arg == "--remove-doc-info")
                {
                    removeDocInfo = true;
                }
                else if (arg == "--incremental")
                {
                    incremental = true;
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

            // Equal values pass. The check runs only when both values were given, so a lone
            // --target-ppi 400 is not compared with the default upper value of 300 applied later.
            if (upperPpi.HasValue && targetPpi.HasValue && upperPpi.Value < targetPpi.Value)
            {
                ConsoleHelper.WriteError("--upper-ppi cannot be less than --target-ppi");
                return 1;
            }

            CPDFDocument document = null;
            try
            {
                document = PdfHelper.OpenDocument(inputFile);
                int pageCount = PdfHelper.GetPageCount(document);

                ConsoleHelper.WriteInfo(string.Format("Opened file: {0} ({1} pages)", inputFile, pageCount));

                // The output path is resolved only after the document opens, so a missing input is
                // reported first.
                string resolvedOutputPath = ResolveOutputPath(inputFile, outputPath, outputName);
                // Receives the --overwrite flag and runs before any option is configured or
                // anything is written.
                PdfHelper.EnsureOutputPath(resolvedOutputPath, overwrite);
                // GetOptimizeOption returns the document's own option object, and
                // ConfigureOptimizeOption changes it in place. It must be configured before the
                // write call for the settings to apply.
                ConfigureOptimizeOption(document.GetOptimizeOption(), compressImages, imageQuality, targetPpi, upperPpi, imageAlg, fastWebView, optimizePageContent, removeAnnotations, removeBookmarks, removeForm, removeMetadata, removeDocInfo);

                // The incremental flag is passed straight to the write. A false result returns 3,
                // and no size report is printed.
                if (!document.WriteOptimizeToFilePath(resolvedOutputPath, incremental))
                {
                    ConsoleHelper.WriteError("Document optimization failed");
                    return 3;
                }

                // Both sizes are read from disk after writing. For example, 2,097,152 bytes
                // reduced to 1,048,576 bytes prints "2.00 MB -> 1.00 MB (change -1.00 MB)".
                long inputFileSize = new FileInfo(inputFile).Length;
                long outputFileSize = new FileInfo(resolvedOutputPath).Length;
                long sizeDiff = inputFileSize - outputFileSize;

                ConsoleHelper.WriteSuccess("Optimization complete: " + resolvedOutputPath);
                ConsoleHelper.WriteInfo("File size: " + FormatSize(inputFileSize) + " -> " + FormatSize(outputFileSize) + 
                    " (change " + FormatSignedSize(sizeDiff) + ")");

                return 0;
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
                document?.Release();
            }
        }

        /// <summary>
        /// Any --output value ending in .pdf, in any case, is taken as the full file path, and
        /// --name is ignored. Any other value is treated as a directory. Without --output, the file
        /// goes to Program.GetDefaultOutputDir(inputFile). For example, report.pdf with no --name
        /// becomes report_optimized.pdf.
        /// </summary>
        private static string ResolveOutputPath(string inputFile, string outputPath, string outputName)
        {
            if (!string.IsNullOrEmpty(outputPath))
            {
                if (outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return outputPath;
                }
                string actualOutputName = string.IsNullOrEmpty(outputName) 
                    ? Path.GetFileNameWithoutExtension(inputFile) + "_optimized.pdf" 
                    : outputName;
                return Path.Combine(outputPath, actualOutputName);
            }

            string actualName = string.IsNullOrEmpty(outputName) 
                ? Path.GetFileNameWithoutExtension(inputFile) + "_optimized.pdf" 
                : outputName;
            return Path.Combine(Program.GetDefaultOutputDir(inputFile), actualName);
        }

        private static void ConfigureOptimizeOption(
            CPDFOptimizeOption option,
            bool compressImages,
            int? imageQuality,
            int? targetPpi,
            int? upperPpi,
            string imageAlg,
            bool fastWebView,
            bool optimizePageContent,
            bool removeAnnotations,
            bool removeBookmarks,
            bool removeForm,
            bool removeMetadata,
            bool removeDocInfo)
        {
            // These three flags (unused objects, empty objects and Flate stream compression) are
            // always set. Each command-line switch below can only add more bits, never remove
            // these.
            CPDF_OPTIMIZE_FLAG flags = CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_OBJ_UNUSED |
                                       CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_OBJ_EMPTY |
                                       CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_OBJ_STREAM_FLATE;

            if (compressImages)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_IMAGE;
            }
            if (fastWebView)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_FAST_WEB_VIEW;
            }
            if (optimizePageContent)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_PAGE_CONTENT;
            }
            if (removeAnnotations)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_ANNOTATION;
            }
            if (removeBookmarks)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_OUTLINE;
            }
            if (removeForm)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_WIDGET;
            }
            if (removeMetadata)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_META;
            }
            if (removeDocInfo)
            {
                flags |= CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_DOCINFO;
            }

            // Called once with the fully combined mask, after all optional bits are ORed in.
            option.SetFlag(flags);

            // Image settings are applied only when compression is enabled. Otherwise the option's
            // image settings are left untouched.
            if (compressImages)
            {
                var imageOption = new CPDFOptimizeImageOption();
                // Defaults apply per field, so a call with only --target-ppi 200 produces upper
                // 300, target 200 and quality 50.
                imageOption.UperPpi = upperPpi ?? 300;
                imageOption.TargetPpi = targetPpi ?? 150;
                imageOption.Quality = imageQuality ?? 50;
                // The block size is fixed at 32 and cannot be changed from the command line.
                imageOption.BlockSize = 32;
                imageOption.CompAlg = MapImageAlg(imageAlg);
                option.SetImageOption(imageOption);
                // The same quality value is set both inside the image option and directly on the
                // option.
                option.SetImageQuality(imageOption.Quality);
            }
        }

        private static bool IsSupportedImageAlg(string imageAlg)
        {
            return imageAlg == "jpeg" ||
                   imageAlg == "jpeg2000" ||
                   imageAlg == "jbig2" ||
                   imageAlg == "ccitt3" ||
                   imageAlg == "ccitt4";
        }

        /// <summary>
        /// A null algorithm, which happens when no --image-alg was given, becomes jpeg2000. So JPEG
        /// 2000 is the effective default. An explicit "jpeg" reaches the default branch and maps to
        /// JPEG.
        /// </summary>
        private static CPDF_COMP_ALG MapImageAlg(string imageAlg)
        {
            switch ((imageAlg ?? "jpeg2000").ToLowerInvariant())
            {
                case "jpeg2000":
                    return CPDF_COMP_ALG.CPDF_COMP_ALG_JPEG2000;
                case "jbig2":
                    return CPDF_COMP_ALG.CPDF_COMP_ALG_JBIG2;
                case "ccitt3":
                    return CPDF_COMP_ALG.CPDF_COMP_ALG_CCITTFax3;
                case "ccitt4":
                    return CPDF_COMP_ALG.CPDF_COMP_ALG_CCITTFax4;
                default:
                    return CPDF_COMP_ALG.CPDF_COMP_ALG_JPEG;
            }
        }

        /// <summary>
        /// Uses binary units: under 1024 bytes the count is shown as-is, then KB and MB with two
        /// decimals. For example, 1023 gives "1023 B" and 1536 gives "1.50 KB". The decimal
        /// separator follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            
            double kb = bytes / 1024.0;
            if (kb < 1024)
            {
                return kb.ToString("F2") + " KB";
            }
            
            double mb = kb / 1024.0;
            return mb.ToString("F2") + " MB";
        }

        /// <summary>
        /// The input is input size minus output size, so the sign is inverted for display. A
        /// shrink, where the value is positive, prints "-", growth prints "+", and no change prints
        /// "±0 B".
        /// </summary>
        private static string FormatSignedSize(long bytes)
        {
            return (bytes > 0 ? "-" : bytes < 0 ? "+" : "±") + FormatSize(Math.Abs(bytes));
        }

        private static void ShowHelp()
        {
            Console.WriteLine(@"Usage: compdf_cli.exe optimize <input.pdf> [options]

Optimize and compress PDF documents.

Options:
  --compress-images            Enable image compression
  --image-quality <0-100>      Image quality, default 50
  --target-ppi <integer>          Target image PPI, default 150
  --upper-ppi <integer>           Image compression upper PPI limit, default 300
  --image-alg <algorithm>           Image compression algorithm: jpeg|jpeg2000|jbig2|ccitt3|ccitt4
  --fast-web-view              Enable Fast Web View optimization
  --optimize-page-content      Enable page content optimization
  --remove-annotations         Remove annotations
  --remove-bookmarks           Remove bookmarks
  --remove-form                Remove forms
  --remove-metadata            Remove metadata
  --remove-doc-info            Remove document info
  --incremental                Use incremental save mode
  --name <filename>              Output filename (default: {original filename}_optimized.pdf)
  --output, -o <path>          Output file path or directory (default: same as input file)
  --overwrite                  Allow overwriting existing files
  --help, -h                   Display this help information

Description:
  Basic safe optimizations are enabled by default: remove unused objects, remove empty objects, enable Flate compression.
  Image compression is only performed when image parameters are explicitly passed or --compress-images is used.

Examples:
  compdf_cli.exe optimize document.pdf
  compdf_cli.exe optimize document.pdf --compress-images --image-quality 50 --target-ppi 144
  compdf_cli.exe optimize document.pdf --remove-metadata --fast-web-view -o D:\Output\optimized.pdf --overwrite");
        }
    }
}
