/*
 * Runs the watermark commands and inspects the results by counting each page's content streams. A
 * page from TestFiles.Pdf starts with one stream, and the tests expect each watermark to add one
 * more. RunAndRead captures what Program.Main prints by swapping Console.Out, so the attribute
 * below turns off parallel runs for the whole test assembly.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using SkiaSharp;
using Xunit;

// Some tests read what a command prints, and the console is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfPageCLI.Tests
{
    public class WatermarkCommandTests : IDisposable
    {
        private readonly TestFiles _files = new TestFiles();

        public void Dispose() => _files.Dispose();

        /// <summary>
        /// Returns the number of entries in each page's /Contents array, in page order.
        /// </summary>
        private static int[] ContentStreamCounts(string path)
        {
            PdfDocument document = TestFiles.Read(path);
            return document.Pages.Cast<PdfPage>().Select(page => page.Contents.Elements.Count).ToArray();
        }

        private static string RunAndRead(params string[] args)
        {
            // Keeps the previous writer so that finally can restore it even when the exit-code
            // assertion fails. Otherwise, later tests would print into this StringWriter.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(args));
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void WatermarkText_DrawsOnlyOnThePagesNamed()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300, 400);

            Assert.Equal(0, Program.Main(new[] { "watermark-text", doc, "--text", "CONFIDENTIAL", "--pages", "2" }));

            // Only page 2 gains a second stream.
            Assert.Equal(new[] { 1, 2, 1 }, ContentStreamCounts(_files.PathOf("doc_watermarked.pdf")));
        }

        [Fact]
        public void WatermarkImage_DrawsOnEveryPage()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300);
            string logo = _files.Png("logo.png", 30, 20, SKColors.Blue);

            Assert.Equal(0, Program.Main(new[] { "watermark-image", doc, "--image", logo, "--single", "--h-align", "right", "--v-align", "top" }));

            string output = _files.PathOf("doc_image_watermarked.pdf");
            // Without --pages, every page gets the image, so both pages have two streams.
            Assert.Equal(new[] { 2, 2 }, ContentStreamCounts(output));
            Assert.NotNull(TestFiles.Read(output).Pages[0].Resources.Elements.GetDictionary("/XObject"));
        }

        [Fact]
        public void WatermarkDelete_CountsEachWatermarkOnce_AndLeavesThePagesOwnContent()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300);
            string logo = _files.Png("logo.png", 30, 20, SKColors.Blue);
            string text = _files.PathOf("text.pdf");
            string both = _files.PathOf("both.pdf");
            Assert.Equal(0, Program.Main(new[] { "watermark-text", doc, "--text", "DRAFT", "-o", text }));
            // The image goes onto the text-watermarked file, so each page of both.pdf holds two
            // watermarks. With two pages there are four watermark streams, yet the report below
            // expects 2, one for each distinct watermark.
            Assert.Equal(0, Program.Main(new[] { "watermark-image", text, "--image", logo, "--back", "-o", both }));

            string printed = RunAndRead("watermark-delete", both);

            Assert.Contains("original count: 2", printed);
            string cleaned = _files.PathOf("both_watermark_deleted.pdf");
            Assert.Equal(new[] { 1, 1 }, ContentStreamCounts(cleaned));
            PdfDocument original = TestFiles.Read(doc);
            PdfDocument result = TestFiles.Read(cleaned);
            for (int i = 0; i < 2; i++)
                Assert.Equal(original.Pages[i].Contents.CreateSingleContent().Stream.UnfilteredValue, result.Pages[i].Contents.CreateSingleContent().Stream.UnfilteredValue);
        }

        [Fact]
        public void WatermarkDelete_OnAFileWithoutWatermarks_CountsNone()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300);

            // A file without watermarks still gets an output file, and it keeps one stream per
            // page.
            Assert.Contains("original count: 0", RunAndRead("watermark-delete", doc));
            Assert.Equal(new[] { 1, 1 }, ContentStreamCounts(_files.PathOf("doc_watermark_deleted.pdf")));
        }

        [Fact]
        public void Watermark_RejectsBlankTextAndAMissingImage()
        {
            string doc = _files.Pdf("doc.pdf", 200);

            // Whitespace-only text gives exit 1. A missing image file gives 2, the same code as a
            // missing input PDF.
            Assert.Equal(1, Program.Main(new[] { "watermark-text", doc, "--text", "  " }));
            Assert.Equal(2, Program.Main(new[] { "watermark-image", doc, "--image", _files.PathOf("missing.png") }));
        }
    }
}
