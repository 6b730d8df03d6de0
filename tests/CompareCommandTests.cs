/*
 * Runs the program's compare command end to end on one-page-per-width PDFs made by TestFiles, then
 * reads the result file back to check page sizes, colours, paint operators, blend state and exit
 * codes. Each result page is inspected through an /Overlay form XObject in its resources, whose
 * own resources hold an /Old and a /New form. Side walks that chain and Operators flattens a
 * form's content into text, so the assertions can match operators as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Xunit;

namespace PdfPageCLI.Tests
{
    public class CompareCommandTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test and disposes it afterwards, so
        /// every test works on its own TestFiles.
        /// </summary>
        private readonly TestFiles _files = new TestFiles();

        public void Dispose() => _files.Dispose();

        /// <summary>
        /// The form that paints one side ("/Old" or "/New") of a result page, or null.
        /// </summary>
        private static PdfDictionary Side(PdfPage page, string side)
        {
            // Only the last lookup is allowed to find nothing: a missing /XObject, /Overlay or
            // /Resources makes the chain throw instead of returning null.
            PdfDictionary overlay = page.Resources.Elements.GetDictionary("/XObject").Elements.GetDictionary("/Overlay");
            return overlay.Elements.GetDictionary("/Resources").Elements.GetDictionary("/XObject").Elements.GetDictionary(side);
        }

        private static List<string> Operators(PdfDictionary form)
        {
            // Operands joined before the opcode give strings such as "1 0 0 rg"; Trim leaves
            // operand-less operators bare, as "f" or "n".
            return ContentReader.ReadContent(form.Stream.UnfilteredValue).OfType<COperator>()
                .Select(op => (string.Join(" ", op.Operands.Select(operand => operand.ToString())) + " " + op.OpCode.Name).Trim()).ToList();
        }

        [Fact]
        public void Compare_LaysEachNewPageOverItsOldPage_InTheTwoColours()
        {
            string oldFile = _files.Pdf("old.pdf", 200, 300);
            string newFile = _files.Pdf("new.pdf", 200, 300);

            // With no -o option, the output name is built from both input names: old.pdf and
            // new.pdf give old_vs_new_overlay_compare.pdf.
            Assert.Equal(0, Program.Main(new[] { "compare", oldFile, newFile }));

            PdfDocument result = TestFiles.Read(_files.PathOf("old_vs_new_overlay_compare.pdf"));
            Assert.Equal(2, result.PageCount);
            List<string> oldOps = Operators(Side(result.Pages[1], "/Old"));
            List<string> newOps = Operators(Side(result.Pages[1], "/New"));
            // By default the old side is drawn red and the new side blue, no black fill is left in
            // either, and the old side is filled ("f").
            Assert.Contains("1 0 0 rg", oldOps);
            Assert.Contains("0 0 1 rg", newOps);
            Assert.DoesNotContain("0 0 0 rg", oldOps.Concat(newOps));
            Assert.Contains("f", oldOps);
        }

        [Fact]
        public void Compare_LeavesExtraPagesAlone_AndSizesEachPageToTheLarger()
        {
            string oldFile = _files.Pdf("old.pdf", 200, 300, 400);
            string newFile = _files.Pdf("new.pdf", 250, 250);

            Assert.Equal(0, Program.Main(new[] { "compare", oldFile, newFile }));

            string output = _files.PathOf("old_vs_new_overlay_compare.pdf");
            // Page by page, the width is the larger of the two sides: 200 against 250 gives 250,
            // and 300 against 250 gives 300. The third page exists only in the old file, so it
            // keeps 400 and has no /New side.
            Assert.Equal(new double[] { 250, 300, 400 }, TestFiles.Widths(output));
            PdfPage last = TestFiles.Read(output).Pages[2];
            Assert.NotNull(Side(last, "/Old"));
            Assert.Null(Side(last, "/New"));
        }

        [Fact]
        public void Compare_RangesPickThePages_AndNoFillPaintsOnlyStrokes()
        {
            string oldFile = _files.Pdf("old.pdf", 200, 300, 400);
            string newFile = _files.Pdf("new.pdf", 210, 310, 410);

            Assert.Equal(0, Program.Main(new[] { "compare", oldFile, newFile, "--old-pages", "2", "--new-pages", "3",
                "--blend-mode", "multiply", "--old-color", "0,128,0", "--no-fill", "-o", _files.PathOf("out.pdf") }));

            PdfDocument result = TestFiles.Read(_files.PathOf("out.pdf"));
            // Old page 2 (300 wide) is laid against new page 3 (410 wide), so the single result
            // page is 410 wide.
            Assert.Equal(410, result.Pages[0].MediaBox.Width);
            List<string> oldOps = Operators(Side(result.Pages[0], "/Old"));
            // The colour 0,128,0 becomes the stroke colour 0 0.502 0, since 128/255 rounds to
            // 0.502. With --no-fill the path ends with "n" instead of "f".
            Assert.Contains("0 0.502 0 RG", oldOps);
            Assert.DoesNotContain("f", oldOps);
            Assert.Contains("n", oldOps);
            PdfDictionary newState = Side(result.Pages[0], "/New").Elements.GetDictionary("/Resources").Elements.GetDictionary("/ExtGState").Elements.GetDictionary("/CompareState");
            Assert.Equal("/Multiply", newState.Elements.GetName("/BM"));
        }

        [Fact]
        public void Compare_RejectsARangeBeyondTheDocument_AndBadColoursOrBlendModes()
        {
            string oldFile = _files.Pdf("old.pdf", 200, 300, 400);
            string newFile = _files.Pdf("new.pdf", 200);

            // Page 9 of a three-page file exits with 3, while a channel above 255 or an unknown
            // blend mode exits with 1.
            Assert.Equal(3, Program.Main(new[] { "compare", oldFile, newFile, "--old-pages", "9" }));
            Assert.Equal(1, Program.Main(new[] { "compare", oldFile, newFile, "--old-color", "300,0,0" }));
            Assert.Equal(1, Program.Main(new[] { "compare", oldFile, newFile, "--blend-mode", "glow" }));
        }
    }
}
