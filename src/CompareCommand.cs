/*
 * Implements the compare subcommand: it reads options for two PDFs, opens both documents, builds
 * an overlay comparison with the chosen colors, alpha values, fill setting and blend mode, and
 * writes the comparison document to a resolved output path. Execute drives the whole flow.
 * CreateCompareOverlay and NormalizeComparePages choose the page ranges, ResolveOutputPath picks
 * the output file, and TryParseColor and TryParseBlendMode check option values. Exit codes are 0
 * for success or help, 1 for bad arguments, 2 for a missing input file and 3 for any other
 * failure. Native objects are released in a finally block on every path out of Execute.
 */
using System;
using System.Globalization;
using System.IO;
using PdfPageCLI.Helpers;
using ComPDFKit.PDFDocument;
using ComPDFKit.Compare;

namespace PdfPageCLI.Commands
{
    /// <summary>
    /// compare command: generate document comparison PDF using Overlay Comparison
    /// </summary>
    public static class CompareCommand
    {
        /// <summary>
        /// Reads arguments left to right. An option that takes a value first checks that args[i +
        /// 1] exists, then pre-increments i so the loop skips the value it consumed. Options may
        /// repeat, and the last occurrence wins.
        /// </summary>
        public static int Execute(string[] args)
        {
            string oldFile = null;
            string newFile = null;
            string oldPages = null;
            string newPages = null;
            // Colors are RGB byte triples: red for the old version and blue for the new, as the
            // help text states. Each is replaced only when its option parses.
            byte[] oldColor = new byte[] { 255, 0, 0 };
            byte[] newColor = new byte[] { 0, 0, 255 };
            float oldStrokeAlpha = 0.8f;
            float newStrokeAlpha = 0.8f;
            float oldFillAlpha = 0.2f;
            float newFillAlpha = 0.2f;
            bool noFill = false;
            // Overlay stays the blend mode unless --blend-mode names another one.
            CPDFBlendMode blendMode = CPDFBlendMode.Overlay;
            string outputPath = null;
            string outputName = null;
            bool overwrite = false;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Help returns 0 at once, so arguments after --help are never checked, even
                // invalid ones.
                if (arg == "--help" || arg == "-h")
                {
                    ShowHelp();
                    return 0;
                }
                else if (arg == "--old-pages")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--old-pages requires a page range"); return 1; }
                    oldPages = args[++i];
                }
                else if (arg == "--new-pages")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--new-pages requires a page range"); return 1; }
                    newPages = args[++i];
                }
                else if (arg == "--old-color")
                {
                    // Short-circuit evaluation keeps args[++i] from running when no value follows.
                    // A failed parse leaves oldColor null, but the method returns 1 before
                    // oldColor is used.
                    if (i + 1 >= args.Length || !TryParseColor(args[++i], out oldColor)) { ConsoleHelper.WriteError("--old-color must be in R,G,B format with each value 0-255"); return 1; }
                }
                else if (arg == "--new-color")
                {
                    if (i + 1 >= args.Length || !TryParseColor(args[++i], out newColor)) { ConsoleHelper.WriteError("--new-color must be in R,G,B format with each value 0-255"); return 1; }
                }
                else if (arg == "--old-stroke-alpha")
                {
                    // The value must parse as a float and lie within 0 to 1 inclusive. Parsing
                    // uses the invariant culture, so "0.5" is read the same in every locale.
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out oldStrokeAlpha) || oldStrokeAlpha < 0f || oldStrokeAlpha > 1f) { ConsoleHelper.WriteError("--old-stroke-alpha must be a value between 0-1"); return 1; }
                }
                else if (arg == "--new-stroke-alpha")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out newStrokeAlpha) || newStrokeAlpha < 0f || newStrokeAlpha > 1f) { ConsoleHelper.WriteError("--new-stroke-alpha must be a value between 0-1"); return 1; }
                }
                else if (arg == "--old-fill-alpha")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out oldFillAlpha) || oldFillAlpha < 0f || oldFillAlpha > 1f) { ConsoleHelper.WriteError("--old-fill-alpha must be a value between 0-1"); return 1; }
                }
                else if (arg == "--new-fill-alpha")
                {
                    if (i + 1 >= args.Length || !float.TryParse(args[++i], NumberStyles.Float, CultureInfo.InvariantCulture, out newFillAlpha) || newFillAlpha < 0f || newFillAlpha > 1f) { ConsoleHelper.WriteError("--new-fill-alpha must be a value between 0-1"); return 1; }
                }
                else if (arg == "--no-fill")
                {
                    noFill = true;
                }
                else if (arg == "--blend-mode")
                {
                    // A failed parse sets blendMode to Overlay, but the command exits with 1
                    // anyway.
                    if (i + 1 >= args.Length || !TryParseBlendMode(args[++i], out blendMode)) { ConsoleHelper.WriteError("--blend-mode unsupported value"); return 1; }
                }
                else if (arg == "--name")
                {
                    if (i + 1 >= args.Length) { ConsoleHelper.WriteError("--name requires a filename"); return 1; }
                    outputName = args[++i];
                    // The extension test ignores case: "report" becomes "report.pdf", while
                    // "Report.PDF" is kept as given.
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
                else if (!arg.StartsWith("-") && oldFile == null)
                {
                    // The first bare argument becomes the old file and the second becomes the new
                    // file, so their order matters. A third bare argument, or any unrecognized one
                    // starting with "-", reaches the unknown-argument error.
                    oldFile = arg;
                }
                else if (!arg.StartsWith("-") && newFile == null)
                {
                    newFile = arg;
                }
                else
                {
                    ConsoleHelper.WriteError(string.Format("Unknown argument: {0}", arg));
                    return 1;
                }
            }

            // Both files are required, and an empty string counts as missing.
            if (string.IsNullOrEmpty(oldFile) || string.IsNullOrEmpty(newFile))
            {
                ConsoleHelper.WriteError("Please specify old.pdf and new.pdf in order");
                ShowHelp();
                return 1;
            }

            // These are declared outside try so the finally block can release whatever was created
            // before a failure.
            CPDFDocument oldDoc = null;
            CPDFDocument newDoc = null;
            CPDFCompareOverlay overlay = null;
            CPDFDocument resultDoc = null;

            try
            {
                oldDoc = PdfHelper.OpenDocument(oldFile);
                newDoc = PdfHelper.OpenDocument(newFile);
                ConsoleHelper.WriteInfo(string.Format("Opened old version: {0} ({1} pages)", oldFile, oldDoc.PageCount));
                ConsoleHelper.WriteInfo(string.Format("Opened new version: {0} ({1} pages)", newFile, newDoc.PageCount));

                // The output path is resolved and passed to EnsureOutputPath before the comparison
                // runs. Anything that call rejects stops the command before any comparison work is
                // done.
                string resolvedOutput = ResolveOutputPath(oldFile, newFile, outputPath, outputName);
                PdfHelper.EnsureOutputPath(resolvedOutput, overwrite);

                // The overlay is built first, then every style setter runs before Compare is
                // called. The comparison document is fetched only after Compare.
                overlay = CreateCompareOverlay(oldDoc, newDoc, oldPages, newPages);
                overlay.SetOldDocumentStrokeColor(oldColor);
                overlay.SetNewDocumentStrokeColor(newColor);
                overlay.SetOldDocumentStrokeAlpha(oldStrokeAlpha);
                overlay.SetNewDocumentStrokeAlpha(newStrokeAlpha);
                overlay.SetOldDocumentFillAlpha(oldFillAlpha);
                overlay.SetNewDocumentFillAlpha(newFillAlpha);
                overlay.SetNoFill(noFill);
                overlay.SetBlendMode(blendMode);
                overlay.Compare();
                resultDoc = overlay.ComparisonDocument();

                // A null comparison document ends the command with exit code 3.
                if (resultDoc == null)
                {
                    ConsoleHelper.WriteError("Failed to generate comparison result");
                    return 3;
                }

                if (!resultDoc.WriteToFilePath(resolvedOutput))
                {
                    ConsoleHelper.WriteError(string.Format("Failed to save comparison result: {0}", resolvedOutput));
                    return 3;
                }

                ConsoleHelper.WriteSuccess(string.Format("Comparison complete: {0}", resolvedOutput));
                return 0;
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException is caught ahead of the general handler, so a missing input
                // maps to exit code 2 instead of 3.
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
                // Objects are released in reverse order of creation: the result and the overlay go
                // before the two documents they were built from. The returns inside try also pass
                // through here.
                resultDoc?.Release();
                overlay?.Release();
                newDoc?.Release();
                oldDoc?.Release();
            }
        }

        /// <summary>
        /// If either range option is given, both ranges go to the overlay, so the side without one
        /// gets its full range. With neither option, the two-document constructor is used. Example:
        /// --old-pages 1-5 alone, with a 12-page new document, gives the ranges "1-5" and "1-12".
        /// </summary>
        private static CPDFCompareOverlay CreateCompareOverlay(CPDFDocument oldDoc, CPDFDocument newDoc, string oldPages, string newPages)
        {
            if (!string.IsNullOrWhiteSpace(oldPages) || !string.IsNullOrWhiteSpace(newPages))
            {
                string oldRange = NormalizeComparePages(oldPages, oldDoc.PageCount);
                string newRange = NormalizeComparePages(newPages, newDoc.PageCount);
                return new CPDFCompareOverlay(oldDoc, oldRange, newDoc, newRange);
            }

            return new CPDFCompareOverlay(oldDoc, newDoc);
        }

        /// <summary>
        /// A null or blank range becomes "1-N" for a document of N pages, for example "1-8" for 8
        /// pages. Any other text is returned unchanged and is not checked here.
        /// </summary>
        private static string NormalizeComparePages(string pages, int maxPage)
        {
            if (string.IsNullOrWhiteSpace(pages))
            {
                return string.Format("1-{0}", maxPage);
            }

            return pages;
        }

        /// <summary>
        /// An --output value ending in .pdf is the full file path, and --name is ignored. Any other
        /// --output value is treated as a directory. Without --output, the directory comes from
        /// Program.GetDefaultOutputDir for the old file. The default name joins both base names:
        /// old.pdf and new.pdf give old_vs_new_overlay_compare.pdf.
        /// </summary>
        private static string ResolveOutputPath(string oldFile, string newFile, string outputPath, string outputName)
        {
            if (!string.IsNullOrEmpty(outputPath))
            {
                if (outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return outputPath;
                }

                string defaultName = string.IsNullOrEmpty(outputName)
                    ? Path.GetFileNameWithoutExtension(oldFile) + "_vs_" + Path.GetFileNameWithoutExtension(newFile) + "_overlay_compare.pdf"
                    : outputName;
                return Path.Combine(outputPath, defaultName);
            }

            string fileName = string.IsNullOrEmpty(outputName)
                ? Path.GetFileNameWithoutExtension(oldFile) + "_vs_" + Path.GetFileNameWithoutExtension(newFile) + "_overlay_compare.pdf"
                : outputName;
            return Path.Combine(Program.GetDefaultOutputDir(oldFile), fileName);
        }

        /// <summary>
        /// The input needs exactly three comma-separated parts, each trimmed and parsed as a byte,
        /// so every channel must be 0 to 255. "255, 0 ,0" parses, while "256,0,0" and "255,0" fail.
        /// On failure, color is set to null.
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
        /// Matching ignores case through ToLowerInvariant, so "Multiply" works. An unknown name
        /// returns false, with Overlay in the out value only because an out parameter must be
        /// assigned.
        /// </summary>
        private static bool TryParseBlendMode(string input, out CPDFBlendMode blendMode)
        {
            switch (input.ToLowerInvariant())
            {
                case "normal":
                    blendMode = CPDFBlendMode.Normal;
                    return true;
                case "multiply":
                    blendMode = CPDFBlendMode.Multiply;
                    return true;
                case "screen":
                    blendMode = CPDFBlendMode.Screen;
                    return true;
                case "overlay":
                    blendMode = CPDFBlendMode.Overlay;
                    return true;
                case "darken":
                    blendMode = CPDFBlendMode.Darken;
                    return true;
                case "lighten":
                    blendMode = CPDFBlendMode.Lighten;
                    return true;
                case "difference":
                    blendMode = CPDFBlendMode.Difference;
                    return true;
                default:
                    blendMode = CPDFBlendMode.Overlay;
                    return false;
            }
        }

        private static void ShowHelp()
        {
            // This is a verbatim string, so doubled quotes print as single quotes and backslashes
            // in the example paths print as written.
            Console.WriteLine(@"Usage: compdf_cli.exe compare <old.pdf> <new.pdf> [options]

Generate document comparison PDF using Overlay Comparison.

Options:
  --old-pages <range>            Old version page range, e.g. ""1-5""
  --new-pages <range>            New version page range, e.g. ""1-5""
  --old-color <R,G,B>           Old version stroke color, default 255,0,0
  --new-color <R,G,B>           New version stroke color, default 0,0,255
  --old-stroke-alpha <0-1>      Old version stroke transparency, default 0.8
  --new-stroke-alpha <0-1>      New version stroke transparency, default 0.8
  --old-fill-alpha <0-1>        Old version fill transparency, default 0.2
  --new-fill-alpha <0-1>        New version fill transparency, default 0.2
  --no-fill                     Do not display fill
  --blend-mode <mode>           normal|multiply|screen|overlay|darken|lighten|difference, default overlay
  --name <filename>               Output filename (default: {old}_vs_{new}_overlay_compare.pdf)
  --output, -o <path>           Output file path or directory (default: same as input file)
  --overwrite                   Allow overwriting existing files
  --help, -h                    Display this help information

Examples:
  compdf_cli.exe compare old.pdf new.pdf
  compdf_cli.exe compare old.pdf new.pdf --old-pages 1-5 --new-pages 1-5 --blend-mode multiply
  compdf_cli.exe compare old.pdf new.pdf --old-color 255,0,0 --new-color 0,0,255 -o D:\Output\compare.pdf --overwrite");
        }
    }
}
