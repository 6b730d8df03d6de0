using System;
using System.IO;
using PdfPageCLI.Commands;
using PdfPageCLI.Helpers;

namespace PdfPageCLI
{
    /// <summary>
    /// Entry point: the first word names the command, and the rest of the arguments go to that
    /// command's Execute, whose exit code the program returns.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] == "--help" || args[0] == "-h")
            {
                ShowHelp();
                return 0;
            }

            string[] commandArgs = args[1..];
            switch (args[0])
            {
                case "compare": return CompareCommand.Execute(commandArgs);
                case "convert": return ConvertCommand.Execute(commandArgs);
                case "delete": return DeleteCommand.Execute(commandArgs);
                case "insert": return InsertCommand.Execute(commandArgs);
                case "optimize": return OptimizeCommand.Execute(commandArgs);
                case "rotate": return RotateCommand.Execute(commandArgs);
                case "watermark-delete": return WatermarkDeleteCommand.Execute(commandArgs);
                case "watermark-image": return WatermarkImageCommand.Execute(commandArgs);
                case "watermark-text": return WatermarkTextCommand.Execute(commandArgs);
                default:
                    ConsoleHelper.WriteError("Unknown command: " + args[0]);
                    ShowHelp();
                    return 1;
            }
        }

        /// <summary>
        /// The folder of the input file, used when no --output is given. For "docs/a.pdf" this is
        /// the full path of "docs".
        /// </summary>
        public static string GetDefaultOutputDir(string inputFile)
        {
            return Path.GetDirectoryName(Path.GetFullPath(inputFile));
        }

        private static void ShowHelp()
        {
            Console.WriteLine(@"Usage: compdf_cli.exe <command> [arguments] [options]

Commands:
  compare            Overlay-compare two PDF files
  convert            Convert a PDF to PDF/A, PDF/X-4, PDF/E-1 or PDF/UA-1
  delete             Delete pages
  insert             Insert pages from another PDF, or an image page
  optimize           Optimize and compress a PDF
  rotate             Rotate pages
  watermark-delete   Remove all watermarks
  watermark-image    Add an image watermark
  watermark-text     Add a text watermark

Run compdf_cli.exe <command> --help for the options of a command.");
        }
    }
}
