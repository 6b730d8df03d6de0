/*
 * Removes every watermark from one PDF and saves the result under a new path, driven by
 * command-line arguments. Execute parses the options, opens the document, reads the watermark
 * count, resolves and checks the output path, deletes the watermarks and writes the file. Exit
 * codes are 0 for success or help, 1 for bad arguments, 2 for a FileNotFoundException and 3 for
 * any other failure.
 */
using System;
using ComPDFKit.PDFWatermark;
using PdfPageCLI.Helpers;

namespace PdfPageCLI.Commands
{
    /// <summary>
    /// Remove watermark from PDF
    /// </summary>
    public static class WatermarkDeleteCommand
    {
        public static int Execute(string[] args)
        {
            string inputFile = null;
            string outputPath = null;
            string outputName = null;
            bool overwrite = false;

            // Parse arguments
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                // Help returns at once, so arguments after it are never checked.
                if (arg == "--help" || arg == "-h")
                {
                    ShowHelp();
                    return 0;
                }
                else if (arg == "--name")
                {
                    if (i + 1 >= args.Length)
                    {
                        ConsoleHelper.WriteError("--name requires a filename");
                        return 1;
                    }
                    // A name without a .pdf ending gets one appended, so report becomes
                    // report.pdf, while Report.PDF is kept because the check ignores case.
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

            ComPDFKit.PDFDocument.CPDFDocument document = null;
            try
            {
                document = PdfHelper.OpenDocument(inputFile);
                int pageCount = PdfHelper.GetPageCount(document);
                ConsoleHelper.WriteInfo($"Opened file: {inputFile} ({pageCount} pages)");

                // The count is read before DeleteWatermarks so that the success message reports
                // how many watermarks the file held.
                int watermarkCount = document.GetWatermarkCount();

                // The destination is resolved and passed to EnsureOutputPath before the document
                // is changed, so if that call throws, the catch blocks report it and nothing is
                // deleted or written.
                string finalOutput = ResolveOutputPath(inputFile, outputPath, outputName);
                PdfHelper.EnsureOutputPath(finalOutput, overwrite);

                document.DeleteWatermarks();

                if (!document.WriteToFilePath(finalOutput))
                {
                    ConsoleHelper.WriteError("Failed to save PDF: " + finalOutput);
                    return 3;
                }

                ConsoleHelper.WriteSuccess($"Watermarks removed: {finalOutput} (original count: {watermarkCount})");
                return 0;
            }
            catch (System.IO.FileNotFoundException ex)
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
                // This runs on every return inside try as well as on exceptions; the null check
                // covers OpenDocument throwing before assignment.
                document?.Release();
            }
        }

        /// <summary>
        /// An output ending in .pdf is taken as the full file path and --name is ignored; otherwise
        /// it is a directory. For input C:\docs\a.pdf and -o D:\Out, the result is
        /// D:\Out\a_watermark_deleted.pdf.
        /// </summary>
        private static string ResolveOutputPath(string inputFile, string outputPath, string outputName)
        {
            if (!string.IsNullOrEmpty(outputPath))
            {
                if (outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    return outputPath;
                string fileName = string.IsNullOrEmpty(outputName)
                    ? System.IO.Path.GetFileNameWithoutExtension(inputFile) + "_watermark_deleted.pdf"
                    : outputName;
                return System.IO.Path.Combine(outputPath, fileName);
            }

            // Without --output, the file name goes into the directory returned by
            // Program.GetDefaultOutputDir for the input.
            string defaultFileName = string.IsNullOrEmpty(outputName)
                ? System.IO.Path.GetFileNameWithoutExtension(inputFile) + "_watermark_deleted.pdf"
                : outputName;
            return System.IO.Path.Combine(Program.GetDefaultOutputDir(inputFile), defaultFileName);
        }

        private static void ShowHelp()
        {
            Console.WriteLine(@"Usage: compdf_cli.exe watermark-delete <input.pdf> [options]

Remove all watermarks from PDF.

Options:
  --name <filename>              Output filename (default: {original_filename}_watermark_deleted.pdf)
  --output, -o <path>            Output file path or directory (default: same as input file)
  --overwrite                    Allow overwriting existing files
  --help, -h                     Show this help information

Note:
  DeleteWatermarks() removes all watermarks from the document. Conditional deletion is not currently supported.

Examples:
  compdf_cli.exe watermark-delete watermarked.pdf
  compdf_cli.exe watermark-delete watermarked.pdf -o D:\Output\clean.pdf --overwrite");
        }
    }
}
