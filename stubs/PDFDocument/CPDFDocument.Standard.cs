// Stand-in for the PDF SDK (see README): the document's standard conversion.
using System;

namespace ComPDFKit.PDFDocument
{
    public partial class CPDFDocument
    {
        public bool WriteStandardPDFToFilePath(CPDFStandardType type, string iccPath, string filePath, CPDFUAConfig uaConfig)
        {
            throw new NotImplementedException();
        }
    }
}
