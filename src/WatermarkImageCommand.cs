/*
 * Stamps an image watermark onto selected pages of a PDF and saves a copy, configured from
 * command-line options. Execute validates the options and checks that the image exists. It then
 * opens the document, resolves the output path and initialises a watermark object. Next it applies
 * the image and layout settings, assigns pages and creates the watermark before writing the file.
 * ToWatermarkPageRange turns parsed page ranges into the zero-based text SetPages receives, and
 * the two TryParse helpers map alignment words to enum values. Exit codes are 0 for success or
 * help, 1 for bad arguments, 2 for a missing image or FileNotFoundException, and 3 for other
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ComPDFKit.PDFWatermark;
using PdfPageCLI.Helpers;

namespace PdfPageCLI.Commands
{
    /// <summary>
    /// Add image watermark
    /// </summary>
    public static class WatermarkImageCommand
    {
        /// <summary>
        /// These defaults apply when an option is absent: opacity 120 out of 255, scale 1, spacing
        /// 80 on both axes, centred, in front of content and tiled across the page.
        /// </summary>
        public static int Execute(string[] args)
        {
            string inputFile = null;
            string outputPath = null;
            string outputName = null;
            string imagePath = null;
            string pageRange = null;
            float rotation = 0;
            float scale = 1.0f;
            byte opacity = 120;
            float hSpacing = 80;
            float vSpacing = 80;
            float xOffset = 0;
            float yOffset = 0;
            bool front = true;
            bool fullScreen = true;
            C_Watermark_Horizalign hAlign = C_Watermark_Horizalign.C_Watermark_Horizalign_Center;
            C_Watermark_Vertalign vAlign = C_Watermark_Vertalign.C_Watermark_Vertalign_Center;
            bool overwrite = false;

            // Parse arguments
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (arg == "--help" || arg == "-h")
                {
                    ShowHelp();
                    return 0;
                }
                else if (arg == "--image")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--image requires an image path");
                        return 1;
                    }
                    imagePath = args[++i];
                }
                else if (arg == "--pages")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--pages requires a page range");
                        return 1;
                    }
                    pageRange = args[++i];
                }
                else if (arg == "--rotation")
                {
                    // The length test comes first and short-circuits, so args[++i] is evaluated
                    // only when a value exists; the same pattern guards every valued option below.
                    // Invariant culture means 1.5 is read with a dot whatever the system locale.
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out rotation))
                    {
                        ConsoleHelper.WriteError("--rotation requires a number");
                        return 1;
                    }
                }
                else if (arg == "--scale")
                {
                    // Scale must be strictly positive, so 0 or -0.5 is rejected even though it
                    // parses.
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out scale) || scale <= 0)
                    {
                        ConsoleHelper.WriteError("--scale must be a positive number");
                        return 1;
                    }
                }
                else if (arg == "--opacity")
                {
                    // byte.TryParse itself enforces the 0-255 range, so 256 or -1 fail; unlike the
                    // float options, it uses the current culture.
                    if (i + 1 >= args.Length || !byte.TryParse(args[++i], out opacity))
                    {
                        ConsoleHelper.WriteError("--opacity must be an integer 0-255");
                        return 1;
                    }
                }
                else if (arg == "--h-align")
                {
                    // An unknown word makes the helper return false, giving exit 1 with the list
                    // of accepted values.
                    if (i + 1 >= args.Length || !TryParseHorizAlign(args[++i], out hAlign))
                    {
                        ConsoleHelper.WriteError("--h-align only supports left, center, right");
                        return 1;
                    }
                }
                else if (arg == "--v-align")
                {
                    if (i + 1 >= args.Length || !TryParseVertAlign(args[++i], out vAlign))
                    {
                        ConsoleHelper.WriteError("--v-align only supports top, center, bottom");
                        return 1;
                    }
                }
                else if (arg == "--x-offset")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out xOffset))
                    {
                        ConsoleHelper.WriteError("--x-offset requires a number");
                        return 1;
                    }
                }
                else if (arg == "--y-offset")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out yOffset))
                    {
                        ConsoleHelper.WriteError("--y-offset requires a number");
                        return 1;
                    }
                }
                else if (arg == "--h-spacing")
                {
                    // Spacing may be zero but not negative.
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out hSpacing) || hSpacing < 0)
                    {
                        ConsoleHelper.WriteError("--h-spacing requires a non-negative number");
                        return 1;
                    }
                }
                else if (arg == "--v-spacing")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out vSpacing) || vSpacing < 0)
                    {
                        ConsoleHelper.WriteError("--v-spacing requires a non-negative number");
                        return 1;
                    }
                }
                else if (arg == "--front")
                {
                    // --front/--back and --full-screen/--single set the same two flags, so
                    // whichever appears last on the command line wins.
                    front = true;
                }
                else if (arg == "--back")
                {
                    front = false;
                }
                else if (arg == "--full-screen")
                {
                    fullScreen = true;
                }
                else if (arg == "--single")
                {
                    fullScreen = false;
                }
                else if (arg == "--name")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--name requires a filename");
                        return 1;
                    }
                    // As in the delete command, a missing .pdf ending is appended, so clean
                    // becomes clean.pdf.
                    outputName = args[++i];
                    if (!outputName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        outputName += ".pdf";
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
                    // Only the first bare argument becomes the input; a second one falls to the
                    // unknown-argument error.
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
            // Both the input and --image are required. The image is checked on disk before the PDF
            // is opened, so a bad image path returns 2 without touching the document.
            if (string.IsNullOrEmpty(imagePath))
            {
                ConsoleHelper.WriteError("Please use --image to specify the image path");
                ShowHelp();
                return 1;
            }
            if (!File.Exists(imagePath))
            {
                ConsoleHelper.WriteError("Image file not found: " + imagePath);
                return 2;
            }

            ComPDFKit.PDFDocument.CPDFDocument document = null;
            CPDFWatermark watermark = null;
            try
            {
                document = PdfHelper.OpenDocument(inputFile);
                int pageCount = PdfHelper.GetPageCount(document);
                ConsoleHelper.WriteInfo($"Opened file: {inputFile} ({pageCount} pages)");

                // The destination is resolved and handed to EnsureOutputPath before the watermark
                // object exists; if that call throws, the catch blocks report it and the document
                // is still released.
                string finalOutput = ResolveOutputPath(inputFile, outputPath, outputName);
                PdfHelper.EnsureOutputPath(finalOutput, overwrite);

                watermark = document.InitWatermark(C_Watermark_Type.C_Watermark_Type_Image);
                // A null or invalid watermark returns 3 from inside try, so finally still releases
                // the document.
                if (watermark == null || !watermark.IsValid())
                {
                    ConsoleHelper.WriteError("Failed to initialize image watermark");
                    return 3;
                }

                // Path.GetExtension keeps the leading dot, so logo.png passes .png; a false result
                // from SetImage returns 3 before any layout setting is applied.
                string imageExtension = Path.GetExtension(imagePath);
                if (!watermark.SetImage(imagePath, imageExtension, 0, 0))
                {
                    ConsoleHelper.WriteError("Failed to set image watermark");
                    return 3;
                }
                // Each parsed option is applied unchanged. The results of these setters are not
                // checked, so only SetImage, CreateWatermark and the save can stop the command
                // here.
                watermark.SetScale(scale);
                watermark.SetRotation(rotation);
                watermark.SetOpacity(opacity);
                watermark.SetHorizalign(hAlign);
                watermark.SetVertalign(vAlign);
                watermark.SetHorizOffset(xOffset);
                watermark.SetVertOffset(yOffset);
                watermark.SetFront(front);
                watermark.SetFullScreen(fullScreen);
                watermark.SetHorizontalSpacing(hSpacing);
                watermark.SetVerticalSpacing(vSpacing);

                // With --pages, ParsePageRange receives the page count and its result is converted
                // by ToWatermarkPageRange; without it, every page is targeted, so a 10-page file
                // gets 0-9.
                if (!string.IsNullOrWhiteSpace(pageRange))
                {
                    var pageRanges = PdfHelper.ParsePageRange(pageRange, pageCount);
                    watermark.SetPages(ToWatermarkPageRange(pageRanges));
                }
                else
                {
                    watermark.SetPages($"0-{pageCount - 1}");
                }

                // CreateWatermark runs after all settings and pages are assigned; a false result
                // returns 3 before anything is written.
                if (!watermark.CreateWatermark())
                {
                    ConsoleHelper.WriteError("Failed to create image watermark");
                    return 3;
                }

                // A failed save also returns 3, and finally still releases both objects.
                if (!document.WriteToFilePath(finalOutput))
                {
                    ConsoleHelper.WriteError("Failed to save PDF: " + finalOutput);
                    return 3;
                }

                ConsoleHelper.WriteSuccess("Image watermark added: " + finalOutput);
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
                // The watermark is released before the document that created it; the null checks
                // cover failures before either is assigned.
                watermark?.Release();
                document?.Release();
            }
        }

        /// <summary>
        /// An output ending in .pdf is used as the full path and --name is ignored; otherwise it is
        /// a directory. For input C:\docs\a.pdf with -o D:\Out, the result is
        /// D:\Out\a_image_watermarked.pdf; without -o, the name goes into
        /// Program.GetDefaultOutputDir for the input.
        /// </summary>
        private static string ResolveOutputPath(string inputFile, string outputPath, string outputName)
        {
            if (!string.IsNullOrEmpty(outputPath))
            {
                if (outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    return outputPath;
                string fileName = string.IsNullOrEmpty(outputName)
                    ? Path.GetFileNameWithoutExtension(inputFile) + "_image_watermarked.pdf"
                    : outputName;
                return Path.Combine(outputPath, fileName);
            }

            string defaultFileName = string.IsNullOrEmpty(outputName)
                ? Path.GetFileNameWithoutExtension(inputFile) + "_image_watermarked.pdf"
                : outputName;
            return Path.Combine(Program.GetDefaultOutputDir(inputFile), defaultFileName);
        }

        /// <summary>
        /// Each tuple holds 1-based start and end pages. Both are lowered by one, a single-page
        /// range is written as one number, and the parts are joined with commas. For ranges (1,3)
        /// and (5,5), the result is 0-2,4; an empty list yields an empty string.
        /// </summary>
        private static string ToWatermarkPageRange(List<Tuple<int, int>> pageRanges)
        {
            var parts = new List<string>();
            foreach (var range in pageRanges)
            {
                int start = range.Item1 - 1;
                int end = range.Item2 - 1;
                parts.Add(start == end ? start.ToString() : $"{start}-{end}");
            }
            return string.Join(",", parts);
        }

        private static bool TryParseHorizAlign(string input, out C_Watermark_Horizalign align)
        {
            // Matching ignores case through ToLowerInvariant, so Left and LEFT are accepted.
            switch (input.ToLowerInvariant())
            {
                case "left":
                    align = C_Watermark_Horizalign.C_Watermark_Horizalign_Left;
                    return true;
                case "center":
                    align = C_Watermark_Horizalign.C_Watermark_Horizalign_Center;
                    return true;
                case "right":
                    align = C_Watermark_Horizalign.C_Watermark_Horizalign_Right;
                    return true;
                default:
                    // The out parameter must be assigned on every path; this value is never
                    // applied, because the caller returns 1 when the method returns false.
                    align = (C_Watermark_Horizalign)(-1);
                    return false;
            }
        }

        private static bool TryParseVertAlign(string input, out C_Watermark_Vertalign align)
        {
            // Matching ignores case as in the horizontal helper, and center is shared by both
            // helpers.
            switch (input.ToLowerInvariant())
            {
                case "top":
                    align = C_Watermark_Vertalign.C_Watermark_Vertalign_Top;
                    return true;
                case "center":
                    align = C_Watermark_Vertalign.C_Watermark_Vertalign_Center;
                    return true;
                case "bottom":
                    align = C_Watermark_Vertalign.C_Watermark_Vertalign_Bottom;
                    return true;
                default:
                    // As above, this assignment only satisfies the out rule, since the caller
                    // exits with 1 on false.
                    align = (C_Watermark_Vertalign)(-1);
                    return false;
            }
        }

        /// <summary>
        /// Usage is printed for --help with exit 0, and after a missing input or image path with
        /// exit 1.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine(@"Usage: compdf_cli.exe watermark-image <input.pdf> --image <image_path> [options]

Add image watermark to PDF.

Options:
  --image <path>                 Required, watermark image path
  --pages <range>                Page range, e.g. ""1-3"" or ""2""; default all pages
  --rotation <angle>             Rotation angle, default 0
  --scale <factor>               Scale factor, default 1.0
  --opacity <0-255>              Opacity, default 120
  --h-align <left|center|right>   Horizontal alignment, default center
  --v-align <top|center|bottom>   Vertical alignment, default center
  --x-offset <value>             Horizontal offset, default 0
  --y-offset <value>             Vertical offset, default 0
  --h-spacing <value>            Horizontal spacing, default 80
  --v-spacing <value>            Vertical spacing, default 80
  --front                        Display in front of content (default)
  --back                         Display behind content
  --full-screen                  Tile entire page (default)
  --single                       Single centered watermark
  --name <filename>              Output filename (default: {original_filename}_image_watermarked.pdf)
  --output, -o <path>            Output file path or directory (default: same as input file)
  --overwrite                    Allow overwriting existing files
  --help, -h                     Show this help information

Examples:
  compdf_cli.exe watermark-image document.pdf --image logo.png
  compdf_cli.exe watermark-image document.pdf --image logo.png --pages 1-3 --scale 0.5 --opacity 100
  compdf_cli.exe watermark-image document.pdf --image logo.png --single --back -o D:\Output\image_watermarked.pdf --overwrite");
        }
    }
}
