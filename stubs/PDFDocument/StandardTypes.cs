// Stand-in for the PDF SDK's standard-conversion types (the maker's SDK is not served; see
// README): only what src/ names.
namespace ComPDFKit.PDFDocument
{
    public enum CPDFStandardFormat
    {
        PDFA,
        PDFX,
        PDFE,
        PDFUA
    }

    public enum CPDFPartType
    {
        A,
        B,
        U,
        Default
    }

    public enum CPDFUALanguage
    {
        enUS,
        zhCN,
        jaJP,
        koKR,
        frFR,
        deDE
    }

    public class CPDFStandardType
    {
        public CPDFStandardFormat Format { get; set; }
        public CPDFPartType Type { get; set; }
        public int TypeNum { get; set; }
    }

    public class CPDFUAConfig
    {
        public string Title { get; set; }
        public CPDFUALanguage Language { get; set; }
    }
}
