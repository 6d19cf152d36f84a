extern alias lgpl;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;
using LP = lgpl::iTextSharp.text.pdf;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace RalteVik.Tests
{
    /// <summary>Certificates and a PDF made when the tests run, and what reads a signed PDF back.</summary>
    internal static class TestData
    {
        public static readonly byte[] Pdf = Encoding.ASCII.GetBytes(
            "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF");

        private static readonly SecureRandom Random = new SecureRandom();

        public static (X509Certificate Certificate, AsymmetricKeyParameter Key) MakeCertificate(string subject,
            (X509Certificate Certificate, AsymmetricKeyParameter Key)? issuer = null, bool ca = false)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            var keys = generator.GenerateKeyPair();
            var builder = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            builder.SetSerialNumber(new BigInteger(63, Random).Add(BigInteger.One));
            builder.SetSubjectDN(new X509Name(subject));
            builder.SetIssuerDN(issuer?.Certificate.SubjectDN ?? new X509Name(subject));
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(keys.Public);
            if (ca)
            {
                builder.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            }

            var certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuer?.Key ?? keys.Private));
            return (certificate, keys.Private);
        }

        /// <summary>A DER .pfx with 3DES, which Mono's PKCS#12 reader takes.</summary>
        public static byte[] Pfx((X509Certificate Certificate, AsymmetricKeyParameter Key) pair, string password)
        {
            var store = new Pkcs12StoreBuilder().SetUseDerEncoding(true)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            var entry = new X509CertificateEntry(pair.Certificate);
            store.SetKeyEntry("key", new AsymmetricKeyEntry(pair.Key), new[] {entry});
            var output = new MemoryStream();
            store.Save(output, password.ToCharArray(), Random);
            return output.ToArray();
        }

        public static X509Certificate2 WithKey((X509Certificate Certificate, AsymmetricKeyParameter Key) pair) =>
            new X509Certificate2(Pfx(pair, "senha"), "senha");

        public static string Run(string program, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments)
                {UseShellExecute = false, RedirectStandardOutput = true});
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// Checks that the field holds a CAdES detached SHA-256 signature that verifies over exactly
        /// the /ByteRange bytes against the signer and embeds that many certificates; returns the
        /// field's page and rectangle.
        /// </summary>
        public static float[] VerifySignature(byte[] pdf, string field, X509Certificate signer, int certificates = 1)
        {
            var fields = new LP.PdfReader(pdf).AcroFields;
            var dictionary = fields.GetSignatureDictionary(field);
            Assert.Equal(LP.PdfName.EtsiCadesDetached, dictionary.GetAsName(LP.PdfName.Subfilter));
            var range = dictionary.GetAsArray(LP.PdfName.Byterange);
            var ranges = Enumerable.Range(0, range.Size).Select(i => range.GetAsNumber(i).IntValue).ToArray();
            var signed = pdf.Skip(ranges[0]).Take(ranges[1]).Concat(pdf.Skip(ranges[2]).Take(ranges[3])).ToArray();
            var contents = new Asn1InputStream(dictionary.GetAsString(LP.PdfName.Contents).GetOriginalBytes()).ReadObject();
            var cms = new CmsSignedData(new CmsProcessableByteArray(signed), Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(contents));
            var signerInfo = cms.GetSignerInfos().GetSigners().Single();
            Assert.Equal(NistObjectIdentifiers.IdSha256, signerInfo.DigestAlgorithmID.Algorithm);
            Assert.NotNull(signerInfo.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2]);
            Assert.True(signerInfo.Verify(signer));
            Assert.Equal(certificates, cms.GetCertificates().EnumerateMatches(null).Count());
            return fields.GetFieldPositions(field);
        }

        /// <summary>The content of a form drawn turned by 90 degrees, or null when none is.</summary>
        public static string TurnedContent(byte[] pdf)
        {
            var reader = new LP.PdfReader(pdf);
            for (var i = 1; i < reader.XrefSize; i++)
            {
                if (!(reader.GetPdfObject(i) is LP.PrStream stream))
                {
                    continue;
                }

                var drawn = Regex.Match(Latin1(stream), @"0 1 -1 0 \S+ \S+ cm\s*/(\S+) Do");
                if (drawn.Success)
                {
                    var xObjects = stream.GetAsDict(LP.PdfName.Resources).GetAsDict(LP.PdfName.Xobject);
                    return Latin1((LP.PrStream) LP.PdfReader.GetPdfObject(xObjects.Get(new LP.PdfName(drawn.Groups[1].Value))));
                }
            }

            return null;
        }

        private static string Latin1(LP.PrStream stream) =>
            Encoding.GetEncoding("ISO-8859-1").GetString(LP.PdfReader.GetStreamBytes(stream));
    }
}
