using System;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace BELTANOR.Example
{
    // La firma fatta dal chiamante: il PKCS#7 detached sull'hash dato dalla prima fase di CreateSignPdf.
    public static class Pkcs7
    {
        public static byte[] Sign(byte[] hash, int signatureType, ICipherParameters key, X509Certificate cert)
        {
            // Types above 2 hash with SHA256, the rest with SHA1.
            PdfPkcs7 sgn = new PdfPkcs7(key, new X509Certificate[] { cert }, null, signatureType > 2 ? "SHA256" : "SHA1", false);
            // One time serves both the signed attributes and the encoded PKCS#7, so the two agree.
            DateTime cal = DateTime.Now;
            byte[] sh = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, cal, null);
            sgn.Update(sh, 0, sh.Length);
            return sgn.GetEncodedPkcs7(hash, cal);
        }
    }
}
