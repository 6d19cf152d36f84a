using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Org.BouncyCastle.Security;
using Xunit;
using static RalteVik.Tests.TestData;

namespace RalteVik.Tests
{
    public class AssinadorTests
    {
        [Fact]
        public void SignPdfSignsPageOneWithTheStampAtItsPosition()
        {
            var pair = MakeCertificate("C=BR, O=ICP-Brasil, CN=FULANO DE TAL:12345678900");

            var signed = Assinador.signPdf(WithKey(pair), Pdf, "Assinatura", 3);

            Assert.Equal(new float[] {1, 435, 812, 585, 832}, VerifySignature(signed, "Assinatura", pair.Certificate));
        }

        [Fact]
        public void SignPdfTurnsVerticalStampsAndDrawsTheDefaultBoxUpright()
        {
            var pair = MakeCertificate("C=BR, O=ICP-Brasil, CN=JOSÉ DA SILVA:12345678900");
            var certificate = WithKey(pair);

            var vertical = Assinador.signPdf(certificate, Pdf, "Vertical", 10);
            Assert.Equal(new float[] {1, 565, 682, 585, 832}, VerifySignature(vertical, "Vertical", pair.Certificate));
            Assert.Contains("JOSÉ DA SILVA", TurnedContent(vertical));

            var other = Assinador.signPdf(certificate, Pdf, "Padrao", 99);
            Assert.Equal(new float[] {1, 10, 10, 160, 30}, VerifySignature(other, "Padrao", pair.Certificate));
            Assert.Null(TurnedContent(other));
        }

        [Fact]
        public void AssinaturaPaDESSignsWithTheCertificateChosenInTheDialog()
        {
            var signed = Choose(TestStore.Leaf, true, "12345678900");

            var position = VerifySignature(signed, TestStore.Leaf.GetSerialNumberString(),
                DotNetUtilities.FromX509Certificate(TestStore.Leaf), 3);
            Assert.Equal(new float[] {1, 10, 10, 160, 30}, position);
        }

        [Fact]
        public void AssinaturaPaDESRefusesCancelOtherIssuerOtherCpfAndMissingIssuer()
        {
            Assert.Equal("Operação cancelada pelo usuário",
                Assert.Throws<Exception>(() => Choose(TestStore.Leaf, false, null)).Message);
            Assert.Equal("O certificado selecionado possui uma Autoridade Certificadora inválida",
                Assert.Throws<Exception>(() => Choose(TestStore.OtherIssuer, true, null)).Message);
            Assert.Equal("O CPF do certificado selecionado não corresponde ao CPF informado pela aplicação",
                Assert.Throws<Exception>(() => Choose(TestStore.Leaf, true, "98765432100")).Message);
            Assert.StartsWith("Certificate not found: ",
                Assert.Throws<Exception>(() => Choose(TestStore.MissingIssuer, true, "12345678900")).Message);
        }

        /// <summary>Calls AssinaturaPaDES while a timer picks the certificate in its dialog and presses OK or Cancel.</summary>
        private static byte[] Choose(X509Certificate2 certificate, bool ok, string cpf)
        {
            var timer = new Timer {Interval = 100};
            timer.Tick += (sender, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (dialog == null)
                {
                    return;
                }

                timer.Stop();
                dialog.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
                    .Single(item => ((X509Certificate2) item.Tag).Thumbprint == certificate.Thumbprint).Selected = true;
                (ok ? dialog.AcceptButton : dialog.CancelButton).PerformClick();
            };
            timer.Start();
            using (timer)
            {
                return Assinador.AssinaturaPaDES(cpf, 1, Pdf, 99);
            }
        }
    }

    /// <summary>
    /// An isolated Mono CurrentUser store: certs/ for the stores, the leaf's key through certmgr, and
    /// the CA certificates as PEM in new-certs/Trust, where FindByTimeValid(..., true) looks.
    /// </summary>
    internal static class TestStore
    {
        public static readonly X509Certificate2 Leaf;
        public static readonly X509Certificate2 OtherIssuer;
        public static readonly X509Certificate2 MissingIssuer;

        static TestStore()
        {
            var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            var root = MakeCertificate("C=BR, O=ICP-Brasil, CN=AC Raiz Teste", ca: true);
            var intermediate = MakeCertificate("C=BR, O=ICP-Brasil, CN=AC Teste", root, true);
            var unstored = MakeCertificate("C=BR, O=ICP-Brasil, CN=AC Fora das Lojas", root, true);
            var other = MakeCertificate("C=BR, O=Outra, CN=CICLANO:12345678900");
            var leaf = MakeCertificate("C=BR, O=ICP-Brasil, CN=FULANO DE TAL:12345678900", intermediate);
            var orphan = MakeCertificate("C=BR, O=ICP-Brasil, CN=BELTRANO:12345678900", unstored);

            var trust = Directory.CreateDirectory(Path.Combine(home, ".mono", "new-certs", "Trust")).FullName;
            var file = Path.Combine(home, "certificate");
            foreach (var ca in new[] {root, intermediate, unstored, other})
            {
                File.WriteAllBytes(file, ca.Certificate.GetEncoded());
                var hashAndPem = Run("openssl", $"x509 -inform DER -in {file} -hash").Split(new[] {'\n'}, 2);
                File.WriteAllText(Path.Combine(trust, hashAndPem[0] + ".0"), hashAndPem[1]);
            }

            File.WriteAllBytes(file + ".pfx", Pfx(leaf, "senha"));
            Run("certmgr", $"-importKey -c -p senha My {file}.pfx");
            Leaf = new X509Certificate2(leaf.Certificate.GetEncoded());
            OtherIssuer = new X509Certificate2(other.Certificate.GetEncoded());
            MissingIssuer = new X509Certificate2(orphan.Certificate.GetEncoded());
            Add(new X509Store(StoreLocation.CurrentUser), Leaf, OtherIssuer, MissingIssuer);
            Add(new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser),
                new X509Certificate2(intermediate.Certificate.GetEncoded()));
            Add(new X509Store(StoreName.Root, StoreLocation.CurrentUser), new X509Certificate2(root.Certificate.GetEncoded()));
        }

        private static void Add(X509Store store, params X509Certificate2[] certificates)
        {
            store.Open(OpenFlags.ReadWrite);
            store.AddRange(new X509Certificate2Collection(certificates));
            store.Close();
        }
    }
}
