using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace PdfPageCLI.Tests
{
    /// <summary>
    /// A temporary folder per test, with small PDFs and images made at run time.
    /// </summary>
    public sealed class TestFiles : IDisposable
    {
        public string Dir { get; } = Directory.CreateTempSubdirectory("compdf_cli_").FullName;

        public string PathOf(string name) => Path.Combine(Dir, name);

        /// <summary>
        /// A PDF whose pages have the given widths (and a height of 400), so that each page can
        /// be told apart by its width.
        /// </summary>
        public string Pdf(string name, params double[] widths)
        {
            var document = new PdfDocument();
            foreach (double width in widths)
            {
                PdfPage page = document.AddPage();
                page.Width = XUnit.FromPoint(width);
                page.Height = XUnit.FromPoint(400);
                using XGraphics gfx = XGraphics.FromPdfPage(page);
                gfx.DrawRectangle(XBrushes.Black, 10, 10, width / 2, 100);
            }
            document.Save(PathOf(name));
            return PathOf(name);
        }

        public string Png(string name, int width, int height, SKColor color)
        {
            using var bitmap = new SKBitmap(width, height);
            bitmap.Erase(color);
            using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(PathOf(name), data.ToArray());
            return PathOf(name);
        }

        public static PdfDocument Read(string path) => PdfReader.Open(path, PdfDocumentOpenMode.Import);

        public static double[] Widths(string path)
        {
            PdfDocument document = Read(path);
            var widths = new double[document.PageCount];
            for (int i = 0; i < widths.Length; i++)
                widths[i] = document.Pages[i].MediaBox.Width;
            return widths;
        }

        public void Dispose() => Directory.Delete(Dir, true);
    }
}
