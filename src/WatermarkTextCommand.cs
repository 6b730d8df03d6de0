/*
 * Implements the watermark-text subcommand: it reads options for one input PDF, opens the
 * document, puts a text watermark on it and writes the result to a resolved output path. The
 * options cover the watermark's text, font, color, opacity, placement, layering and tiling.
 * Execute checks each option as it reads it and stops with exit code 1 at the first bad one. The
 * watermark is initialized from the open document, configured, given its pages and created, and
 * only then is the document saved. ToWatermarkPageRange turns 1-based page ranges into the 0-based
 * text passed to SetPages. Exit codes are 0 for success or help, 1 for bad arguments, 2 for a
 * missing input file and 3 for other failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PdfPageCLI.Helpers;
using ComPDFKit.PDFDocument;
using ComPDFKit.PDFWatermark;

namespace PdfPageCLI.Commands
{
    /// <summary>
    /// watermark-text command: add text watermark to PDF
    /// </summary>
    public static class WatermarkTextCommand
    {
        /// <summary>
        /// Reads options left to right. An option that takes a value first checks that one exists,
        /// then pre-increments i to consume it. Options may repeat, and the last occurrence wins.
        /// </summary>
        public static int Execute(string[] args)
        {
            string inputFile = null;
            string outputPath = null;
            string outputName = null;
            string text = null;
            string pageRange = null;
            // The defaults match the help text: Helvetica at size 24, a 45-degree rotation, scale
            // 1, opacity 120 out of 255, light gray text, 80 units of spacing each way, centered,
            // in front of the content and tiled.
            string fontName = "Helvetica";
            float fontSize = 24;
            float rotation = 45;
            float scale = 1f;
            byte opacity = 120;
            byte[] color = new byte[] { 192, 192, 192 };
            float horizSpacing = 80;
            float vertSpacing = 80;
            float xOffset = 0;
            float yOffset = 0;
            bool isFront = true;
            bool isFullScreen = true;
            C_Watermark_Horizalign horizAlign = C_Watermark_Horizalign.C_Watermark_Horizalign_Center;
            C_Watermark_Vertalign vertAlign = C_Watermark_Vertalign.C_Watermark_Vertalign_Center;
            bool overwrite = false;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--help" || arg == "-h")
                {
                    ShowHelp();
                    return 0;
                }
                else if (arg == "--text")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--text requires watermark text"); return 1; }
                    text = args[++i];
                }
                else if (arg == "--pages")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--pages requires a page range"); return 1; }
                    pageRange = args[++i];
                }
                else if (arg == "--font")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--font requires a font name"); return 1; }
                    fontName = args[++i];
                }
                else if (arg == "--font-size")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--font-size requires a positive number"); return 1; }
                    // The size is parsed with the invariant culture and must be greater than zero,
                    // so "0" and "-5" are rejected.
                    if (!float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out fontSize) || fontSize <= 0) { ConsoleHelper.WriteError("--font-size must be a positive number"); return 1; }
                }
                else if (arg == "--rotation")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--rotation requires an angle"); return 1; }
                    // Any number that parses is accepted, negatives included. No range is imposed.
                    if (!float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out rotation)) { ConsoleHelper.WriteError("--rotation must be a number"); return 1; }
                }
                else if (arg == "--scale")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--scale requires a positive number"); return 1; }
                    // Scale must be strictly positive.
                    if (!float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out scale) || scale <= 0) { ConsoleHelper.WriteError("--scale must be a positive number"); return 1; }
                }
                else if (arg == "--opacity")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--opacity requires an integer 0-255"); return 1; }
                    // byte.TryParse enforces the 0-255 range itself: "300" and "-1" both fail to
                    // parse.
                    if (!byte.TryParse(args[++i], out opacity)) { ConsoleHelper.WriteError("--opacity must be an integer 0-255"); return 1; }
                }
                else if (arg == "--color")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--color requires R,G,B"); return 1; }
                    // A failed parse leaves color null, but the command returns 1 before color is
                    // used.
                    if (!TryParseColor(args[++i], out color)) { ConsoleHelper.WriteError("--color must be in R,G,B format with each value 0-255"); return 1; }
                }
                else if (arg == "--h-align")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--h-align requires left|center|right"); return 1; }
                    if (!TryParseHorizAlign(args[++i], out horizAlign)) { ConsoleHelper.WriteError("--h-align only supports left, center, right"); return 1; }
                }
                else if (arg == "--v-align")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--v-align requires top|center|bottom"); return 1; }
                    if (!TryParseVertAlign(args[++i], out vertAlign)) { ConsoleHelper.WriteError("--v-align only supports top, center, bottom"); return 1; }
                }
                else if (arg == "--x-offset")
                {
                    // Offsets may be negative, while both spacing values must be zero or more.
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out xOffset)) { ConsoleHelper.WriteError("--x-offset requires a number"); return 1; }
                }
                else if (arg == "--y-offset")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out yOffset)) { ConsoleHelper.WriteError("--y-offset requires a number"); return 1; }
                }
                else if (arg == "--h-spacing")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out horizSpacing) || horizSpacing < 0) { ConsoleHelper.WriteError("--h-spacing requires a non-negative number"); return 1; }
                }
                else if (arg == "--v-spacing")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out vertSpacing) || vertSpacing < 0) { ConsoleHelper.WriteError("--v-spacing requires a non-negative number"); return 1; }
                }
                else if (arg == "--front")
                {
                    // --front and --back set the same flag, as do --full-screen and --single, so
                    // whichever comes last decides.
                    isFront = true;
                }
                else if (arg == "--back")
                {
                    isFront = false;
                }
                else if (arg == "--full-screen")
                {
                    isFullScreen = true;
                }
                else if (arg == "--single")
                {
                    isFullScreen = false;
                }
                else if (arg == "--name")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--name requires a filename"); return 1; }
                    outputName = args[++i];
                    // The .pdf test ignores case, and a name without the extension gets it
                    // appended: "stamped" becomes "stamped.pdf".
                    if (!outputName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        outputName += ".pdf";
                    }
                }
                else if (arg == "--output" || arg == "-o")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--output requires an output path"); return 1; }
                    outputPath = args[++i];
                }
                else if (arg == "--overwrite")
                {
                    overwrite = true;
                }
                else if (!arg.StartsWith("-") && inputFile == null)
                {
                    // Only one bare argument is allowed. A second one, or any unknown dash option,
                    // reaches the error branch below.
                    inputFile = arg;
                }
                else
                {
                    ConsoleHelper.WriteError(string.Format("Unknown argument: {0}", arg));
                    return 1;
                }
            }

            if (string.IsNullOrEmpty(inputFile))
            {
                ConsoleHelper.WriteError("Please specify an input PDF file");
                ShowHelp();
                return 1;
            }
            // Whitespace-only text is rejected along with missing text, and help is shown after
            // the error.
            if (string.IsNullOrWhiteSpace(text))
            {
                ConsoleHelper.WriteError("Please use --text to specify watermark text");
                ShowHelp();
                return 1;
            }

            // These are declared before try so finally can release them after any failure.
            CPDFDocument doc = null;
            CPDFWatermark watermark = null;
            try
            {
                doc = PdfHelper.OpenDocument(inputFile);
                int totalPages = PdfHelper.GetPageCount(doc);
                ConsoleHelper.WriteInfo(string.Format("Opened file: {0} ({1} pages)", inputFile, totalPages));

                // The path is resolved and checked by EnsureOutputPath before the watermark is
                // built. Anything that call rejects stops the command before the document is
                // changed.
                string resolvedOutput = ResolveOutputPath(inputFile, outputPath, outputName);
                PdfHelper.EnsureOutputPath(resolvedOutput, overwrite);

                // The watermark is created from the open document, so it is released before that
                // document in finally.
                watermark = doc.InitWatermark(C_Watermark_Type.C_Watermark_Type_Text);
                // Both a null object and one the library reports as invalid end the command with
                // exit code 3.
                if (watermark == null || !watermark.IsValid())
                {
                    ConsoleHelper.WriteError("Failed to initialize text watermark");
                    return 3;
                }

                watermark.SetText(text);
                watermark.SetFontName(fontName);
                watermark.SetFontSize(fontSize);
                watermark.SetTextRGBColor(color);
                watermark.SetScale(scale);
                watermark.SetRotation(rotation);
                watermark.SetOpacity(opacity);
                watermark.SetHorizalign(horizAlign);
                watermark.SetVertalign(vertAlign);
                watermark.SetHorizOffset(xOffset);
                watermark.SetVertOffset(yOffset);
                watermark.SetFront(isFront);
                watermark.SetFullScreen(isFullScreen);
                watermark.SetHorizontalSpacing(horizSpacing);
                watermark.SetVerticalSpacing(vertSpacing);

                // SetPages receives 0-based page numbers. A user range is parsed against the page
                // count and then converted. With no --pages, every page is used, so a 10-page
                // document gives "0-9".
                if (!string.IsNullOrWhiteSpace(pageRange))
                {
                    var ranges = PdfHelper.ParsePageRange(pageRange, totalPages);
                    watermark.SetPages(ToWatermarkPageRange(ranges));
                }
                else
                {
                    watermark.SetPages(string.Format("0-{0}", totalPages - 1));
                }

                // The document is written only after CreateWatermark succeeds.
                if (!watermark.CreateWatermark())
                {
                    ConsoleHelper.WriteError("Failed to create text watermark");
                    return 3;
                }

                // Writes the whole document, now carrying the watermark, to the resolved path.
                if (!doc.WriteToFilePath(resolvedOutput))
                {
                    ConsoleHelper.WriteError(string.Format("Failed to save PDF: {0}", resolvedOutput));
                    return 3;
                }

                ConsoleHelper.WriteSuccess(string.Format("Text watermark added: {0}", resolvedOutput));
                return 0;
            }
            catch (FileNotFoundException ex)
            {
                // A missing input file maps to exit code 2. Other exceptions fall to the general
                // handler and exit code 3.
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
                // The watermark is released before the document it was created from. Early returns
                // inside try also pass through here.
                watermark?.Release();
                doc?.Release();
            }
        }

        /// <summary>
        /// An --output value ending in .pdf is the complete path, and --name is ignored. Other
        /// --output values are directories. Without --output, the directory comes from
        /// Program.GetDefaultOutputDir for the input file. The default name adds "_watermarked", so
        /// report.pdf gives report_watermarked.pdf.
        /// </summary>
        private static string ResolveOutputPath(string inputFile, string outputPath, string outputName)
        {
            if (!string.IsNullOrEmpty(outputPath))
            {
                if (outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return outputPath;
                }

                string defaultName = string.IsNullOrEmpty(outputName)
                    ? Path.GetFileNameWithoutExtension(inputFile) + "_watermarked.pdf"
                    : outputName;
                return Path.Combine(outputPath, defaultName);
            }

            string fileName = string.IsNullOrEmpty(outputName)
                ? Path.GetFileNameWithoutExtension(inputFile) + "_watermarked.pdf"
                : outputName;
            return Path.Combine(Program.GetDefaultOutputDir(inputFile), fileName);
        }

        /// <summary>
        /// Treats each tuple as an inclusive 1-based start and end and shifts both down by one. A
        /// single-page range is written as one number. Example: (1,3) and (5,5) become "0-2,4". An
        /// empty list yields an empty string.
        /// </summary>
        private static string ToWatermarkPageRange(List<Tuple<int, int>> pageRanges)
        {
            var ranges = new List<string>();
            foreach (var range in pageRanges)
            {
                int start = range.Item1 - 1;
                int end = range.Item2 - 1;
                ranges.Add(start == end ? start.ToString() : string.Format("{0}-{1}", start, end));
            }
            return string.Join(",", ranges);
        }

        /// <summary>
        /// The input needs exactly three comma-separated parts, each trimmed and parsed as a byte
        /// from 0 to 255. "192, 192, 192" parses and "192,192" fails. On failure, color is set to
        /// null.
        /// </summary>
        private static bool TryParseColor(string input, out byte[] color)
        {
            color = null;
            var parts = input.Split(',');
            if (parts.Length != 3)
            {
                return false;
            }

            color = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                if (!byte.TryParse(parts[i].Trim(), out color[i]))
                {
                    color = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matching ignores case through ToLowerInvariant. On no match, the out value is cast from
        /// -1 only because an out parameter must be assigned; the caller exits as soon as this
        /// returns false.
        /// </summary>
        private static bool TryParseHorizAlign(string input, out C_Watermark_Horizalign align)
        {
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
                    align = (C_Watermark_Horizalign)(-1);
                    return false;
            }
        }

        /// <summary>
        /// Accepts top, center or bottom in any case. The -1 value set on no match goes unused,
        /// because the caller exits on false.
        /// </summary>
        private static bool TryParseVertAlign(string input, out C_Watermark_Vertalign align)
        {
            switch (input.ToLowerInvariant())
            {
                case "top":
                    align = C_Watermark_Vertalign.C_Watermark_Vertalign_Top;
                    return true;
                case "center":
                    // "center" maps to C_Watermark_Vertalign_Center, so the command line uses the same
                    // word for both axes.
                    align = C_Watermark_Vertalign.C_Watermark_Vertalign_Center;
                    return true;
                case "bottom":
                    align = C_Watermark_Vertalign.C_Watermark_Vertalign_Bottom;
                    return true;
                default:
                    align = (C_Watermark_Vertalign)(-1);
                    return false;
            }
        }

        private static void ShowHelp()
        {
            // This is a verbatim string, so doubled quotes print as single quotes around the
            // example watermark texts.
            Console.WriteLine(@"Usage: compdf_cli.exe watermark-text <input.pdf> --text <content> [options]

Add text watermark to PDF.

Options:
  --text <content>               Required, watermark text content
  --pages <range>                Page range, e.g. ""1-3"" or ""2""; default all pages
  --font <font>                  Font name, default Helvetica
  --font-size <size>             Font size, default 24
  --color <R,G,B>                Text color, default 192,192,192
  --opacity <0-255>              Opacity, default 120
  --rotation <angle>             Rotation angle, default 45
  --scale <factor>               Scale factor, default 1.0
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
  --name <filename>              Output filename (default: {original_filename}_watermarked.pdf)
  --output, -o <path>            Output file path or directory (default: same as input file)
  --overwrite                    Allow overwriting existing files
  --help, -h                     Show this help information

Examples:
  compdf_cli.exe watermark-text document.pdf --text ""CONFIDENTIAL""
  compdf_cli.exe watermark-text document.pdf --text ""DRAFT"" --pages 1-3 --font-size 36 --rotation 30
  compdf_cli.exe watermark-text document.pdf --text ""INTERNAL"" --single --back -o D:\Output\watermarked.pdf --overwrite");
        }
    }
}
