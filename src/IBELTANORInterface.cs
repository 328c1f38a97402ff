/*
 * COM interface of the PDF helper class, registered under its own GUID; COM callers use only the
 * members listed here.
 */
using System.Runtime.InteropServices;

namespace BELTANOR
{
    [GuidAttribute("2BABF02F-0D1A-4917-A283-2AB77C674764")]
    public interface IBELTANORInterface
    {

        void CreateSignPdf(string sourceFile, string outFile, int signatureType, byte[] signedData, byte[] hash, out byte[] hashToBeSigned, byte[] binCert,int rectSigReference, int llx, int lly, int urx, int ury,int pagetoaddsign,string imagePath, out string messages);
        void SignPdfByStorage(string sourceFile, string outFile, int storageID, string KeyID, string path, string PIN, int topleft, int topright, int bottomleft, int bottomright, int pagetoaddsign, string imagePath, out string messages);
        void GetPdfPages(string pdfFilePath, out int numOfPages, out string message);
        void OpenDocument(string pdfFilePath, out string message);
        /// <summary>
        /// The implementation treats the third int as the inclusive last page to copy, not as a
        /// count.
        /// </summary>
        void SplitDocument(string fileToCreate, int startPage, int pageSize, out string message);
        void CloseDocument();
        void VerifyPdf(string pdfFilePath, string signaturefield, out string[] signaturefields, out byte[] sign_certificate , out long date_of_sign, out int doc_modified, out bool bsigCoversWholeDocument, out int revisionNumber, out int totalRevision, out string message);
        void IsPdfDocument(string pdfFilePath, out int typePdfFlag, out string message);
        void TIFFToPdf(string[] tiffFile, string pdfFile, out string message);
    }
}
