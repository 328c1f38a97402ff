/*
 * Runs one BELTANOR call per command named in the first argument and prints its outputs and
 * message. An empty message means success: exit code 0, 1 when the library reports a problem, 2
 * after printing the usage for an unknown or missing command. The sign command shows the two-phase
 * signing: CreateSignPdf returns the hash, Pkcs7.Sign signs it with the PKCS#12 key, and a second
 * call writes the signed PDF.
 */
using System;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Pkcs;

namespace BELTANOR.Example
{
    // Chiama la libreria come farebbe un programma COM: un comando per ogni lavoro.
    class Program
    {
        static int Main(string[] args)
        {
            IBELTANORInterface b = new BELTANOR();
            string message = "";
            switch (args.Length > 0 ? args[0] : "")
            {
                case "tiff2pdf":
                    // Inputs after the output file become full paths; the trailing empty string
                    // ends the list, because TIFFToPdf stops at it.
                    b.TIFFToPdf(args.Skip(2).Select(Path.GetFullPath).Append("").ToArray(), args[1], out message);
                    break;
                case "pages":
                    int numOfPages;
                    b.GetPdfPages(args[1], out numOfPages, out message);
                    Console.WriteLine("numOfPages: " + numOfPages);
                    break;
                case "ispdf":
                    int typePdfFlag;
                    b.IsPdfDocument(args[1], out typePdfFlag, out message);
                    Console.WriteLine("typePdfFlag: " + typePdfFlag);
                    break;
                case "split":
                    b.OpenDocument(args[1], out message);
                    // SplitDocument fails unless OpenDocument succeeded, so the split and the
                    // close run only after a clean open.
                    if (message == "")
                    {
                        b.SplitDocument(args[2], int.Parse(args[3]), int.Parse(args[4]), out message);
                        b.CloseDocument();
                    }
                    break;
                case "sign":
                    // The type defaults to 3, and any type above 2 makes Pkcs7.Sign use SHA256.
                    int signatureType = args.Length > 5 ? int.Parse(args[5]) : 3;
                    Pkcs12Store p12 = new Pkcs12StoreBuilder().Build();
                    using (FileStream fs = File.OpenRead(args[3]))
                    {
                        p12.Load(fs, args[4].ToCharArray());
                    }
                    // The first alias holding a private key supplies both key and certificate;
                    // First throws when the store has none.
                    string alias = p12.Aliases.First(a => p12.IsKeyEntry(a));
                    Org.BouncyCastle.X509.X509Certificate cert = p12.GetCertificate(alias).Certificate;
                    byte[] hash;
                    b.CreateSignPdf(args[1], args[2], signatureType, null, null, out hash, cert.GetEncoded(), 1, 0, 0, 0, 0, -1, null, out message);
                    if (message == "")
                    {
                        byte[] signedData = Pkcs7.Sign(hash, signatureType, p12.GetKey(alias).Key, cert);
                        // Phase two repeats the files and the type, adding the PKCS#7 and the
                        // phase-one hash; a different hash is refused.
                        b.CreateSignPdf(args[1], args[2], signatureType, signedData, hash, out hash, cert.GetEncoded(), 1, 0, 0, 0, 0, -1, null, out message);
                    }
                    break;
                case "signtoken":
                    // The library takes the storage number and the key id before the module path,
                    // so args[4] and args[5] come ahead of args[3]; the page defaults to -1.
                    b.SignPdfByStorage(args[1], args[2], int.Parse(args[4]), args[5], args[3], args[6], 36, 36, 216, 126, args.Length > 7 ? int.Parse(args[7]) : -1, args.Length > 8 ? Path.GetFullPath(args[8]) : null, out message);
                    break;
                case "verify":
                    string[] signaturefields;
                    byte[] sign_certificate;
                    long date_of_sign;
                    int doc_modified, revisionNumber, totalRevision;
                    bool bsigCoversWholeDocument;
                    b.VerifyPdf(args[1], args.Length > 2 ? args[2] : null, out signaturefields, out sign_certificate, out date_of_sign, out doc_modified, out bsigCoversWholeDocument, out revisionNumber, out totalRevision, out message);
                    Console.WriteLine("signaturefields: " + (signaturefields == null ? "" : string.Join(", ", signaturefields)));
                    Console.WriteLine("sign_certificate: " + (sign_certificate == null ? "" : new Org.BouncyCastle.X509.X509Certificate(sign_certificate).SubjectDN.ToString()));
                    // date_of_sign is a Windows file time in UTC, and 0 means no date.
                    Console.WriteLine("date_of_sign: " + (date_of_sign == 0 ? "" : DateTime.FromFileTimeUtc(date_of_sign).ToString("u")));
                    Console.WriteLine("doc_modified: " + doc_modified);
                    Console.WriteLine("bsigCoversWholeDocument: " + bsigCoversWholeDocument);
                    Console.WriteLine("revisionNumber: " + revisionNumber + " totalRevision: " + totalRevision);
                    break;
                default:
                    Console.WriteLine("uso: tiff2pdf OUT.pdf A.tif [B.tif ...] | pages FILE.pdf | ispdf FILE | split IN.pdf OUT.pdf FIRST LAST | sign IN.pdf OUT.pdf ID.p12 PASSWORD [TYPE] | signtoken IN.pdf OUT.pdf MODULE STORAGE KEYID PIN [PAGE] [IMAGE] | verify FILE.pdf [FIELD]");
                    return 2;
            }
            Console.WriteLine("message: " + message);
            return message == "" ? 0 : 1;
        }
    }
}
