/*
 * Builds a throwaway PKI on disk for the tests: a self-signed CA, certificates it issues with
 * password-protected PFX files, and an OpenSSL-style index.txt recording each issued certificate
 * as valid or revoked. Emitir is the single issuing path; it bumps a shared serial counter and
 * rewrites index.txt from the accumulated lines on every issue. The static helpers produce what
 * the library under test verifies: a detached CMS signature with signing time, a PDF signature
 * added in append mode, and plain PDFs of a given page count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace SignVideo.Tests
{
    /// <summary>A key and certificate of the test CA, with its PKCS#12 file (3DES, as Mono reads it).</summary>
    public class Firmante
    {
        public AsymmetricKeyParameter Key;
        public BcCertificate Cert;
        public BcCertificate[] Chain;
        public string Pfx;
        public const string Password = "clave";
        /// <summary>
        /// Reopens the PFX from disk on every access, so each read gives a new X509Certificate2
        /// loaded with the private key.
        /// </summary>
        public X509Certificate2 X509 => new X509Certificate2(Pfx, Password);
    }

    /// <summary>Test PKI: a CA, the certificates it issues, OpenSSL's index.txt, signing helpers.</summary>
    public class Pki
    {
        private static readonly SecureRandom objRandom = new SecureRandom();
        private readonly string strDir;
        private readonly List<string> lstIndex = new List<string>();
        /// <summary>
        /// Pre-incremented before use, so the CA gets serial 0x1001 and the next certificate
        /// 0x1002.
        /// </summary>
        private int iSerial = 0x1000;
        public readonly Firmante Ca;

        public Pki(string dir, string caName)
        {
            strDir = dir;
            // The CA is valid from two days back until one year ahead, and its certificate and key
            // are written as PEM beside the other files.
            Ca = Emitir(caName, null, DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddYears(1));
            WritePem("ca.pem", Ca.Cert);
            WritePem("ca.key", Ca.Key);
        }

        public string Path(string name)
        {
            return System.IO.Path.Combine(strDir, name);
        }

        /// <summary>Issues a certificate (self-signed when issuer is null) and writes its PFX.</summary>
        public Firmante Emitir(string cn, Firmante issuer, DateTime from, DateTime to, bool bRevocado = false)
        {
            RsaKeyPairGenerator objKpg = new RsaKeyPairGenerator();
            objKpg.Init(new KeyGenerationParameters(objRandom, 2048));
            AsymmetricCipherKeyPair objKp = objKpg.GenerateKeyPair();
            X509Name objName = new X509Name("CN=" + cn + ",O=Actas de pruebas");
            X509V3CertificateGenerator objGen = new X509V3CertificateGenerator();
            BigInteger objSerial = BigInteger.ValueOf(++iSerial);
            objGen.SetSerialNumber(objSerial);
            objGen.SetIssuerDN(issuer == null ? objName : issuer.Cert.SubjectDN);
            objGen.SetSubjectDN(objName);
            objGen.SetNotBefore(from);
            objGen.SetNotAfter(to);
            objGen.SetPublicKey(objKp.Public);
            // Critical basic constraints that mark only self-signed certificates as CAs.
            objGen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(issuer == null));
            Firmante objF = new Firmante { Key = objKp.Private };
            objF.Cert = objGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuer == null ? objKp.Private : issuer.Key));
            // The chain is at most two deep: the issuer's own certificate is added, not the
            // issuer's chain.
            objF.Chain = issuer == null ? new[] { objF.Cert } : new[] { objF.Cert, issuer.Cert };
            // Spaces become underscores, so "Firmante Bueno" is saved as Firmante_Bueno.pfx.
            objF.Pfx = Path(cn.Replace(' ', '_') + ".pfx");
            Pkcs12Store objStore = new Pkcs12StoreBuilder().SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            objStore.SetKeyEntry("firmante", new AsymmetricKeyEntry(objKp.Private), Array.ConvertAll(objF.Chain, c => new X509CertificateEntry(c)));
            using (FileStream objFs = File.Create(objF.Pfx))
            {
                objStore.Save(objFs, Firmante.Password.ToCharArray(), objRandom);
            }
            if (issuer != null)
            {
                // index.txt takes the expiry as UTC yyMMddHHmmss followed by Z, the ASN.1 UTCTime
                // form.
                string strDate = to.ToUniversalTime().ToString("yyMMddHHmmss") + "Z";
                // One tab-separated line per issued certificate: status V or R, expiry, revocation
                // time (one day ago) or empty, serial in upper-case hex padded to four digits, the
                // filename column, then the subject; serial 0x1002 gives 1002.
                lstIndex.Add((bRevocado ? "R\t" : "V\t") + strDate + "\t" + (bRevocado ? DateTime.UtcNow.AddDays(-1).ToString("yyMMddHHmmss") + "Z" : "")
                    + "\t" + objSerial.ToString(16).ToUpperInvariant().PadLeft(4, '0') + "\tunknown\t/CN=" + cn);
                // The whole list is rewritten each time, so the file holds every certificate
                // issued so far except the self-signed CA.
                File.WriteAllLines(Path("index.txt"), lstIndex);
            }
            return objF;
        }

        public void WritePem(string name, object obj)
        {
            using (StreamWriter objW = new StreamWriter(Path(name)))
            {
                new PemWriter(objW).WriteObject(obj);
            }
        }

        /// <summary>A detached CMS signature with a signing time, as CSignVideoFiles makes it.</summary>
        public static byte[] FirmarCms(byte[] content, Firmante f)
        {
            SignedCms objCms = new SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(content), true);
            CmsSigner objSigner = new CmsSigner(f.X509);
            objSigner.SignedAttributes.Add(new Pkcs9SigningTime());
            objCms.ComputeSignature(objSigner);
            return objCms.Encode();
        }

        /// <summary>A PKCS#7 signature in a PDF through the bridge, as CSignPdfFiles makes it.</summary>
        public static void FirmarPdf(string strIn, string strOut, Firmante f, ITSAClient tsaClient)
        {
            using (FileStream objOut = new FileStream(strOut, FileMode.Create))
            {
                // The last argument opens the stamper in append mode, which adds the signature as
                // an incremental update and leaves earlier signatures valid.
                PdfStamper objStamper = PdfStamper.CreateSignature(new PdfReader(strIn), objOut, '\0', null, true);
                PdfSignatureAppearance objApp = objStamper.SignatureAppearance;
                // No private key is handed to iText here; the signature bytes are computed below
                // and written into the reserved contents.
                objApp.SetCrypto(null, f.Chain, null, PdfSignatureAppearance.SELF_SIGNED);
                objApp.SetVisibleSignature(new Rectangle(100, 100, 250, 150), 1, null);
                objApp.CryptoDictionary = new PdfSignature(PdfName.ADOBE_PPKLITE, new PdfName("adbe.pkcs7.detached")) { Date = new PdfDate(objApp.SignDate) };
                // Reserves 30002 characters for /Contents: the 15000-byte buffer below, written as
                // hex, takes 30000 digits plus the two angle brackets.
                objApp.PreClose(new Dictionary<PdfName, int> { { PdfName.CONTENTS, 30002 } });
                MemoryStream objRange = new MemoryStream();
                Stream objData = objApp.GetRangeStream();
                byte[] bytBuf = new byte[8192];
                int n;
                while ((n = objData.Read(bytBuf, 0, bytBuf.Length)) > 0)
                {
                    objRange.Write(bytBuf, 0, n);
                }
                // The digest covers every byte of the file except the reserved /Contents gap,
                // which is what the range stream yields.
                byte[] bytHash = DigestUtilities.CalculateDigest("SHA256", objRange.ToArray());
                PdfPKCS7 objSgn = new PdfPKCS7(f.Key, f.Chain, null, "SHA256", false);
                DateTime dtNow = DateTime.Now;
                // The same dtNow is passed again to GetEncodedPKCS7, so the attributes it rebuilds
                // match the bytes signed here.
                byte[] bytAttr = objSgn.GetAuthenticatedAttributeBytes(bytHash, dtNow, null);
                objSgn.Update(bytAttr, 0, bytAttr.Length);
                // Zero-padded to exactly the reserved size; Array.Copy throws if the encoded
                // signature, time stamp included, is longer than 15000 bytes.
                byte[] bytPadded = new byte[15000];
                byte[] bytSig = objSgn.GetEncodedPKCS7(bytHash, dtNow, tsaClient, null);
                Array.Copy(bytSig, bytPadded, bytSig.Length);
                PdfDictionary objDic = new PdfDictionary();
                objDic.Put(PdfName.CONTENTS, new PdfString(bytPadded).SetHexWriting(true));
                objApp.Close(objDic);
            }
        }

        /// <summary>A PDF of the given number of pages, with an optional page event.</summary>
        public static void EscribirPdf(string path, int pages, IPdfPageEvent pageEvent = null)
        {
            Document objDoc = new Document();
            PdfWriter objWriter = PdfWriter.GetInstance(objDoc, new FileStream(path, FileMode.Create));
            objWriter.PageEvent = pageEvent;
            objDoc.Open();
            for (int i = 1; i <= pages; i++)
            {
                objDoc.Add(new Paragraph("Acta de la sesión, página " + i));
                // Each page ends with NewPage; iText adds no page for an empty one, so the file
                // has exactly the requested page count, as the page-event test asserts.
                objDoc.NewPage();
            }
            objDoc.Close();
        }
    }
}
