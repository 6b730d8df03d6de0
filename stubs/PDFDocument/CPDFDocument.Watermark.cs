// Stand-in for the PDF SDK (see README): the document's watermarks. Each watermark is a content
// stream of its own on each page it is drawn on, marked with the watermark's number.
using System.Collections.Generic;
using System.Linq;
using ComPDFKit.PDFWatermark;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace ComPDFKit.PDFDocument
{
    public partial class CPDFDocument
    {
        internal const string WatermarkKey = "/WatermarkNumber";

        public CPDFWatermark InitWatermark(C_Watermark_Type type)
        {
            return new CPDFWatermark(this, type);
        }

        /// <summary>
        /// The number of watermarks; one drawn on several pages counts once.
        /// </summary>
        public int GetWatermarkCount()
        {
            return WatermarkStreams().Select(entry => entry.Stream.Elements.GetInteger(WatermarkKey)).Distinct().Count();
        }

        /// <summary>
        /// Removes every watermark's content stream and leaves the pages' own content as it is.
        /// </summary>
        public bool DeleteWatermarks()
        {
            foreach (var entry in WatermarkStreams().ToList())
                entry.Page.Contents.Elements.Remove(entry.Reference);
            return true;
        }

        internal int NextWatermarkNumber()
        {
            return WatermarkStreams().Select(entry => entry.Stream.Elements.GetInteger(WatermarkKey)).DefaultIfEmpty(0).Max() + 1;
        }

        private IEnumerable<(PdfPage Page, PdfReference Reference, PdfDictionary Stream)> WatermarkStreams()
        {
            foreach (PdfPage page in Pdf.Pages)
            {
                foreach (PdfItem item in page.Contents.Elements)
                {
                    if (item is PdfReference reference && reference.Value is PdfDictionary stream && stream.Elements.ContainsKey(WatermarkKey))
                        yield return (page, reference, stream);
                }
            }
        }
    }
}
