/*
 * Runs BELTANOR end to end on PDFs made with iTextSharp in one temporary directory, using a
 * self-signed RSA certificate created once for the whole class. Sign runs the two CreateSignPdf
 * phases around Pkcs7.Sign, and Verify wraps VerifyPdf and fails on any message; most tests chain
 * these helpers on freshly made files. The token test builds a SoftHSM2 token with command-line
 * tools through Run, so those tools must be installed and on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BELTANOR.Example;
using Xunit;

namespace BELTANOR.Tests
{
    public class BELTANORTests
    {
        /// <summary>
        /// Every file the tests write goes into this one directory, so each test uses its own file
        /// names to keep from overwriting another test's output.
        /// </summary>
        static readonly string dir = Directory.CreateTempSubdirectory("beltanor").FullName;
        /// <summary>
        /// Holds the sample images rgb.tif and bw.tif, copied next to the test assembly.
        /// </summary>
        static readonly string data = Path.Combine(AppContext.BaseDirectory, "data");
        /// <summary>
        /// Static fields start in textual order, so keys exists before MakeCertificate reads it on
        /// the next line.
        /// </summary>
        static readonly AsymmetricCipherKeyPair keys = MakeKeys();
        static readonly X509Certificate cert = MakeCertificate(keys);

        static AsymmetricCipherKeyPair MakeKeys()
        {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return gen.GenerateKeyPair();
        }

        static X509Certificate MakeCertificate(AsymmetricCipherKeyPair keys)
        {
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            // Issuer and subject are the same name, which makes the certificate self-signed; the
            // tamper test later searches the signed file for this common name.
            X509Name name = new X509Name("CN=Mario Rossi");
            gen.SetSerialNumber(BigInteger.One);
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            // Valid from a day before to a day after now, so a small clock difference cannot put
            // the signing time outside the validity period.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            gen.SetPublicKey(keys.Public);
            return gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
        }

        static string MakePdf(string name, int pages)
        {
            string file = Path.Combine(dir, name);
            Document doc = new Document();
            PdfWriter.GetInstance(doc, new FileStream(file, FileMode.Create));
            doc.Open();
            // NewPage on the still-empty first page adds nothing, so the file ends with exactly
            // pages pages, as GetPdfPages_CountsThePages expects for 3.
            for (int jj = 1; jj <= pages; jj++)
            {
                doc.NewPage();
                doc.Add(new Paragraph("Pagina " + jj));
            }
            doc.Close();
            return file;
        }

        // Le due fasi di CreateSignPdf, con il PKCS#7 fatto come lo fa l'esempio.
        static string Sign(BELTANOR b, string source, string name, int signatureType, string imagePath = null)
        {
            string outFile = Path.Combine(dir, name);
            // Phase one gets null signed data and a null hash and returns the hash to sign; 6
            // places the field in a grid cell, as the position check in the signing test shows.
            b.CreateSignPdf(source, outFile, signatureType, null, null, out byte[] hash, cert.GetEncoded(), 6, 0, 0, 0, 0, -1, imagePath, out string messages);
            Assert.Equal("", messages);
            // Types above 2 make Pkcs7.Sign hash with SHA256; 0 to 2 use SHA1.
            byte[] signedData = Pkcs7.Sign(hash, signatureType, keys.Private, cert);
            // Phase two must repeat the source, output, type and placement of phase one and hand
            // back the same hash, otherwise the library answers with a mismatch message.
            b.CreateSignPdf(source, outFile, signatureType, signedData, hash, out _, cert.GetEncoded(), 6, 0, 0, 0, 0, -1, imagePath, out messages);
            Assert.Equal("", messages);
            return outFile;
        }

        static void Verify(string file, string field, out string[] fields, out byte[] certificate, out long date, out int modified, out bool whole, out int revision, out int total)
        {
            // A fresh object for every check, so verification never shares state with the object
            // that signed.
            new BELTANOR().VerifyPdf(file, field, out fields, out certificate, out date, out modified, out whole, out revision, out total, out string message);
            Assert.Equal("", message);
        }

        static void Run(string file, string arguments)
        {
            // Process.Start looks the program up on the path; a nonzero exit code fails the test.
            Process p = Process.Start(file, arguments);
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void TIFFToPdf_PutsTheImagesUpToTheEmptyStringInOnePdf()
        {
            string pdf = Path.Combine(dir, "tiff.pdf");
            // The entry after the empty string is never read: if it were, the missing file would
            // produce a message. Both images end up on page 1, as the two XObjects show.
            new BELTANOR().TIFFToPdf(new[] { Path.Combine(data, "rgb.tif"), Path.Combine(data, "bw.tif"), "", "nonesiste.tif" }, pdf, out string message);
            Assert.Equal("", message);
            PdfReader reader = new PdfReader(pdf);
            PdfDictionary xobjects = reader.GetPageN(1).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject);
            Assert.Equal(2, xobjects.Size);

            new BELTANOR().TIFFToPdf(new[] { Path.Combine(dir, "nonesiste.tif"), "" }, Path.Combine(dir, "tiff2.pdf"), out message);
            // An input file that cannot be read is named in the message.
            Assert.Contains("nonesiste.tif", message);
        }

        [Fact]
        public void IsPdfDocument_TellsNotPdfPdfAndSignedPdf()
        {
            BELTANOR b = new BELTANOR();
            b.IsPdfDocument(Path.Combine(data, "rgb.tif"), out int typePdfFlag, out string message);
            // -1 with a message for a file that is not a PDF, 1 for a plain PDF, 2 for a signed
            // one.
            Assert.Equal(-1, typePdfFlag);
            Assert.NotEqual("", message);

            string pdf = MakePdf("ispdf.pdf", 1);
            b.IsPdfDocument(pdf, out typePdfFlag, out message);
            Assert.Equal(1, typePdfFlag);

            b.IsPdfDocument(Sign(new BELTANOR(), pdf, "ispdf-signed.pdf", 0), out typePdfFlag, out message);
            Assert.Equal(2, typePdfFlag);
            Assert.Equal("", message);
        }

        [Fact]
        public void GetPdfPages_CountsThePages()
        {
            new BELTANOR().GetPdfPages(MakePdf("pages.pdf", 3), out int numOfPages, out string message);
            Assert.Equal(3, numOfPages);
            Assert.Equal("", message);
        }

        [Fact]
        public void SplitDocument_CopiesFirstToLastInclusive_AndNeedsOpenDocument()
        {
            BELTANOR b = new BELTANOR();
            string part = Path.Combine(dir, "part.pdf");
            b.SplitDocument(part, 1, 1, out string message);
            // SplitDocument refuses to work before OpenDocument has succeeded.
            Assert.Equal("OpenDocument non chiamata", message);

            string pdf = MakePdf("split.pdf", 4);
            b.OpenDocument(pdf, out message);
            b.SplitDocument(part, 2, 3, out message);
            Assert.Equal("", message);
            // Pages 5 to 6 do not exist in a 4-page file, so this call must report an error;
            // CloseDocument still runs before the assertion.
            b.SplitDocument(Path.Combine(dir, "none.pdf"), 5, 6, out message);
            b.CloseDocument();
            Assert.NotEqual("", message);
            PdfReader original = new PdfReader(pdf), split = new PdfReader(part);
            // FIRST and LAST are both included: pages 2 and 3 become pages 1 and 2 of the part.
            Assert.Equal(2, split.NumberOfPages);
            Assert.Equal(original.GetPageContent(2), split.GetPageContent(1));
            Assert.Equal(original.GetPageContent(3), split.GetPageContent(2));
        }

        [Fact]
        public void CreateSignPdf_SignsInTwoPhases_AndVerifyPdfReadsTheSignature()
        {
            string signedFile = Sign(new BELTANOR(), MakePdf("sign.pdf", 2), "signed.pdf", 3);
            Verify(signedFile, null, out string[] fields, out byte[] certificate, out long date, out int modified, out bool whole, out int revision, out int total);
            Assert.Equal(new[] { "Signature1" }, fields);
            Assert.Equal(cert.GetEncoded(), certificate);
            // The date comes back as a Windows file time in UTC and must fall within the last five
            // minutes.
            Assert.InRange(DateTime.FromFileTimeUtc(date), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
            Assert.Equal(0, modified);
            Assert.True(whole);
            Assert.Equal(1, revision);
            Assert.Equal(1, total);

            // rectSigReference 6: seconda cella della seconda riga della griglia 4x4, sull'ultima pagina
            float[] position = new PdfReader(signedFile).AcroFields.GetFieldPositions("Signature1");
            // GetFieldPositions returns page, llx, lly, urx and ury for the default 595 by 842
            // page. With integer division the width and height are 148 and 210, so the box runs
            // from x 148 to 296 and from y 422 to 632 on page 2, the last page.
            Assert.Equal(new float[] { 2, 595 / 4, 842 - 2 * (842 / 4), 2 * (595 / 4), 842 - 842 / 4 }, position);
        }

        [Fact]
        public void CreateSignPdf_RefusesAWrongHashAndABadSignatureType()
        {
            string pdf = MakePdf("wrong.pdf", 1);
            BELTANOR b = new BELTANOR();
            // The number before the image path is 1 here, not -1; it is passed the same way in
            // both phases.
            b.CreateSignPdf(pdf, Path.Combine(dir, "wrong-signed.pdf"), 0, null, null, out byte[] hash, cert.GetEncoded(), 1, 0, 0, 0, 0, 1, null, out string messages);
            byte[] otherHash = (byte[])hash.Clone();
            // Flipping the lowest bit of the first byte is enough to make the phase-two hash
            // differ from the one the library handed out.
            otherHash[0] ^= 1;
            b.CreateSignPdf(pdf, Path.Combine(dir, "wrong-signed.pdf"), 0, Pkcs7.Sign(otherHash, 0, keys.Private, cert), otherHash, out hash, cert.GetEncoded(), 1, 0, 0, 0, 0, 1, null, out messages);
            Assert.Equal("Hash non coincidenti", messages);
            // dopo un errore lo stesso oggetto riparte dalla prima fase
            b.CreateSignPdf(pdf, Path.Combine(dir, "wrong-signed.pdf"), 0, null, null, out hash, cert.GetEncoded(), 1, 0, 0, 0, 0, 1, Path.Combine(dir, "nonesiste.tif"), out messages);
            // A missing image stops phase one, and the missing file is named in the message.
            Assert.Contains("nonesiste.tif", messages);
            // The same object, after two failed calls, completes a whole signature.
            Sign(b, pdf, "wrong-signed.pdf", 0);

            new BELTANOR().CreateSignPdf(pdf, Path.Combine(dir, "bad-type.pdf"), 6, null, null, out hash, cert.GetEncoded(), 1, 0, 0, 0, 0, 1, null, out messages);
            // Type 6 is refused already in phase one; the tests sign with types 0, 2, 3, 4 and 5.
            Assert.Equal("Parametro non valido", messages);
        }

        [Fact]
        public void CreateSignPdf_OneObjectSignsTwoDocumentsInARow()
        {
            BELTANOR b = new BELTANOR();
            // One object signs twice: first with type 2 (SHA1) and a TIFF image, then with type 5
            // (SHA256) and the string PDFA1B in the image slot. Both files must still verify as
            // unmodified.
            string first = Sign(b, MakePdf("row1.pdf", 1), "row1-signed.pdf", 2, Path.Combine(data, "rgb.tif"));
            string second = Sign(b, MakePdf("row2.pdf", 1), "row2-signed.pdf", 5, "PDFA1B");
            foreach (string file in new[] { first, second })
            {
                Verify(file, null, out _, out _, out _, out int modified, out _, out _, out _);
                Assert.Equal(0, modified);
            }
        }

        [Fact]
        public void CreateSignPdf_ApprovalOnASignedFileAddsASecondRevision()
        {
            string signedFile = Sign(new BELTANOR(), MakePdf("approval.pdf", 1), "approval-1.pdf", 3);
            // Signing the signed output again appends a second signature field and a second
            // revision.
            string approved = Sign(new BELTANOR(), signedFile, "approval-2.pdf", 4);
            Verify(approved, "Signature2", out string[] fields, out _, out _, out int modified, out bool whole, out int revision, out int total);
            Assert.Equal(new[] { "Signature1", "Signature2" }, fields);
            Assert.Equal(0, modified);
            // Signature2 covers the whole file and is revision 2 of 2.
            Assert.True(whole);
            Assert.Equal(2, total);
            Assert.Equal(2, revision);
            Verify(approved, null, out _, out _, out _, out modified, out whole, out _, out _);
            Assert.Equal(0, modified);
            // With no field named, modified stays 0 but whole is false: the signature reported
            // does not reach the appended revision.
            Assert.False(whole);
        }

        [Fact]
        public void VerifyPdf_SaysModifiedWhenSignedBytesChange()
        {
            string signedFile = Sign(new BELTANOR(), MakePdf("tamper.pdf", 1), "tamper-signed.pdf", 3);
            byte[] bytes = File.ReadAllBytes(signedFile);
            // ASCII decoding gives one character per byte, so the index is also a byte offset; +1
            // skips the opening parenthesis.
            int at = System.Text.Encoding.ASCII.GetString(bytes).IndexOf("(Mario Rossi)") + 1;
            // Swapping one letter keeps the file length, so the byte ranges stay the same while
            // the signed content changes, and VerifyPdf reports 1.
            bytes[at] = (byte)'D';
            File.WriteAllBytes(signedFile, bytes);
            Verify(signedFile, null, out _, out _, out _, out int modified, out _, out _, out _);
            Assert.Equal(1, modified);
        }

        // Il token SoftHSM2 sta al posto della smart card; SOFTHSM2_CONF viene da test.runsettings.
        [Fact]
        public void SignPdfByStorage_SignsWithTheKeyOnTheToken()
        {
            const string module = "/usr/lib/softhsm/libsofthsm2.so";
            string tokens = Path.Combine(dir, "tokens");
            Directory.CreateDirectory(tokens);
            // Points SoftHSM2 at a token directory inside the temporary directory, so every run
            // starts from a new token.
            File.WriteAllText(Environment.GetEnvironmentVariable("SOFTHSM2_CONF"), "directories.tokendir = " + tokens + "\n");
            Run("softhsm2-util", "--init-token --free --label beltanor --pin 1234 --so-pin 5678");
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/key.pem -out {dir}/cert.pem -days 2 -subj /CN=Token");
            Run("openssl", $"x509 -in {dir}/cert.pem -outform der -out {dir}/cert.der");
            // The RSA key and its certificate share id 01, the key id later passed to
            // SignPdfByStorage.
            Run("softhsm2-util", $"--import {dir}/key.pem --token beltanor --label firma --id 01 --pin 1234");
            Run("pkcs11-tool", $"--module {module} --token-label beltanor --login --pin 1234 --write-object {dir}/cert.der --type cert --id 01");
            // This certificate is written as DER straight away, so it needs no conversion step
            // like the RSA one.
            Run("openssl", $"req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -keyout {dir}/ec.pem -outform der -out {dir}/ec.der -days 2 -subj /CN=EC");
            // The EC key and certificate get id 03; nothing is stored under id 02.
            Run("softhsm2-util", $"--import {dir}/ec.pem --token beltanor --label ec --id 03 --pin 1234");
            Run("pkcs11-tool", $"--module {module} --token-label beltanor --login --pin 1234 --write-object {dir}/ec.der --type cert --id 03");

            BELTANOR b = new BELTANOR();
            string pdf = MakePdf("token.pdf", 1), signedFile = Path.Combine(dir, "token-signed.pdf");
            // una chiave EC non firma con CKM_SHA256_RSA_PKCS: l'errore del token, poi la firma riparte
            b.SignPdfByStorage(pdf, signedFile, 0, "03", module, "1234", 36, 36, 216, 126, 1, null, out string messages);
            // The token's own error text, which names C_Sign, reaches the message.
            Assert.Contains("C_Sign", messages);
            // After the failure the same object signs again and succeeds with the RSA key.
            b.SignPdfByStorage(pdf, signedFile, 0, "01", module, "1234", 36, 36, 216, 126, 1, null, out messages);
            Assert.Equal("", messages);
            Verify(signedFile, null, out _, out byte[] certificate, out _, out int modified, out _, out _, out _);
            Assert.Equal(0, modified);
            // The certificate embedded in the signature is the one read from the token.
            Assert.Equal(File.ReadAllBytes(dir + "/cert.der"), certificate);

            b.SignPdfByStorage(pdf, signedFile, 0, "01", module, "0000", 36, 36, 216, 126, 1, null, out messages);
            // A wrong PIN surfaces the PKCS#11 code in the message.
            Assert.Contains("CKR_PIN_INCORRECT", messages);
            b.SignPdfByStorage(pdf, signedFile, 0, "02", module, "1234", 36, 36, 216, 126, 1, null, out messages);
            // An id with no key or certificate gets this fixed message.
            Assert.Equal("Chiave o certificato non trovati", messages);
        }
    }
}
