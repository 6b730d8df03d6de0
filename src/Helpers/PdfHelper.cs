using System;
using System.Collections.Generic;
using System.IO;
using ComPDFKit.PDFDocument;

namespace PdfPageCLI.Helpers
{
    /// <summary>
    /// Opening, page ranges and saving, shared by all commands.
    /// </summary>
    public static class PdfHelper
    {
        /// <summary>
        /// Throws FileNotFoundException for a missing file, which the commands report as exit
        /// code 2, and InvalidDataException for a file that is no readable PDF.
        /// </summary>
        public static CPDFDocument OpenDocument(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("File not found: " + path, path);

            CPDFDocument document = CPDFDocument.Open(path);
            if (document == null)
                throw new InvalidDataException("Failed to open PDF (not a readable PDF file): " + path);
            return document;
        }

        public static int GetPageCount(CPDFDocument document)
        {
            return document.PageCount;
        }

        /// <summary>
        /// Parses 1-based inclusive ranges such as "2", "1-3" or "1-3,5" into (start, end) pairs,
        /// in the order given. A malformed part or a page outside 1..totalPages throws.
        /// </summary>
        public static List<Tuple<int, int>> ParsePageRange(string text, int totalPages)
        {
            var ranges = new List<Tuple<int, int>>();
            foreach (string rawPart in (text ?? "").Split(','))
            {
                string part = rawPart.Trim();
                string[] bounds = part.Split('-');
                int start, end;
                if (bounds.Length > 2 || !int.TryParse(bounds[0].Trim(), out start))
                    throw new ArgumentException("Invalid page range: \"" + part + "\"");
                end = start;
                if (bounds.Length == 2 && !int.TryParse(bounds[1].Trim(), out end))
                    throw new ArgumentException("Invalid page range: \"" + part + "\"");
                if (start < 1 || end > totalPages || start > end)
                    throw new ArgumentException($"Page range \"{part}\" is out of range (1-{totalPages})");
                ranges.Add(Tuple.Create(start, end));
            }
            return ranges;
        }

        /// <summary>
        /// Creates the output folder when it is missing and throws when the file already exists
        /// and overwrite is false.
        /// </summary>
        public static void EnsureOutputPath(string path, bool overwrite)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            if (File.Exists(path) && !overwrite)
                throw new IOException("Output file already exists: " + path + " (use --overwrite to overwrite)");
        }

        public static void SaveDocument(CPDFDocument document, string path, bool overwrite)
        {
            EnsureOutputPath(path, overwrite);
            if (!document.WriteToFilePath(path))
                throw new IOException("Failed to save PDF: " + path);
        }
    }
}
