/*
 * Runs the optimize command through Program.Main and checks what survives in its output: page
 * sizes, six removable parts and a recompressed image. RichPdf builds one file that holds every
 * part. Parts reads the parts back as six booleans in a fixed order. Because of that order, the
 * remove-option theory only has to name the indices an option clears and can expect every other
 * index to stay true. Each test works in its own temporary folder from _files, and Dispose deletes
 * it.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using SkiaSharp;
using Xunit;

namespace PdfPageCLI.Tests
{
    public class OptimizeCommandTests : IDisposable
    {
        private readonly TestFiles _files = new TestFiles();

        public void Dispose() => _files.Dispose();

        /// <summary>
        /// Two pages with a note annotation, a form field, a bookmark, XMP metadata and a title.
        /// </summary>
        private string RichPdf()
        {
            var document = new PdfDocument();
            document.Info.Title = "Rich";
            document.AddPage();
            document.AddPage();
            document.Outlines.Add("Chapter", document.Pages[0]);
            document.Pages[0].Annotations.Add(new PdfTextAnnotation { Contents = "note", Rectangle = new PdfRectangle(new XRect(10, 10, 20, 20)) });
            // The form field is built by hand as a widget dictionary with a text field type. It is
            // added as an indirect object so that its reference can go into both the page's
            // /Annots array and the form's /Fields array.
            var field = new PdfDictionary(document);
            field.Elements.SetName("/Subtype", "/Widget");
            field.Elements.SetName("/FT", "/Tx");
            field.Elements["/Rect"] = new PdfRectangle(new XRect(10, 50, 100, 20));
            document.Internals.AddObject(field);
            // This relies on /Annots already existing, which the note annotation added above
            // provides.
            document.Pages[0].Elements.GetArray("/Annots").Elements.Add(field.Reference);
            var form = new PdfDictionary(document);
            form.Elements["/Fields"] = new PdfArray(document, field.Reference);
            document.Internals.Catalog.Elements["/AcroForm"] = form;
            document.Save(_files.PathOf("rich.pdf"));
            return _files.PathOf("rich.pdf");
        }

        /// <summary>
        /// Which of note, form field, form, bookmarks, metadata and title the file still has.
        /// </summary>
        private static bool[] Parts(string path)
        {
            PdfDocument document = TestFiles.Read(path);
            var catalog = document.Internals.Catalog.Elements;
            // Each /Annots entry is read as a reference to a dictionary and reduced to its
            // /Subtype name. A page with no /Annots array gives an empty list, so both annotation
            // flags become false instead of throwing.
            var subtypes = (document.Pages[0].Elements.GetArray("/Annots")?.Elements.Select(item => ((PdfDictionary)((PdfReference)item).Value).Elements.GetName("/Subtype")) ?? Enumerable.Empty<string>()).ToList();
            // The order is fixed: 0 note, 1 widget, 2 /AcroForm, 3 /Outlines, 4 metadata stream, 5
            // title still Rich.
            return new[]
            {
                subtypes.Contains("/Text"), subtypes.Contains("/Widget"), catalog.ContainsKey("/AcroForm"),
                catalog.ContainsKey("/Outlines"), catalog.GetDictionary("/Metadata") != null, document.Info.Title == "Rich"
            };
        }

        [Fact]
        public void Optimize_WritesTheSamePages()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300);

            Assert.Equal(0, Program.Main(new[] { "optimize", doc }));

            Assert.Equal(new double[] { 200, 300 }, TestFiles.Widths(_files.PathOf("doc_optimized.pdf")));
        }

        /// <summary>
        /// Each row names an option and the Parts indices it must clear. --remove-form must drop
        /// both the widget annotation and the /AcroForm entry, which are indices 1 and 2.
        /// </summary>
        [Theory]
        [InlineData("--remove-annotations", 0)]
        [InlineData("--remove-form", 1, 2)]
        [InlineData("--remove-bookmarks", 3)]
        [InlineData("--remove-metadata", 4)]
        [InlineData("--remove-doc-info", 5)]
        public void RemoveOptions_RemoveOnlyWhatTheyName(string option, params int[] removed)
        {
            string rich = RichPdf();
            string output = _files.PathOf("out.pdf");

            Assert.Equal(0, Program.Main(new[] { "optimize", rich, option, "-o", output }));

            // For --remove-form, removed is {1, 2}, so expected becomes true, false, false, true,
            // true, true.
            bool[] expected = Enumerable.Range(0, 6).Select(part => !removed.Contains(part)).ToArray();
            Assert.Equal(expected, Parts(output));
        }

        [Fact]
        public void ImageCompression_ScalesALargeImageDownToTheTargetPpi()
        {
            // A 1200-pixel square image of gradients with noisy low bits. The generator is seeded
            // with 1, so every run gets the same pixels, and the noise stops the PNG from
            // compressing to almost nothing.
            const int size = 1200;
            var bitmap = new SKBitmap(size, size);
            var random = new Random(1);
            byte[] pixels = new byte[size * size * 4];
            for (int i = 0; i < size * size; i++)
            {
                int x = i % size, y = i / size;
                // ^ binds more loosely than the arithmetic. The gradient value, 0 to 254, is
                // computed first, and then noise from 0 to 15 flips its low four bits.
                pixels[i * 4] = (byte)(x * 255 / size ^ random.Next(16));
                pixels[i * 4 + 1] = (byte)(y * 255 / size ^ random.Next(16));
                pixels[i * 4 + 2] = (byte)((x + y) * 127 / size);
                pixels[i * 4 + 3] = 255;
            }
            // Copies the bytes straight into the bitmap's pixel memory, four per pixel with the
            // last one set to 255.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
            File.WriteAllBytes(_files.PathOf("photo.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            var document = new PdfDocument();
            PdfPage page = document.AddPage();
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            using (XImage image = XImage.FromFile(_files.PathOf("photo.png")))
                gfx.DrawImage(image, 0, 0, page.Width.Point, page.Width.Point);
            document.Save(_files.PathOf("photo.pdf"));

            // Images above 100 ppi are to be resampled to 72 ppi and re-encoded at quality 40.
            Assert.Equal(0, Program.Main(new[] { "optimize", _files.PathOf("photo.pdf"), "--image-quality", "40", "--upper-ppi", "100", "--target-ppi", "72" }));

            string output = _files.PathOf("photo_optimized.pdf");
            Assert.True(new FileInfo(output).Length < new FileInfo(_files.PathOf("photo.pdf")).Length / 4);
            // Single() expects exactly one XObject on the page after optimizing.
            PdfDictionary result = (PdfDictionary)TestFiles.Read(output).Pages[0].Resources.Elements.GetDictionary("/XObject").Elements.Values.OfType<PdfReference>().Single().Value;
            Assert.Equal("/DCTDecode", result.Elements.GetName("/Filter"));
            // At 72 ppi there is one pixel per point, so the new pixel width equals the page width
            // in points, rounded.
            Assert.Equal((int)Math.Round(page.Width.Point), result.Elements.GetInteger("/Width"));
        }

        [Fact]
        public void Optimize_RejectsAnUpperPpiBelowTheTarget_AndAnUnknownAlgorithm()
        {
            string doc = _files.Pdf("doc.pdf", 200);

            // Both an upper limit below the target and png as the image algorithm give exit 1.
            Assert.Equal(1, Program.Main(new[] { "optimize", doc, "--upper-ppi", "100", "--target-ppi", "150" }));
            Assert.Equal(1, Program.Main(new[] { "optimize", doc, "--image-alg", "png" }));
        }
    }
}
