// Stand-in for the PDF SDK (see README): the document's optimized write, through PDFsharp 6.2.4
// and, for images, SkiaSharp. Images are always re-encoded as JPEG, since no encoder for JPEG 2000,
// JBIG2 or CCITT is served; fast web view (linearizing) and the incremental save are not done:
// the whole file is written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using SkiaSharp;

namespace ComPDFKit.PDFDocument
{
    public partial class CPDFDocument
    {
        private readonly CPDFOptimizeOption _optimizeOption = new CPDFOptimizeOption();

        public CPDFOptimizeOption GetOptimizeOption()
        {
            return _optimizeOption;
        }

        /// <summary>
        /// Writes the document optimized as the option's flags say; false when it can't be
        /// written.
        /// </summary>
        public bool WriteOptimizeToFilePath(string filePath, bool incremental)
        {
            CPDF_OPTIMIZE_FLAG flags = _optimizeOption.Flags;
            try
            {
                PdfCatalog catalog = Pdf.Internals.Catalog;
                var compressed = new HashSet<PdfDictionary>();
                foreach (PdfPage page in Pdf.Pages)
                {
                    if (flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_ANNOTATION) || flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_WIDGET))
                        RemoveAnnotations(page, flags);
                    if (flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_PAGE_CONTENT))
                        page.Contents.ReplaceContent(ContentReader.ReadContent(page));
                    if (flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_IMAGE) && _optimizeOption.ImageOption != null)
                        CompressImages(page, _optimizeOption.ImageOption, _optimizeOption.ImageQuality ?? _optimizeOption.ImageOption.Quality, compressed);
                }
                if (flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_WIDGET))
                    catalog.Elements.Remove("/AcroForm");
                if (flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_OUTLINE))
                {
                    catalog.Elements.Remove("/Outlines");
                    if (catalog.Elements.GetName("/PageMode") == "/UseOutlines")
                        catalog.Elements.Remove("/PageMode");
                }
                if (flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_OBJ_EMPTY))
                    RemoveEmptyObjects();
                // Objects that nothing reaches are never written: PDFsharp drops them on saving.
                bool flate = flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_OBJ_STREAM_FLATE);
                Pdf.Options.CompressContentStreams = flate;
                if (flate)
                {
                    foreach (PdfDictionary dictionary in Pdf.Internals.GetAllObjects().OfType<PdfDictionary>())
                    {
                        if (dictionary.Stream != null && dictionary.Elements["/Filter"] == null)
                            dictionary.Stream.Zip();
                    }
                }

                var written = new MemoryStream();
                Pdf.Save(written, false);
                byte[] pdf = written.ToArray();
                bool removeMetadata = flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_META);
                bool removeInfo = flags.HasFlag(CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_DOCINFO);
                if (removeMetadata || removeInfo)
                {
                    pdf = AppendUpdate(pdf, removeMetadata ? Encoding.ASCII.GetBytes("null") : null,
                        removeInfo ? Encoding.ASCII.GetBytes("<<>>") : null);
                }
                File.WriteAllBytes(filePath, pdf);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// ANNOTATION removes every annotation but form fields; WIDGET removes the form fields.
        /// </summary>
        private static void RemoveAnnotations(PdfPage page, CPDF_OPTIMIZE_FLAG flags)
        {
            PdfArray annotations = page.Elements.GetArray("/Annots");
            if (annotations == null)
                return;
            for (int i = annotations.Elements.Count - 1; i >= 0; i--)
            {
                bool widget = (annotations.Elements.GetObject(i) as PdfDictionary)?.Elements.GetName("/Subtype") == "/Widget";
                if (flags.HasFlag(widget ? CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_WIDGET : CPDF_OPTIMIZE_FLAG.CPDF_OPTIMIZE_ANNOTATION))
                    annotations.Elements.RemoveAt(i);
            }
            if (annotations.Elements.Count == 0)
                page.Elements.Remove("/Annots");
        }

        /// <summary>
        /// Entries whose value is null, directly or through a reference, are dropped, and with
        /// them the null objects.
        /// </summary>
        private void RemoveEmptyObjects()
        {
            foreach (PdfDictionary dictionary in Pdf.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                foreach (string key in dictionary.Elements.Keys.ToList())
                {
                    PdfItem value = dictionary.Elements[key];
                    if (value is PdfNull || value is PdfNullObject || (value is PdfReference reference && reference.Value is PdfNullObject))
                        dictionary.Elements.Remove(key);
                }
            }
        }

        /// <summary>
        /// Re-encodes each 8-bit grey or RGB image of the page as JPEG at the quality (the one set
        /// on its own, else the image option's), first scaled down to TargetPpi where its
        /// resolution (pixel width over the page's width in inches) is above UperPpi; an image is
        /// replaced only when that makes it smaller. An image shared by pages is done once, on the
        /// first page that uses it.
        /// </summary>
        private static void CompressImages(PdfPage page, CPDFOptimizeImageOption option, int quality, HashSet<PdfDictionary> compressed)
        {
            PdfDictionary xObjects = page.Resources.Elements.GetDictionary("/XObject");
            if (xObjects == null)
                return;
            foreach (string key in xObjects.Elements.Keys.ToList())
            {
                if (xObjects.Elements.GetObject(key) is not PdfDictionary image || image.Elements.GetName("/Subtype") != "/Image" || image.Stream == null || !compressed.Add(image))
                    continue;
                using SKBitmap bitmap = DecodeImage(image);
                if (bitmap == null)
                    continue;
                double ppi = bitmap.Width / (page.Width.Point / 72);
                SKBitmap scaled = bitmap;
                if (ppi > option.UperPpi)
                {
                    double factor = option.TargetPpi / ppi;
                    var size = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * factor)), Math.Max(1, (int)Math.Round(bitmap.Height * factor)), bitmap.ColorType);
                    scaled = bitmap.Resize(size, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                }
                using SKData jpeg = scaled.Encode(SKEncodedImageFormat.Jpeg, quality);
                if (jpeg != null && jpeg.Size < image.Stream.Length)
                {
                    image.Stream.Value = jpeg.ToArray();
                    image.Elements.SetName("/Filter", "/DCTDecode");
                    image.Elements.Remove("/DecodeParms");
                    image.Elements.SetInteger("/Width", scaled.Width);
                    image.Elements.SetInteger("/Height", scaled.Height);
                    image.Elements.SetInteger("/BitsPerComponent", 8);
                }
                if (scaled != bitmap)
                    scaled.Dispose();
            }
        }

        /// <summary>
        /// A JPEG image, or an unfiltered or Flate-compressed one of 8-bit grey or RGB samples; null
        /// for any other.
        /// </summary>
        private static SKBitmap DecodeImage(PdfDictionary image)
        {
            string filter = image.Elements.GetName("/Filter");
            int components = ColorComponents(image);
            if (components != 1 && components != 3)
                return null;
            if (filter == "/DCTDecode")
            {
                SKBitmap decoded = SKBitmap.Decode(image.Stream.Value);
                if (decoded == null || components == 3)
                    return decoded;
                SKBitmap grey = decoded.Copy(SKColorType.Gray8);
                decoded.Dispose();
                return grey;
            }
            if ((filter != "" && filter != "/FlateDecode") || image.Elements.GetInteger("/BitsPerComponent") != 8 || image.Elements.ContainsKey("/Decode"))
                return null;
            int width = image.Elements.GetInteger("/Width");
            int height = image.Elements.GetInteger("/Height");
            byte[] samples = image.Stream.UnfilteredValue;
            if (samples.Length < width * height * components)
                return null;
            var bitmap = new SKBitmap(width, height, components == 1 ? SKColorType.Gray8 : SKColorType.Rgba8888, SKAlphaType.Opaque);
            byte[] pixels = new byte[bitmap.ByteCount];
            for (int i = 0; i < width * height; i++)
            {
                if (components == 1)
                {
                    pixels[i] = samples[i];
                    continue;
                }
                pixels[i * 4] = samples[i * 3];
                pixels[i * 4 + 1] = samples[i * 3 + 1];
                pixels[i * 4 + 2] = samples[i * 3 + 2];
                pixels[i * 4 + 3] = 255;
            }
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
            return bitmap;
        }

        private static int ColorComponents(PdfDictionary image)
        {
            PdfItem space = image.Elements["/ColorSpace"];
            if (space is PdfReference reference)
                space = reference.Value;
            if (space is PdfName name)
                return name.Value == "/DeviceGray" ? 1 : name.Value == "/DeviceRGB" ? 3 : 0;
            if (space is PdfArray array && array.Elements.GetName(0) == "/ICCBased")
                return ((PdfDictionary)array.Elements.GetObject(1)).Elements.GetInteger("/N");
            return 0;
        }
    }
}
