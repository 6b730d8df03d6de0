// Stand-in for the PDF SDK's optimize options (the maker's SDK is not served; see README): only
// what src/ names.
using System;

namespace ComPDFKit.PDFDocument
{
    [Flags]
    public enum CPDF_OPTIMIZE_FLAG
    {
        CPDF_OPTIMIZE_OBJ_UNUSED = 1 << 0,
        CPDF_OPTIMIZE_OBJ_EMPTY = 1 << 1,
        CPDF_OPTIMIZE_OBJ_STREAM_FLATE = 1 << 2,
        CPDF_OPTIMIZE_IMAGE = 1 << 3,
        CPDF_OPTIMIZE_FAST_WEB_VIEW = 1 << 4,
        CPDF_OPTIMIZE_PAGE_CONTENT = 1 << 5,
        CPDF_OPTIMIZE_ANNOTATION = 1 << 6,
        CPDF_OPTIMIZE_WIDGET = 1 << 7,
        CPDF_OPTIMIZE_OUTLINE = 1 << 8,
        CPDF_OPTIMIZE_META = 1 << 9,
        CPDF_OPTIMIZE_DOCINFO = 1 << 10
    }

    public enum CPDF_COMP_ALG
    {
        CPDF_COMP_ALG_JPEG,
        CPDF_COMP_ALG_JPEG2000,
        CPDF_COMP_ALG_JBIG2,
        CPDF_COMP_ALG_CCITTFax3,
        CPDF_COMP_ALG_CCITTFax4
    }

    public class CPDFOptimizeImageOption
    {
        public int UperPpi { get; set; }
        public int TargetPpi { get; set; }
        public int Quality { get; set; }
        public int BlockSize { get; set; }
        public CPDF_COMP_ALG CompAlg { get; set; }
    }

    public class CPDFOptimizeOption
    {
        internal CPDF_OPTIMIZE_FLAG Flags { get; private set; }
        internal CPDFOptimizeImageOption ImageOption { get; private set; }
        internal int? ImageQuality { get; private set; }

        public void SetFlag(CPDF_OPTIMIZE_FLAG flag)
        {
            Flags = flag;
        }

        public void SetImageOption(CPDFOptimizeImageOption option)
        {
            ImageOption = option;
        }

        public void SetImageQuality(int quality)
        {
            ImageQuality = quality;
        }
    }
}
