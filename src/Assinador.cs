/*
 * Signs the first page of a PDF with a visible stamp, using a certificate from the current user's
 * stores. AssinaturaPaDES shows a selection dialog of certificates valid now. It can check the
 * issuer organization and the CPF held in the subject CN. It then builds the issuer chain by
 * looking up each issuer in the CurrentUser stores and passes the leaf-first chain to signPdf.
 * signPdf picks the stamp rectangle from estampa, hands the vertical positions to
 * setVisibleSignatureRotated, writes a detached CAdES signature and returns the new PDF bytes.
 * Nothing is kept between calls, and each call opens and closes its own stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace RalteVik
{
    public static class Assinador
    {
        /// <summary>
        /// Walks the CurrentUser stores in StoreName enum order and returns the first match from
        /// the first store that has one. Throws when no store matches. Because validOnly is false,
        /// expired or otherwise invalid certificates are returned as well.
        /// </summary>
        private static X509Certificate2 FindCertificateAcrossCertStore(X509FindType findBy, string value)
        {
            var certs = new X509Certificate2Collection();

            foreach (var storeName in (StoreName[]) Enum.GetValues(typeof (StoreName)))
            {
                var store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The collection accumulates across stores, but the method returns as soon as it
                // is non-empty, so certs[0] always comes from the store just searched.
                certs.AddRange(store.Certificates.Find(findBy, value, false));
                store.Close();
                if (certs.Count != 0)
                {
                    return certs[0];
                }
            }

            throw new Exception("Certificate not found: " + value);
        }

        /// <summary>
        /// Appends the issuer of certificate, then that issuer's issuer, and so on. The collection
        /// ends up ordered from the nearest CA to the root. Recursion stops at a certificate whose
        /// Subject string equals its Issuer string, that is, a self-signed root.
        /// </summary>
        private static void GetCaCertificates(X509Certificate2 certificate,
            ref ICollection<X509Certificate2> caCertificates)
        {
            // Lets a caller pass a null collection and still receive a list.
            caCertificates = caCertificates ?? new List<X509Certificate2>();

            // The lookup matches the issuer DN text against subject names. If any issuer is absent
            // from every store, the exception from FindCertificateAcrossCertStore aborts the whole
            // chain build.
            var issuerCert = FindCertificateAcrossCertStore(X509FindType.FindBySubjectDistinguishedName,
                certificate.Issuer);

            caCertificates.Add(issuerCert);

            if (!string.Equals(issuerCert.Subject, issuerCert.Issuer))
            {
                GetCaCertificates(issuerCert, ref caCertificates);
            }
        }

        /// <summary>
        /// Signs page 1 with a CAdES detached signature using SHA-256 and puts a visible stamp at
        /// one of twelve positions chosen by estampa. Any other value uses a fixed horizontal box
        /// at the lower left. The signature embeds certificateChain when given, else only the
        /// signing certificate.
        /// </summary>
        public static byte[] signPdf(X509Certificate2 certficate, byte[] pdfContent, string fieldname, int estampa,
            ICollection<X509Certificate> certificateChain = null)
        {
            PdfReader.unethicalreading = true;
            var reader = new PdfReader(pdfContent.ToArray());

            // Collects the signed document; its bytes are complete only after stamper.Close at the
            // end.
            var output = new MemoryStream();
            // Passing '\0' as the version keeps the source PDF version instead of changing it.
            var stamper = PdfStamper.CreateSignature(reader, output, '\0');

            // appearance
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            // DESCRIPTION mode draws only the text description built from the certificate, with no
            // graphic beside it.
            appearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            // The appearance takes the BouncyCastle form of the certificate, which it reads to
            // build the stamp text.
            appearance.Certificate = DotNetUtilities.FromX509Certificate(certficate);

            // Every position below is measured on page 1 in PDF user space, with the origin at the
            // bottom-left corner.
            Rectangle pagesize = reader.GetPageSize(1);
            float pageWidth = pagesize.Width;
            float pageHeight = pagesize.Height;
            // certificadoLarg (20) is used as the short side and certificadoAltura (150) as the
            // long side. Horizontal stamps are 150 wide by 20 tall, vertical ones 20 wide by 150
            // tall, and both margins are 10.
            const float certificadoLarg = 20;
            const float certificadoAltura = 150;
            const float distPadraoColuna = 10;
            const float distPadraoLinha = 10;

            float posX;
            float posY;
            Rectangle signatureRectangle;

           // Cases 1 to 6 place a horizontal box, 7 to 12 a vertical one, and any other value
           // falls to default. Example on a 595 by 842 page, case 2: posX = 297.5 − 75 = 222.5 and
           // posY = 842 − 20 − 10 = 812, giving a box from 222.5,812 to 372.5,832.
           switch (estampa)
           {
              case 1: //Superior esquerda na horizontal
                    posX = distPadraoLinha;
                    posY = pageHeight - certificadoLarg - distPadraoColuna;                                 
                    signatureRectangle = new Rectangle(posX, posY, posX + certificadoAltura, posY + certificadoLarg);
                    // Normalize orders the corners so that left is below right and bottom is below
                    // top, which the signature field rectangle relies on.
                    signatureRectangle.Normalize();
                    appearance.SetVisibleSignature(signatureRectangle, 1, fieldname);
                    break;


                  case 2: // Superior Central na horizontal
                        posX = pageWidth/2 - certificadoAltura/2;
                        posY = pageHeight - certificadoLarg - distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoAltura, posY + certificadoLarg);
                        signatureRectangle.Normalize();
                        appearance.SetVisibleSignature(signatureRectangle, 1, fieldname);
                        break;

                  case 3: //Superior Direita na horizontal
                        posX = pageWidth - certificadoAltura - distPadraoLinha;
                        posY = pageHeight - certificadoLarg - distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoAltura, posY + certificadoLarg);
                        signatureRectangle.Normalize();
                        appearance.SetVisibleSignature(signatureRectangle, 1, fieldname);
                        break;

                  case 4: //Inferior Esquerda Horizontal
                        posX = distPadraoLinha;
                        posY = distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoAltura, posY + certificadoLarg);
                        signatureRectangle.Normalize();

                        appearance.SetVisibleSignature(signatureRectangle, 1, fieldname);
                        break;

                  case 5: //Inferior Central na Horizontal
                        posX = pageWidth/2 - certificadoAltura/2;
                        posY = distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoAltura, posY + certificadoLarg);
                        signatureRectangle.Normalize();
                        appearance.SetVisibleSignature(signatureRectangle, 1, fieldname);
                        break;

                  case 6: //Inferior Direita Horizontal
                        posX = pageWidth - certificadoAltura - distPadraoLinha;
                        posY = distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoAltura, posY + certificadoLarg);
                        signatureRectangle.Normalize();
                        appearance.SetVisibleSignature(signatureRectangle, 1, fieldname);
                        break;


                  // Vertical boxes go through setVisibleSignatureRotated so the text is laid out
                  // along the 150-unit side and then turned to fit the 20-unit-wide box.
                  case 7: //Superior Esquerda Vertical
                        posX = distPadraoLinha;
                        posY = pageHeight - certificadoAltura - distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoLarg, posY + certificadoAltura);
                        signatureRectangle.Normalize();

                        setVisibleSignatureRotated(stamper, appearance, signatureRectangle, 1, fieldname);
                        break;
                  case 8: //Esquerda Central Vertical
                        posX = distPadraoLinha;
                        posY = pageHeight/2 - certificadoAltura/2;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoLarg, posY + certificadoAltura);
                        signatureRectangle.Normalize();
                        setVisibleSignatureRotated(stamper, appearance, signatureRectangle, 1, fieldname);
                        break;
                  case 9: //Esquerda Inferior Vertical
                        posX = distPadraoLinha;
                        posY = distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoLarg, posY + certificadoAltura);
                        signatureRectangle.Normalize();
                        setVisibleSignatureRotated(stamper, appearance, signatureRectangle, 1, fieldname);
                        break;

                    case 10: //Direita Superior Vertical -
                        posX = pageWidth - certificadoLarg - distPadraoLinha;
                        posY = pageHeight - certificadoAltura - distPadraoColuna;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoLarg, posY + certificadoAltura);
                        signatureRectangle.Normalize();

                        setVisibleSignatureRotated(stamper, appearance, signatureRectangle, 1, fieldname);
                        break;
                    // Example on a 595 by 842 page: posX = 595 − 20 − 10 = 565 and posY = 421 − 75
                    // = 346, giving a box from 565,346 to 585,496 centred on the right edge.
                    case 11: //Direita central Vertical -
                        posX = pageWidth - certificadoLarg - distPadraoLinha;
                        posY = pageHeight/2 - certificadoAltura/2;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoLarg, posY + certificadoAltura);
                        signatureRectangle.Normalize();

                        setVisibleSignatureRotated(stamper, appearance, signatureRectangle, 1, fieldname);
                        break;
                    case 12: //Direita Inferior Vertical
                        posX = pageWidth - certificadoLarg - distPadraoLinha;
                        posY = distPadraoLinha;
                        signatureRectangle = new Rectangle(posX, posY, posX + certificadoLarg, posY + certificadoAltura);
                        signatureRectangle.Normalize();

                        setVisibleSignatureRotated(stamper, appearance, signatureRectangle, 1, fieldname);
                        break;
                    default:
                        // Fixed box from 10,10 to 160,30, which matches case 4 and does not depend
                        // on the page size.
                        signatureRectangle = new Rectangle(10, 10, 160, 30);
                        signatureRectangle.Normalize();
                        appearance.SetVisibleSignature(signatureRectangle, 1, fieldname);
                        break;

                }

            //define container com a assinatura do certificado, utilizando parser para BouncyCastle
            X509CertificateParser cp = new X509CertificateParser();
            // The chain from leaf to root built in AssinaturaPaDES, or only the signing certificate.
            ICollection<X509Certificate> chain = certificateChain ?? new[] {cp.ReadCertificate(certficate.RawData)};

            // Signs with the private key reached through the .NET certificate and a SHA-256
            // digest, so the certificate must carry an accessible private key.
            IExternalSignature signature = new X509Certificate2Signature(certficate, "SHA-256");
            // Adds no CRLs, no OCSP client and no timestamp. An estimated size of 0 lets iText
            // work out the space to reserve, and CADES selects the CAdES detached subfilter.
            MakeSignature.SignDetached(appearance, signature, chain, null, null, null, 0,
                CryptoStandard.CADES);

            appearance.GetRangeStream();
            // Closing the stamper finishes writing the signed file into output, so output must be
            // read only after this call.
            stamper.Close();

            return output.ToArray();
        }

        private static bool IsBase64(string s)
        {
            s = s.Trim();
            return (s.Length%4 == 0) && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);
        }

      /// <summary>
      /// A null cpf skips the CPF check, any non-zero CARequered turns on the issuer check, and
      /// estampa is passed straight to signPdf.
      /// </summary>
      public static byte[] AssinaturaPaDES(string cpf, int CARequered, byte [] pdfToSign, int estampa)
      {
            var store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection col = store.Certificates;
            // With validOnly true, only certificates valid at the current time are offered in the
            // dialog.
            col = col.Find(X509FindType.FindByTimeValid, DateTime.Now, true);

            // Blocks on a Windows selection dialog, so this call needs an interactive session.
            var certificates = X509Certificate2UI.SelectFromCollection(col,
                "Lista de Certificados ",
                "Selecione um certificado para efetuar a assinatura",
                X509SelectionFlag.SingleSelection);
            X509Certificate2 certificate;
            // When nothing was selected, MoveNext returns false and reading Current throws. The
            // catch reports that as the user cancelling.
            try
            {
                var enumerator = certificates.GetEnumerator();
                enumerator.MoveNext();
                certificate = enumerator.Current;
            }
            catch (Exception)
            {
                throw new Exception("Operação cancelada pelo usuário");
            }
            finally
            {
                // The store is closed on every path, including cancellation.
                store.Close();
            }

            //efetua a validação da Autoridade Certificadora ICP-Brasil
            if (CARequered != 0)
            {
                // Example: an issuer of "CN=AC X, O=ICP-Brasil, C=BR" yields "ICP-Brasil" and
                // passes. The comparison is exact and case-sensitive.
                var issuer = ExtractDistinguishedNameAttribute(certificate.Issuer, "O");
                if (issuer != null)
                {
                    if (!issuer.Equals("ICP-Brasil"))
                    {
                        throw new Exception("O certificado selecionado possui uma Autoridade Certificadora inválida");
                    }
                }
                else
                {
                    throw new Exception("Não foi possível recuperar a Autoridade Certificadora do certificado selecionado");
                }
            }

            //efetua a validação do CPF
            if (cpf != null)
            {
                var cn = ExtractDistinguishedNameAttribute(certificate.Subject, "CN");
                if (cn != null)
                {
                    // Expects the CN to be in the form name:CPF. A CN with no ':' does not match.
                    var parts = cn.Split(':');
                    // Example: CN "NAME:12345678900" splits so that parts[1] is "12345678900",
                    // which matches cpf "12345678900". Only surrounding spaces are ignored, so a
                    // cpf written with dots or a dash does not match.
                    if (parts.Length < 2 || !parts[1].Trim().Equals(cpf.Trim()))
                    {
                        throw new Exception(
                            "O CPF do certificado selecionado não corresponde ao CPF informado pela aplicação");
                    }
                }
                else
                {
                    throw new Exception("Não foi possível recuperar o nome (CN) do certificado selecionado");
                }
            }

            ICollection<X509Certificate2> caCertificates = new List<X509Certificate2>();
            // Fails with an exception when any issuer in the chain is missing from the CurrentUser
            // stores.
            GetCaCertificates(certificate, ref caCertificates);

            //BouncyCastle Parser
            X509CertificateParser cp = new X509CertificateParser();

            // signPdf expects the leaf first, followed by issuers nearest-first, which is the
            // order GetCaCertificates produces.
            var chain = new List<X509Certificate> {cp.ReadCertificate(certificate.RawData)}; //add now so it's first
            chain.AddRange(caCertificates.Select(caCert => cp.ReadCertificate(caCert.RawData)));

            // The certificate's serial number string becomes the signature field name.
            return signPdf(certificate, pdfToSign,  certificate.GetSerialNumberString(),  estampa, chain);
        }

        /// <summary>
        /// Splits on ',' and '=' with no quote handling, so a value with a comma or an equals sign
        /// is cut short. A part with no '=' is skipped. Attribute names are compared upper-cased, so
        /// the attribute argument must be given in upper case. Returns null when not found.
        /// </summary>
        private static string ExtractDistinguishedNameAttribute(string distinguishedName, string attribute)
        {
            // Example: "CN=A, O=ICP-Brasil, C=BR" splits into parts, and " O=ICP-Brasil" becomes
            // ["O", "ICP-Brasil"], which returns "ICP-Brasil" for attribute "O".
            foreach (var part in distinguishedName.Split(','))
            {
                var attr = part.Split('=');
                if (attr.Length < 2)
                {
                    continue;
                }
                // Only the first two pieces of the '=' split are used, so anything after a second
                // '=' is dropped.
                var attrName = attr[0].Trim().ToUpper();
                var attrValue = attr[1].Trim();
                if (attrName == attribute)
                {
                    return attrValue;
                }
            }

            return null;
        }

        #region Inner Classes

        private class ExternalBlankSignatureContainer : IExternalSignatureContainer
        {
            private PdfDictionary sigDic;

            public ExternalBlankSignatureContainer(PdfDictionary sigDic)
            {
                this.sigDic = sigDic;
            }

            public ExternalBlankSignatureContainer(PdfName filter, PdfName subFilter)
            {
                sigDic = new PdfDictionary();
                sigDic.Put(PdfName.FILTER, filter);
                sigDic.Put(PdfName.SUBFILTER, subFilter);
            }


            public void ModifySigningDictionary(PdfDictionary signDic)
            {
                signDic.PutAll(sigDic);
            }

            public byte[] Sign(Stream data)
            {
                return new byte[0];
            }
        }


        
        private class MyExternalSignatureContainer : IExternalSignatureContainer
        {
            readonly byte[] signedBytes;

            public MyExternalSignatureContainer(byte[] signedBytes)
            {
                this.signedBytes = signedBytes;
            }

            public byte[] Sign(Stream data)
            {
                return signedBytes;
            }

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
            }
        }

        /// <summary>
        /// Lays the stamp text out on a box with width and height swapped, then rotates it 90
        /// degrees into the real box. Example: for a 20 by 150 pageRect, the text is first laid out
        /// on a 150 by 20 box.
        /// </summary>
        private static void setVisibleSignatureRotated(PdfStamper stamper, PdfSignatureAppearance appearance, Rectangle pageRect,
                                      int page, String fieldName)
        {
            float h = pageRect.Height;
            float w = pageRect.Width;
            float l = pageRect.Left;
            float b = pageRect.Bottom;
            // This temporary rectangle has no field name and is used only so that GetAppearance
            // builds its layers at the swapped size.
            appearance.SetVisibleSignature(new Rectangle(l,  b, l + h, b + w), page, null);
            appearance.GetAppearance(); // don't remove, is needed to get the layers created
            // Switches to the real rectangle and field name, which are the ones the signature
            // field keeps.
            appearance.SetVisibleSignature(new Rectangle(l, b, l + w, b + h), page, fieldName);
            // Resizes the top layer and layer 2 to the real box, because they were created at the
            // swapped size.
            appearance.GetTopLayer().Width = w;
            appearance.GetTopLayer().Height = h;
            PdfTemplate n2 = appearance.GetLayer(2);
            n2.Width = w;
            n2.Height = h;

            // Creates a template at the swapped size and copies layer 2's already generated
            // content stream into it. Reset then empties layer 2 so it holds only the rotated
            // image.
            PdfTemplate frm = PdfTemplate.CreateTemplate(stamper.Writer, h, w);
            ByteBuffer frmBuffer = frm.InternalBuffer;
            // ISO-8859-1 maps each character of the content stream text back to exactly one byte.
            Encoding iso88591 = Encoding.GetEncoding("ISO-8859-1");
            frmBuffer.Append(iso88591.GetBytes(n2.ToString()));
            n2.Reset();

            // Wraps the template as an image at its own swapped size and rotates it 90 degrees so
            // it fills the w by h box. The x offset of -3 moves it slightly left inside layer 2.
            iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(frm);
            img.Interpolation = true;
            img.ScaleAbsolute(h, w);
            img.RotationDegrees = 90;
           
            img.SetAbsolutePosition(-3, 0);
            n2.AddImage(img);

        }

        #endregion


    }
}
