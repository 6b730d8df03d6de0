// Stand-in for the PDF SDK (see README): the document's standard conversion. It declares the
// standard (output intent with the ICC profile, XMP identification, and for PDF/UA the title,
// language and tagged mark) and writes the document through PDFsharp 6.2.4. It does not rework
// the content itself: fonts, transparency and structure stay as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ComPDFKit.PDFDocument
{
    public partial class CPDFDocument
    {
        private static readonly string[] LanguageTags = { "en-US", "zh-CN", "ja-JP", "ko-KR", "fr-FR", "de-DE" };

        /// <summary>
        /// Writes the document declaring the standard; false, writing nothing, when the ICC file
        /// is no RGB, CMYK or grey profile, or when PDF/X-4 is given a profile that is not CMYK.
        /// </summary>
        public bool WriteStandardPDFToFilePath(CPDFStandardType type, string iccPath, string filePath, CPDFUAConfig uaConfig)
        {
            byte[] profile;
            try
            {
                profile = File.ReadAllBytes(iccPath);
            }
            catch (Exception)
            {
                return false;
            }
            // An ICC profile has "acsp" at byte 36 and its colour space at byte 16.
            if (profile.Length < 128 || Encoding.ASCII.GetString(profile, 36, 4) != "acsp")
                return false;
            string colorSpace = Encoding.ASCII.GetString(profile, 16, 4);
            int components = colorSpace == "RGB " ? 3 : colorSpace == "CMYK" ? 4 : colorSpace == "GRAY" ? 1 : 0;
            if (components == 0 || (type.Format == CPDFStandardFormat.PDFX && components != 4))
                return false;

            PdfCatalog catalog = Pdf.Internals.Catalog;
            var iccStream = new PdfDictionary(Pdf);
            iccStream.CreateStream(profile);
            iccStream.Elements.SetInteger("/N", components);
            Pdf.Internals.AddObject(iccStream);
            var intent = new PdfDictionary(Pdf);
            intent.Elements.SetName("/Type", "/OutputIntent");
            intent.Elements.SetName("/S", type.Format == CPDFStandardFormat.PDFX ? "/GTS_PDFX" : "/GTS_PDFA1");
            intent.Elements.SetString("/OutputConditionIdentifier", Path.GetFileNameWithoutExtension(iccPath));
            intent.Elements.SetReference("/DestOutputProfile", iccStream);
            catalog.Elements["/OutputIntents"] = new PdfArray(Pdf, intent);

            string title = Pdf.Info.Title;
            if (type.Format == CPDFStandardFormat.PDFUA && uaConfig != null)
            {
                title = uaConfig.Title ?? "";
                Pdf.Info.Title = title;
                catalog.Elements.SetString("/Lang", LanguageTags[(int)uaConfig.Language]);
                var markInfo = new PdfDictionary(Pdf);
                markInfo.Elements.SetBoolean("/Marked", true);
                catalog.Elements["/MarkInfo"] = markInfo;
                var viewerPreferences = new PdfDictionary(Pdf);
                viewerPreferences.Elements.SetBoolean("/DisplayDocTitle", true);
                catalog.Elements["/ViewerPreferences"] = viewerPreferences;
            }

            try
            {
                var written = new MemoryStream();
                Pdf.Save(written, false);
                File.WriteAllBytes(filePath, AppendUpdate(written.ToArray(), MetadataStream(Xmp(type, title)), null));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// PDFsharp writes XMP metadata and document information of its own on every save, so
        /// what takes their place goes into an incremental update appended to the written file.
        /// A null body leaves that object as PDFsharp wrote it.
        /// </summary>
        private static byte[] AppendUpdate(byte[] pdf, byte[] metadataBody, byte[] infoBody)
        {
            PdfDocument written = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            var bodies = new SortedDictionary<int, byte[]>();
            if (metadataBody != null)
                bodies[written.Internals.Catalog.Elements.GetReference("/Metadata").ObjectNumber] = metadataBody;
            if (infoBody != null)
                bodies[written.Info.Reference.ObjectNumber] = infoBody;

            string text = Encoding.Latin1.GetString(pdf);
            int trailerAt = text.LastIndexOf("trailer", StringComparison.Ordinal);
            int startXrefAt = text.LastIndexOf("startxref", StringComparison.Ordinal);
            string trailer = text.Substring(trailerAt + 7, startXrefAt - trailerAt - 7).Trim();
            string previousXref = text.Substring(startXrefAt + 9).Trim().Split('\n', '\r')[0];
            trailer = trailer.Substring(0, trailer.LastIndexOf(">>", StringComparison.Ordinal)) + "/Prev " + previousXref + ">>";

            var output = new MemoryStream();
            output.Write(pdf);
            var xref = new StringBuilder("xref\n");
            foreach (var (number, body) in bodies)
            {
                xref.Append($"{number} 1\n{output.Length:D10} 00000 n \n");
                output.Write(Encoding.ASCII.GetBytes(number + " 0 obj\n"));
                output.Write(body);
                output.Write(Encoding.ASCII.GetBytes("\nendobj\n"));
            }
            long xrefAt = output.Length;
            output.Write(Encoding.ASCII.GetBytes($"{xref}trailer\n{trailer}\nstartxref\n{xrefAt}\n%%EOF\n"));
            return output.ToArray();
        }

        private static byte[] MetadataStream(string xmp)
        {
            byte[] xml = Encoding.UTF8.GetBytes(xmp);
            return Encoding.ASCII.GetBytes($"<</Type/Metadata/Subtype/XML/Length {xml.Length}>>\nstream\n")
                .Concat(xml).Concat(Encoding.ASCII.GetBytes("\nendstream")).ToArray();
        }

        /// <summary>
        /// The XMP packet that names the standard: PDF/A part and conformance, PDF/X-4, PDF/E-1
        /// or PDF/UA part 1, with the title where there is one.
        /// </summary>
        private static string Xmp(CPDFStandardType type, string title)
        {
            string identification;
            switch (type.Format)
            {
                case CPDFStandardFormat.PDFA:
                    identification = $"xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\" pdfaid:part=\"{type.TypeNum}\" pdfaid:conformance=\"{type.Type}\"";
                    break;
                case CPDFStandardFormat.PDFX:
                    identification = $"xmlns:pdfxid=\"http://www.npes.org/pdfx/ns/id/\" pdfxid:GTS_PDFXVersion=\"PDF/X-{type.TypeNum}\"";
                    break;
                case CPDFStandardFormat.PDFE:
                    identification = $"xmlns:pdfe=\"http://www.aiim.org/pdfe/ns/id/\" pdfe:ISO_PDFEVersion=\"PDF/E-{type.TypeNum}\"";
                    break;
                default:
                    identification = $"xmlns:pdfuaid=\"http://www.aiim.org/pdfua/ns/id/\" pdfuaid:part=\"{type.TypeNum}\"";
                    break;
            }
            string titleElement = string.IsNullOrEmpty(title) ? ""
                : "<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">" + SecurityElement.Escape(title) + "</rdf:li></rdf:Alt></dc:title>";
            return "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n"
                + "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n"
                + "<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" " + identification + ">"
                + titleElement + "</rdf:Description>\n"
                + "</rdf:RDF></x:xmpmeta>\n<?xpacket end=\"w\"?>";
        }
    }
}
