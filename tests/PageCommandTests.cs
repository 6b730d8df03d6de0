/*
 * Exercises the rotate, delete and insert commands through Program.Main, and calls
 * PdfHelper.ParsePageRange directly. Each page from TestFiles.Pdf has its own width, so
 * TestFiles.Widths shows which pages a result holds and in what order. Unless -o is given, output
 * names are built from the input stem, the command and its arguments, and the tests find their
 * results by those names.
 */
using System;
using System.IO;
using PdfPageCLI.Helpers;
using PdfSharp.Pdf;
using SkiaSharp;
using Xunit;

namespace PdfPageCLI.Tests
{
    public class PageCommandTests : IDisposable
    {
        private readonly TestFiles _files = new TestFiles();

        public void Dispose() => _files.Dispose();

        [Fact]
        public void Rotate_TurnsOnlyTheChosenPages()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300, 400);

            // Pages are 1-based, so 1-2 rotates the first two pages and the third stays at 0.
            Assert.Equal(0, Program.Main(new[] { "rotate", doc, "--pages", "1-2", "--angle", "90" }));

            PdfDocument result = TestFiles.Read(_files.PathOf("doc_rotated_1-2_90.pdf"));
            Assert.Equal(new[] { 90, 90, 0 }, new[] { result.Pages[0].Rotate, result.Pages[1].Rotate, result.Pages[2].Rotate });
        }

        [Fact]
        public void Delete_RemovesThePage_AndRejectsARangeBeyondTheDocument()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300, 400);

            Assert.Equal(0, Program.Main(new[] { "delete", doc, "--pages", "2" }));
            string deleted = _files.PathOf("doc_deleted_2.pdf");
            Assert.Equal(new double[] { 200, 400 }, TestFiles.Widths(deleted));

            // The two-page result is the input here. The range 2-9 runs past its end and gives
            // exit 3.
            Assert.Equal(3, Program.Main(new[] { "delete", deleted, "--pages", "2-9" }));
        }

        [Fact]
        public void Insert_PutsSourcePagesBeforeThePosition()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300, 400);
            string other = _files.Pdf("other.pdf", 510, 520, 530);

            // --at 2 puts pages 1 and 2 of other.pdf before page 2 of doc.pdf, so the widths
            // become 200, 510, 520, 300, 400.
            Assert.Equal(0, Program.Main(new[] { "insert", doc, "--source", other, "--pages", "1-2", "--at", "2" }));

            Assert.Equal(new double[] { 200, 510, 520, 300, 400 }, TestFiles.Widths(_files.PathOf("doc_inserted_1-2_at_2.pdf")));
        }

        [Fact]
        public void Insert_AddsAnImagePageOfTheGivenSize()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300, 400);
            string png = _files.Png("pic.png", 40, 30, SKColors.Red);

            // --at 1 makes the image page the first page. Its size comes from --width and --height
            // in points, not from the 40 by 30 pixel image.
            Assert.Equal(0, Program.Main(new[] { "insert", doc, "--image", png, "--at", "1", "--width", "595", "--height", "842" }));

            PdfDocument result = TestFiles.Read(_files.PathOf("doc_inserted_image_at_1.pdf"));
            Assert.Equal(4, result.PageCount);
            Assert.Equal(595, result.Pages[0].MediaBox.Width);
            Assert.Equal(842, result.Pages[0].MediaBox.Height);
            Assert.NotNull(result.Pages[0].Resources.Elements.GetDictionary("/XObject"));
        }

        [Fact]
        public void MissingInput_ExitsWith2()
        {
            // A missing input file gives exit 2, which sets it apart from the argument errors that
            // give 1.
            Assert.Equal(2, Program.Main(new[] { "rotate", _files.PathOf("missing.pdf"), "--pages", "1", "--angle", "90" }));
        }

        [Fact]
        public void ExistingOutput_IsKeptWithoutOverwrite_AndReplacedWithIt()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300, 400);
            string output = _files.PathOf("out.pdf");
            File.WriteAllText(output, "keep");

            // Without --overwrite, an existing output gives exit 3 and keeps its content. With
            // --overwrite, the file is replaced by the two remaining pages.
            Assert.Equal(3, Program.Main(new[] { "delete", doc, "--pages", "1", "-o", output }));
            Assert.Equal("keep", File.ReadAllText(output));

            Assert.Equal(0, Program.Main(new[] { "delete", doc, "--pages", "1", "-o", output, "--overwrite" }));
            Assert.Equal(new double[] { 300, 400 }, TestFiles.Widths(output));
        }

        /// <summary>
        /// Every row is invalid for a three-page document. 0 and 4 are out of range, 3-2 runs
        /// backwards, x is not a number, 1-2-3 has two dashes and 1,,2 has an empty item.
        /// </summary>
        [Theory]
        [InlineData("0")]
        [InlineData("4")]
        [InlineData("3-2")]
        [InlineData("x")]
        [InlineData("1-2-3")]
        [InlineData("1,,2")]
        public void ParsePageRange_RejectsMalformedAndOutOfRangeParts(string text)
        {
            Assert.Throws<ArgumentException>(() => PdfHelper.ParsePageRange(text, 3));
        }

        [Fact]
        public void ParsePageRange_ReadsListsOfRanges()
        {
            // A space after the comma is allowed, and a single page n comes back as the pair (n,
            // n).
            Assert.Equal(new[] { Tuple.Create(1, 2), Tuple.Create(3, 3) }, PdfHelper.ParsePageRange("1-2, 3", 3));
        }
    }
}
