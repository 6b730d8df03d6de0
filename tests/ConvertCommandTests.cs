/*
 * Runs the convert command through Program.Main on PDFs built by TestFiles, then reads the
 * result's catalog: output intents, the XMP text in the /Metadata stream, language, mark info and
 * title. Each test works in its own temporary folder from _files, and Dispose deletes that folder.
 * Unless -o is given, the output goes beside the input and its name is the input stem plus the
 * lower-cased standard. For example, doc.pdf with PDFA-2B gives doc_pdfa-2b.pdf.
 */
using System;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using Xunit;

namespace PdfPageCLI.Tests
{
    public class ConvertCommandTests : IDisposable
    {
        private readonly TestFiles _files = new TestFiles();

        public void Dispose() => _files.Dispose();

        /// <summary>
        /// Reads the catalog's /Metadata stream as raw, unfiltered bytes and decodes them as UTF-8,
        /// so tests can search the XMP text for the part and conformance attributes.
        /// </summary>
        private static string Metadata(PdfDocument document)
        {
            return Encoding.UTF8.GetString(document.Internals.Catalog.Elements.GetDictionary("/Metadata").Stream.UnfilteredValue);
        }

        [Fact]
        public void Convert_PdfA_EmbedsTheDefaultProfileAndNamesPartAndConformance()
        {
            string doc = _files.Pdf("doc.pdf", 200, 300);

            // The standard is given in upper case here, yet the output name below uses its
            // lower-case form.
            Assert.Equal(0, Program.Main(new[] { "convert", doc, "--standard", "PDFA-2B" }));

            PdfDocument result = TestFiles.Read(_files.PathOf("doc_pdfa-2b.pdf"));
            // Takes the first /OutputIntents entry. Its /DestOutputProfile must have an /N of 3,
            // the colour component count of an RGB profile, which shows the default profile is an
            // RGB one.
            PdfDictionary intent = (PdfDictionary)result.Internals.Catalog.Elements.GetArray("/OutputIntents").Elements.GetObject(0);
            Assert.Equal("/GTS_PDFA1", intent.Elements.GetName("/S"));
            Assert.Equal(3, intent.Elements.GetDictionary("/DestOutputProfile").Elements.GetInteger("/N"));
            Assert.Contains("pdfaid:part=\"2\"", Metadata(result));
            Assert.Contains("pdfaid:conformance=\"B\"", Metadata(result));
            // Conversion must keep both input pages.
            Assert.Equal(2, result.PageCount);
        }

        [Fact]
        public void Convert_PdfUA_SetsTitleLanguageAndTaggedMark()
        {
            string doc = _files.Pdf("doc.pdf", 200);

            // The first run sets the title and language. The second run omits both and writes to
            // untitled.pdf, so the fallback title can be checked.
            Assert.Equal(0, Program.Main(new[] { "convert", doc, "--standard", "pdfua-1", "--title", "Annual Report", "--language", "zh-CN" }));
            Assert.Equal(0, Program.Main(new[] { "convert", doc, "--standard", "pdfua-1", "-o", _files.PathOf("untitled.pdf") }));

            PdfDocument result = TestFiles.Read(_files.PathOf("doc_pdfua-1.pdf"));
            Assert.Equal("Annual Report", result.Info.Title);
            Assert.Equal("zh-CN", result.Internals.Catalog.Elements.GetString("/Lang"));
            Assert.True(result.Internals.Catalog.Elements.GetDictionary("/MarkInfo").Elements.GetBoolean("/Marked"));
            Assert.Contains("pdfuaid:part=\"1\"", Metadata(result));
            // Without --title, the title comes from the input file name without its extension.
            Assert.Equal("doc", TestFiles.Read(_files.PathOf("untitled.pdf")).Info.Title);
        }

        [Fact]
        public void Convert_PdfX4_TakesTheCmykDefault_AndRefusesAnRgbProfile()
        {
            string doc = _files.Pdf("doc.pdf", 200);
            // An RGB profile from the PDFA folder under the test's base directory. It is used to
            // show that PDF/X-4 refuses a profile that is not CMYK.
            string rgb = Path.Combine(AppContext.BaseDirectory, "PDFA", "sRGB2014.icc");

            Assert.Equal(0, Program.Main(new[] { "convert", doc, "--standard", "pdfx-4" }));
            Assert.Contains("PDF/X-4", Metadata(TestFiles.Read(_files.PathOf("doc_pdfx-4.pdf"))));

            // Exit 3, and no rgb.pdf afterwards: a refused profile leaves nothing at the -o path.
            Assert.Equal(3, Program.Main(new[] { "convert", doc, "--standard", "pdfx-4", "--icc", rgb, "-o", _files.PathOf("rgb.pdf") }));
            Assert.False(File.Exists(_files.PathOf("rgb.pdf")));
        }

        [Fact]
        public void Convert_RejectsAnUnknownStandard_AMissingProfile_AndAnUnknownLanguage()
        {
            string doc = _files.Pdf("doc.pdf", 200);

            // pdfa-3 and an --icc path that does not exist both give exit 1. An unrecognised
            // language tag gives 3 instead.
            Assert.Equal(1, Program.Main(new[] { "convert", doc, "--standard", "pdfa-3" }));
            Assert.Equal(1, Program.Main(new[] { "convert", doc, "--standard", "pdfa-1b", "--icc", _files.PathOf("missing.icc") }));
            Assert.Equal(3, Program.Main(new[] { "convert", doc, "--standard", "pdfua-1", "--language", "xx-XX" }));
        }
    }
}
