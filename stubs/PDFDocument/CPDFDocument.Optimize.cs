// Stand-in for the PDF SDK (see README): the document's optimized write.
using System;

namespace ComPDFKit.PDFDocument
{
    public partial class CPDFDocument
    {
        private readonly CPDFOptimizeOption _optimizeOption = new CPDFOptimizeOption();

        public CPDFOptimizeOption GetOptimizeOption()
        {
            return _optimizeOption;
        }

        public bool WriteOptimizeToFilePath(string filePath, bool incremental)
        {
            throw new NotImplementedException();
        }
    }
}
