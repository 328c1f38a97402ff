/*
 * Adds PDF creation, inspection, page splitting, signature verification and two-pass external
 * signing to iTextSharp, exposed to COM through IBELTANORInterface. Most methods catch exceptions
 * and return the text in an out message string, leaving it empty on success. OpenDocument,
 * SplitDocument, CloseDocument and GetPdfPages share the reader kept in g_reader. Signing needs
 * two CreateSignPdf calls on the same instance. The first call reserves space for the signature,
 * hashes the signed byte ranges and keeps the stamper, appearance and output stream open in
 * fields. The second call checks the hash and writes the caller's CMS blob. SignPdfByStorage runs
 * both passes with a PKCS#11 token signing in between.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Runtime.InteropServices;
namespace BELTANOR
{
    /// <summary>
    /// The fixed GUID and ClassInterfaceType.None make COM clients reach this class only through
    /// IBELTANORInterface.
    /// </summary>
    [Guid("2BABF02F-0D1A-4917-A283-2AB77C674763")]
    [ClassInterface(ClassInterfaceType.None)]
    public class BELTANOR : IBELTANORInterface
    {



        /// <summary>
        /// Hash from the first signing pass, kept so the second pass can check that the caller
        /// signed the same digest; it is cleared once matched.
        /// </summary>
        private byte[] g_hashToBeSigned;
        /// <summary>
        /// Non-null only between the two signing passes; CreateSignPdf decides which pass it is
        /// running by testing it.
        /// </summary>
        private PdfStamper g_stamper;
        private PdfSignatureAppearance g_sap;
        /// <summary>
        /// Output file of the pending signature, held open across both passes; the error paths
        /// close it.
        /// </summary>
        FileStream g_os;
        /// <summary>
        /// Reader opened by OpenDocument, or briefly by GetPdfPages, and read by SplitDocument.
        /// </summary>
        PdfReader g_reader;

        public BELTANOR()
	    {

	    }
        /// <summary>
        /// Each image goes into the document in turn at 75% of its size, and iText starts a new
        /// page when one is full.
        /// </summary>
        public void TIFFToPdf(string[] tiffFile, string pdfFile, out string message)
        {
            message = "";
            try
            {
                Document doc = new Document();
                PdfWriter docWriter = PdfWriter.GetInstance(doc, new FileStream(pdfFile, FileMode.Create));
                doc.Open();
                // The array must contain an empty-string entry, which ends the loop; without one
                // the index runs past the end and the exception text ends up in message.
                for (int jj = 0; tiffFile[jj] != ""; jj++)
                {
                    iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(tiffFile[jj]);
                    img.ScalePercent(75f, 75f);
                    doc.Add(img);
                }
                doc.Close();
            }
            catch (Exception e)
            {
                message = e.Message;
            }
        }
        /// <summary>
        /// Sets typePdfFlag to -1 if the file cannot be parsed as a PDF, to 1 for a PDF without
        /// signature fields, and to 2 when at least one signature field exists.
        /// </summary>
        public void IsPdfDocument(string pdfFilePath, out int typePdfFlag, out string message)
        {
            PdfReader reader = null;
            typePdfFlag = -1;
            message = "";
            try
            {
                reader = new PdfReader(pdfFilePath);
                typePdfFlag = 1;
                AcroFields af = reader.AcroFields;

                IList<String> names = af.GetSignatureNames();
                if (names.Count > 0)
                {
                    typePdfFlag = 2;
                }
            }
            catch (Exception e)
            {
                message = e.Message;
            }
        }

        /// <summary>
        /// Lists every signature field and, for one field, reports whole-document coverage, its
        /// revision, the total revision count, the signer certificate in DER, the signing time, and
        /// doc_modified (0 verified, 1 failed, -1 not checked).
        /// </summary>
        public void VerifyPdf(string pdfFilePath, string signaturefield, out string[] signaturefields, out byte[]  sign_certificate, out long date_of_sign, out int doc_modified, out bool bsigCoversWholeDocument , out int revisionNumber, out int totalRevision, out string message)
        {
            signaturefields = null;
            sign_certificate = null; 
            date_of_sign = 0;
            doc_modified = -1;
            message = "";
            bsigCoversWholeDocument = false;
            totalRevision =-1;
            revisionNumber = -1;
            PdfReader reader=null;
            try
            {
                reader = new PdfReader(pdfFilePath);
                AcroFields af = reader.AcroFields;

                IList<String> names = af.GetSignatureNames();
                // An unsigned file returns with signaturefields null and every other output left
                // at its initial value.
                if (names.Count == 0)
                {
                    reader.Close();
                    return;
                }
                signaturefields = new string[names.Count];
                int jj = 0;
                for (jj = 0; jj < names.Count; jj++)
                {
                    signaturefields[jj] = names[jj];
                }

                jj = 0;
                bool brevfound = true;
                // A named field is searched among the signature names, and jj keeps its index for
                // the verification below.
                if (signaturefield != null)
                {
                    
                    bsigCoversWholeDocument = af.SignatureCoversWholeDocument(signaturefield);
                    brevfound = false;
                    for (jj = 0; jj < names.Count; jj++)
                    {
                        if (signaturefield == names[jj])
                        {
                            brevfound = true;
                            revisionNumber = af.GetRevision(names[jj]);
                            break;
                        }
                    }
                }
                else
                {
                    // With no name given, the first signature name is used; jj stays 0, so
                    // names[0] is the one verified.
                    bsigCoversWholeDocument = af.SignatureCoversWholeDocument(signaturefields[0]);
                    revisionNumber = af.GetRevision(signaturefields[0]);
                
                }
                totalRevision =af.TotalRevisions;
                // An unknown field name returns after setting the revision counts, leaving
                // doc_modified at -1 and no certificate.
                if (!brevfound)
                {
                    reader.Close();
                    return;
                }
                try
                {
                    PdfPkcs7 pk = af.VerifySignature(names[jj]);
                    sign_certificate = pk.SigningCertificate.GetEncoded();
                    // The signing time is returned as a Windows FILETIME in UTC, counted in
                    // 100-nanosecond ticks from 1601.
                    date_of_sign = pk.SignDate.ToFileTimeUtc();
                    if (pk.Verify())
                    {
                        doc_modified = 0;
                    }
                    else
                    {
                        doc_modified = 1;
                    }

                }
                catch (Exception)
                {

                    // A signature that cannot even be parsed or checked is reported the same way
                    // as one that fails verification.
                    doc_modified = 1;
                }
                reader.Close();
            }
            catch (Exception e)
            {
                if (reader != null)
                {
                    reader.Close();
                }
                message = e.Message;
            }
        }

        /// <summary>
        /// Keeps the reader open in g_reader for later SplitDocument calls, until CloseDocument is
        /// called.
        /// </summary>
        public void OpenDocument(string pdfFilePath, out string message)
        {
            try
            {
                message = "";
                g_reader = new PdfReader(pdfFilePath);
            }
            catch (Exception e)
            {
                message = e.Message;
            }

        }
        /// <summary>
        /// OpenDocument must have succeeded first; with g_reader null, Close raises an exception
        /// that nothing here catches.
        /// </summary>
        public void CloseDocument()
        {
            g_reader.Close();
            g_reader = null;
        }
        /// <summary>
        /// Copies pages startpage through endPage, both 1-based and inclusive, from the open
        /// document into a new file; for example 3 and 5 give a three-page file.
        /// </summary>
        public void SplitDocument(string fileToCreate, int startpage, int endPage, out string message)
        {
            iTextSharp.text.Document document = null;
            try
            {

                message = "";
                if (g_reader == null)
                {
                    message = "OpenDocument non chiamata";
                    return;
                }
                
                 // Every page of the new document starts from the size and rotation of page 1 of
                 // the source.
                 document = new iTextSharp.text.Document(g_reader.GetPageSizeWithRotation(1));
                PdfCopy writer = new PdfCopy(document, new FileStream(fileToCreate, FileMode.Create));
                document.Open();
                for (int jj = startpage; jj <= endPage; jj++)
                {
                    PdfImportedPage page = writer.GetImportedPage(g_reader, jj);
                    writer.AddPage(page);
                }
                document.Close();
            }
            catch (Exception e)
            {
                message = e.Message;
                try
                {
                    if (document != null)
                    {
                        document.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// If OpenDocument has left a reader open, its page count is returned and pdfFilePath is
        /// ignored; otherwise the file is opened only for the count and g_reader is reset to null
        /// afterwards.
        /// </summary>
        public void GetPdfPages(string pdfFilePath, out int numOfPages, out string message)
        {
            numOfPages = 0;
            message = "";
            bool bopenedHere = false;
            try
            {
                if (g_reader == null)
                {
                    g_reader = new PdfReader(pdfFilePath);
                    bopenedHere = true;
                }
                numOfPages = g_reader.NumberOfPages;
                if (bopenedHere)
                {
                    g_reader.Close();
                }
            }
            catch (Exception e)
            {
                if (bopenedHere)
                {
                    g_reader.Close();
                }
                message = e.Message;
            }
            if (bopenedHere)
            {
                g_reader = null;
            }
        }

        /// <summary>
        /// Signs with a key on a PKCS#11 token. The four corner ints are passed to CreateSignPdf as
        /// llx, lly, urx and ury, because rectSigReference is 0 there.
        /// </summary>
        public void  SignPdfByStorage(string sourceFile, string outFile, int storageID, string KeyID, string path, string PIN, int topleft, int topright, int bottomleft, int bottomright, int pagetoaddsign, string imagePath, out string messages)
        {
            messages = "";
            try
            {
                Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
                // storageID indexes the list of slots that have a token present, not a slot
                // number; an index out of range throws.
                using (IPkcs11Library library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded))
                using (ISession session = library.GetSlotList(SlotsType.WithTokenPresent)[storageID].OpenSession(SessionType.ReadOnly))
                {
                    session.Login(CKU.CKU_USER, PIN);
                    // KeyID is a hex string matched against CKA_ID. The certificate and the
                    // private key must share that ID, and the first match of each is used.
                    byte[] ckaId = ConvertUtils.HexStringToBytes(KeyID);
                    List<IObjectHandle> certs = session.FindAllObjects(new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId) });
                    List<IObjectHandle> keys = session.FindAllObjects(new List<IObjectAttribute> { factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId) });
                    if (certs.Count == 0 || keys.Count == 0)
                    {
                        throw new Exception("Chiave o certificato non trovati");
                    }
                    byte[] binCert = session.GetAttributeValue(certs[0], new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();

                    byte[] hash;
                    // signatureType 3 means an ordinary signature with SHA-256. This pass yields
                    // the digest of the document's byte ranges and leaves the stamper open.
                    CreateSignPdf(sourceFile, outFile, 3, null, null, out hash, binCert, 0, topleft, topright, bottomleft, bottomright, pagetoaddsign, imagePath, out messages);
                    if (messages != "")
                    {
                        return;
                    }
                    // The CMS signed attributes carry that digest as messageDigest. The token
                    // signs their DER encoding as a SET, as CMS requires when signed attributes
                    // are present.
                    DerSet signedAttribs = new DerSet(BuildSignedAttributes(hash, DateTime.UtcNow));
                    // CKM_SHA256_RSA_PKCS hashes the input on the token, so the raw attribute
                    // encoding is passed rather than its digest.
                    byte[] signature = session.Sign(factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS), keys[0], signedAttribs.GetEncoded(Asn1Encodable.Der));
                    session.Logout();

                    X509CertificateStructure cert = X509CertificateStructure.GetInstance(binCert);
                    AlgorithmIdentifier sha256 = new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdSha256, DerNull.Instance);
                    SignerInfo si = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(cert.Issuer, cert.SerialNumber)), sha256, signedAttribs, new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(signature), (Asn1Set)null);
                    // The encapsulated content is Data with no content, which makes the signature
                    // detached, to match the adbe.pkcs7.detached subfilter set in CreateSignPdf.
                    SignedData sd = new SignedData(new DerSet(sha256), new ContentInfo(CmsObjectIdentifiers.Data, null), new DerSet(cert), null, new DerSet(si));
                    // The second pass passes the first-pass digest back for the match check and
                    // embeds the DER ContentInfo in the reserved Contents space.
                    CreateSignPdf(sourceFile, outFile, 3, new ContentInfo(CmsObjectIdentifiers.SignedData, sd).GetEncoded(Asn1Encodable.Der), hash, out hash, binCert, 0, topleft, topright, bottomleft, bottomright, pagetoaddsign, imagePath, out messages);
                }
            }
            catch (Exception e)
            {
                // Releases the output file if an exception left a first pass pending, so a later
                // call starts a fresh signature.
                if (g_stamper != null)
                {
                    g_os.Close();
                    g_stamper = null;
                }
                messages = e.Message;
            }
        }
       
        /// <summary>
        /// Reads respBytes as one ASN.1 sequence and wraps it as a single signatureTimeStampToken
        /// attribute, shaped as an unsigned attribute for a SignerInfo.
        /// </summary>
        private Org.BouncyCastle.Asn1.Asn1EncodableVector BuildUnsignedAttributes(byte[] respBytes)
        {
            Asn1InputStream inS = new Asn1InputStream(respBytes);
            var dev = new Org.BouncyCastle.Asn1.Asn1EncodableVector();
            var unsignedAttribs = new Org.BouncyCastle.Asn1.Asn1EncodableVector();

            unsignedAttribs.Add(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken);
            Asn1Encodable timeStampToken = (Asn1Sequence)inS.ReadObject();
            unsignedAttribs.Add(new DerSet(timeStampToken));
            dev.Add(new DerSequence(unsignedAttribs));
            return dev;
        }
        /// <summary>
        /// Builds three attributes in this order: content type Data, signing time as UTCTime from
        /// cal, and messageDigest holding hash.
        /// </summary>
        private Org.BouncyCastle.Asn1.Asn1EncodableVector BuildSignedAttributes(byte[] hash, DateTime cal)
        {
            var dev = new Org.BouncyCastle.Asn1.Asn1EncodableVector();
            var signedAttribs = new Org.BouncyCastle.Asn1.Asn1EncodableVector();

            signedAttribs.Add(CmsAttributes.ContentType);
            signedAttribs.Add(new DerSet(CmsObjectIdentifiers.Data));
            dev.Add(new DerSequence(signedAttribs));

            signedAttribs = new Org.BouncyCastle.Asn1.Asn1EncodableVector();

            signedAttribs.Add(CmsAttributes.SigningTime);
            signedAttribs.Add(new DerSet(new Org.BouncyCastle.Asn1.DerUtcTime(cal)));
            dev.Add(new DerSequence(signedAttribs));


            signedAttribs = new Org.BouncyCastle.Asn1.Asn1EncodableVector();

            signedAttribs.Add(CmsAttributes.MessageDigest);
            signedAttribs.Add(new DerSet(new Org.BouncyCastle.Asn1.DerOctetString(hash)));
            dev.Add(new DerSequence(signedAttribs));

            return dev;

        }
        /// <summary>
        /// Splits the first page into a 4×4 grid and returns cell rectSigReference, counted 1–16
        /// left to right from the top row. On a 600×800 page the cells are 150×200; reference 6
        /// moves right five times, wrapping after the fourth move, and gives (150,400)-(300,600).
        /// </summary>
        private void CalculateNewCoords(iTextSharp.text.Rectangle rectPage, int rectSigReference, out int llx, out int lly, out int urx, out int ury)
        {

            // The casts apply to Width and Height before dividing, so the integer division drops
            // any fraction.
            int rectWidth = (int)rectPage.Width / 4;
            int rectHeight = (int)rectPage.Height / 4;

            llx = 0;
            lly = (int)rectPage.Height - rectHeight;
            urx = rectWidth;
            ury = (int)rectPage.Height;

            for (int jj = 1; jj < rectSigReference; jj++)
            {
                llx += rectWidth;
                urx += rectWidth;

                // After the fourth, eighth and twelfth move the cell returns to the left column
                // one row lower.
                switch (jj)
                {
                    case 4:
                    case 8:
                    case 12:
                        llx = 0;
                        urx = rectWidth;
                        lly -= rectHeight;
                        ury -= rectHeight;
                        break;
                    default:
                        break;
                }
            }

        }
        /// <summary>
        /// Two-pass external signing. The first call, with g_stamper null, prepares the signature
        /// and returns hashToBeSigned. The second call, with the caller's signedData and that same
        /// hash, finishes the file. Both calls must run on the same instance in that order.
        /// </summary>
        public void CreateSignPdf(string sourceFile, string outFile, int signatureType, byte[] signedData, byte[] hash, out byte[] hashToBeSigned,byte[] binCert, int rectSigReference, int llx, int lly, int urx, int ury, int pagetoaddsign, string imagePath, out string messages)
        {
            hashToBeSigned = null;
            messages = "";
            int nHashType = 0;
            // Values 3–5 select SHA-256 and map to modes 0–2; values 0–2 select SHA-1. For
            // example, 4 means an approval signature with SHA-256.
            if (signatureType > 2)
            {
                nHashType = 1;
                signatureType -= 3;
            }
            
            PdfReader reader=null;
            int inumpages=0;
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                messages = "";
                reader = new PdfReader(sourceFile);
                
                if (g_stamper == null)
                {
                    HashAlgorithm hashAlg = null;
                    if (nHashType == 0)
                    {
                        hashAlg = new SHA1Managed();
                    }
                    else
                    {
                        hashAlg = new SHA256Managed();
                    }

                    X509CertificateParser cp = new X509CertificateParser();
                    Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[1];


                    chain[0] = cp.ReadCertificate(binCert);
                  

                    // Within the document, the page count depends on GetPdfPages, which uses an
                    // open g_reader if one exists.
                    GetPdfPages(sourceFile, out inumpages, out messages);
                    // A page of -1, 0 or beyond the last page selects the last page; with 5 pages,
                    // 9 becomes 5.
                    if(pagetoaddsign ==-1 || pagetoaddsign==0   || pagetoaddsign > inumpages)
                        pagetoaddsign = inumpages;
                                
                    
                    g_os = new FileStream(outFile, FileMode.Create);
                    // Mode 1 opens the stamper in append mode, so the new signature is added as an
                    // incremental revision.
                    switch (signatureType)
                    {
                        case 0://sign
                            g_stamper = PdfStamper.CreateSignature(reader, g_os, '\0');
                            break;
                        case 1://approval
                            g_stamper = PdfStamper.CreateSignature(reader, g_os, '\0', null, true);
                            break;
                        case 2://certificazione
                            g_stamper = PdfStamper.CreateSignature(reader, g_os, '\0');
                            break;
                        default:
                            throw new Exception("Parametro non valido");
                    }

                    g_sap = g_stamper.SignatureAppearance;

                    // No private key is given; the signature bytes are supplied later through the
                    // external digest and the second pass.
                    g_sap.SetCrypto(null, chain, null, PdfSignatureAppearance.WincerSigned);
                    g_sap.Reason = "LanbevelSignPDF";
                    // The strings PDFA1A and PDFA1B in imagePath select a PDF/A conformance level
                    // and XMP metadata instead of an image, and then no visible rectangle is set.
                    if (imagePath == "PDFA1A")
                    {
                        g_sap.Stamper.Writer.PdfxConformance = PdfWriter.PDFA1A;
                        g_sap.Stamper.Writer.CreateXmpMetadata();

                    }
                    else if (imagePath == "PDFA1B")
                    {
                        g_sap.Stamper.Writer.PdfxConformance = PdfWriter.PDFA1B;
                        g_sap.Stamper.Writer.CreateXmpMetadata();

                    }
                    else
                        if (rectSigReference >= 0 && rectSigReference <= 16)
                        {
                            if (rectSigReference >= 1)
                            {

                                CalculateNewCoords(reader.GetPageSize(1), rectSigReference, out llx, out lly, out urx, out ury);

                            }
                           
                            if (imagePath != null && imagePath != "")
                            {
                                g_sap.Render = PdfSignatureAppearance.SignatureRender.GraphicAndDescription;
                                g_sap.SignatureGraphic = iTextSharp.text.Image.GetInstance(imagePath);
                            }
                            else
                            {
                                g_sap.Render = PdfSignatureAppearance.SignatureRender.NameAndDescription;
                            }
                            g_sap.SetVisibleSignature(new iTextSharp.text.Rectangle(llx, lly, urx, ury), pagetoaddsign, null);
                        }
                    // The placeholder digest length comes from the chosen hash (20 bytes for
                    // SHA-1, 32 for SHA-256).
                    g_sap.SetExternalDigest(new byte[hashAlg.HashSize / 8], new byte[128], "RSA");



                    

                    // The signature dictionary names the PPKLite handler and detached PKCS#7, and
                    // takes the signer's name from the certificate CN.
                    PdfDictionary dic = new PdfDictionary();

                    dic.Put(PdfName.Ft, PdfName.Sig);
                    dic.Put(PdfName.Filter, new PdfName("Adobe.PPKLite"));
                    dic.Put(PdfName.Subfilter, new PdfName("adbe.pkcs7.detached"));
                    dic.Put(PdfName.M, new PdfDate(DateTime.Now));
                    dic.Put(PdfName.Name, new PdfString(PdfPkcs7.GetSubjectFields(chain[0]).GetField("CN")));
                    // Certification sets the no-changes-allowed level and adds a DocMDP reference
                    // to the signature dictionary.
                    if (signatureType == 2)
                    {

                        g_sap.CertificationLevel = PdfSignatureAppearance.CERTIFIED_NO_CHANGES_ALLOWED;
                        PdfDictionary transformParams = new PdfDictionary();
                        transformParams.Put(PdfName.P, new PdfNumber(inumpages));
                        transformParams.Put(PdfName.V, new PdfName("1.2"));
                        transformParams.Put(PdfName.TYPE, new PdfName("TransformParams"));
                        PdfDictionary reference = new PdfDictionary();
                        reference.Put(new PdfName("TransformMethod"), new PdfName("DocMDP"));
                        reference.Put(PdfName.TYPE, new PdfName("SigRef"));
                        reference.Put(new PdfName("TransformParams"), transformParams);
                        PdfArray ar = new PdfArray();
                        ar.Add(reference);
                        dic.Put(new PdfName("Reference"), ar);
                    }
                    g_sap.CryptoDictionary = dic;


                    System.util.NullValueDictionary<PdfName, int> exc = new System.util.NullValueDictionary<PdfName, int>();
                    // Reserves 20482 characters for Contents: 10240 bytes written as hex plus the
                    // two angle brackets. The second pass fills exactly that space.
                    exc.Add(PdfName.Contents, 1024 * 10 * 2 + 2);
                    g_sap.PreClose(exc);

                    // RangeStream gives every byte of the output except the reserved Contents gap,
                    // and that is what the signature digest covers.
                    Stream s = g_sap.RangeStream;
                    int read = 0;
                    byte[] buff = new byte[8192];
                    while ((read = s.Read(buff, 0, buff.Length)) > 0)
                    {
                        hashAlg.TransformBlock(buff, 0, read, buff, 0);
                    }
                    hashAlg.TransformFinalBlock(buff, 0, 0);
                    hashToBeSigned = new byte[hashAlg.Hash.Length];
                    // Kept so the second call can check that the caller signed exactly this
                    // digest.
                    g_hashToBeSigned = new byte[hashAlg.Hash.Length];
                    System.Array.Copy(hashAlg.Hash, 0, hashToBeSigned, 0, hashAlg.Hash.Length);
                    System.Array.Copy(hashAlg.Hash, 0, g_hashToBeSigned, 0, hashAlg.Hash.Length);
                    reader.Close();


                }
                else
                {
                    // The comparison runs over the length of the hash passed in, element by
                    // element against the stored digest.
                    for (int jj = 0; jj < hash.Length; jj++)
                    {
                        if (hash[jj] != g_hashToBeSigned[jj])
                        {
                            throw new Exception("Hash non coincidenti");
                        }
                    }
                    g_hashToBeSigned = null;
                    PdfDictionary tempdic = new PdfDictionary();
                    // The CMS blob is zero-padded to the 10240 reserved bytes; a blob longer than
                    // that makes the copy throw, and the error reaches messages.
                    byte[] bigarray = new byte[1024 * 10];
                    System.Array.Copy(signedData, 0, bigarray, 0, signedData.Length);
                    
                    tempdic.Put(PdfName.Contents, new PdfString(bigarray).SetHexWriting(true));
                    g_sap.Close(tempdic);
                    g_stamper = null;
             
                }
            }
            catch (Exception e)
            {
                // Closes the output file and drops the stamper, so after any failure the next call
                // starts again at the first pass.
                if (g_os != null)
                {
                    g_os.Close();
                }
                g_stamper = null;
                messages = e.Message;
            }
        }
    }
}
