/*
 * Signs a PDF with a private key and certificate chain read from a PKCS#12 file: the PKCS#7
 * detached signature is built outside iText and written into a gap reserved in the output file.
 * Each public method follows the same order: license check, key and chain extraction, an optional
 * external revocation check, an expiry check, stamper creation, space reservation with PreClose,
 * SHA-256 hashing of the range stream, encoding, and Close with the padded bytes. The three
 * methods differ in whether a time-stamp client and an OCSP response are embedded, and where the
 * OCSP URL comes from.
 */
using System;
using System.IO;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using iTextSharp.text;
using System.Collections.Generic;

namespace SignVideo
{
    /// <summary>
    /// Holds no state: every method builds its own store, reader, stamper and streams, so the
    /// wrappers can create a new instance for each call.
    /// </summary>
    class CSignPdfFiles
    {
        /* SIGN PKCS7 */
        public bool SignPdfPKCS7(string strPathFileToSign, string strPathFilePfx, string strPassword, string strOutputPath, string strFileNameOfSign, bool bCloseSign, bool bWithSara, ref string strRet)
        {
            // A negative license result ends the call before any file is opened; the license
            // checker may already have put text into strRet, and this message is appended to it.
            if (new CCheckLicense().IsSerialNumberCorrect(ref strRet) < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Zentrix.";
                return false;
            }


            //  OPEN  keystore and name de privateKey
            FileStream fos = new FileStream(strPathFilePfx, FileMode.Open);
            // The PFX password unlocks the store; if the file is missing or the password is wrong,
            // the constructor or Load throws, and this method does not catch it, so the exception
            // reaches the caller.
            Pkcs12Store pk12 = new Pkcs12StoreBuilder().Build(); pk12.Load(fos, strPassword.ToCharArray());
            // The first alias that holds a private key entry is chosen, and the break ignores any
            // later key entries.
            string alias = null;
            foreach (string aliasT in pk12.Aliases)
            {
                if (pk12.IsKeyEntry(aliasT) && pk12.GetKey(aliasT).Key.IsPrivate)
                {
                    alias = aliasT;
                    break;
                }
            }
            // The stream can be closed here because the store has already loaded its entries into
            // memory.
            fos.Close();
            ICipherParameters pk = pk12.GetKey(alias).Key;

            // GET  Certificate chain
            X509CertificateEntry[] ce = pk12.GetCertificateChain(alias);
            // BouncyCastle chain entries are unwrapped into a plain certificate array, the form
            // that both PdfPKCS7 and the appearance take; index 0 is the signer certificate, which
            // the checks below use.
            X509Certificate[] chain = new X509Certificate[ce.Length];
            for (int k = 0; k < ce.Length; ++k)
            {
                chain[k] = ce[k].Certificate;
            }

            // The signer certificate is sent to Revocado as Base64 of its DER encoding; the
            // validator may also write into strRet through the ref argument.
            if (bWithSara)
            {
                //Validate revocation against RED SARA
                OCSPStatus estadoRevocado;
                try
                {
                    estadoRevocado = new Revocado().ValidarCerAFirma(Convert.ToBase64String(chain[0].GetEncoded()), ref strRet);

                }
                catch (Exception Err)
                {
                    // An exception from the validator replaces strRet entirely, so any text the
                    // validator had written is lost.
                    strRet = "SignPdfPKCS7 - ERROR: '" + Err.Message + "' ";
                    return false;
                }
                // Only Invalid and Revoked stop signing, and strRet keeps whatever the validator
                // left in it; any other status, Unknown included, lets signing go on.
                if ((estadoRevocado == OCSPStatus.Invalid) || (estadoRevocado == OCSPStatus.Revoked))
                {
                    return false;
                }
            }

            // check validy  Certificate 
            if (new CertTools().ExpirationCheck(chain[0].NotAfter, chain[0].NotBefore))
            {
                // ExpirationCheck gets the end and start of the validity period, and a true result
                // counts as expired.
                strRet = "Certificado caducado";
                return false;
            }

            // reader and stamper
            PdfReader reader = new PdfReader(strPathFileToSign);
            // The output path is strOutputPath and strFileNameOfSign joined by a backslash;
            // FileMode.Create replaces any file already there.
            FileStream fout = new FileStream(strOutputPath + @"\" + strFileNameOfSign, FileMode.Create);
            // With bCloseSign true, the stamper rewrites the whole document, which invalidates any
            // earlier signatures; otherwise the append flag writes an incremental update, so
            // existing signatures survive and more can be added later. Passing '\0' keeps the
            // source PDF version.
            PdfStamper stamper;

            // use the other variant if you want to keep
            // the document open for further signatures.
            if (bCloseSign)
                stamper = PdfStamper.CreateSignature(reader, fout, '\0');
            else
                stamper = PdfStamper.CreateSignature(reader, fout, '\0', null, true);

            //Appereance
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            // No private key goes to iText, because PdfPKCS7 builds the signature bytes below;
            // SetCrypto only receives the chain for the appearance.
            appearance.SetCrypto(null, chain, null, PdfSignatureAppearance.SELF_SIGNED);

            // The visible box runs from (100,100) to (250,150) on page 1, which is 150 by 50
            // points; a null field name lets iText choose the name.
            appearance.SetVisibleSignature(new Rectangle(100, 100, 250, 150), 1, null);

            //dictionary
            appearance.CryptoDictionary = new PdfSignature(PdfName.ADOBE_PPKLITE, new PdfName("adbe.pkcs7.detached"))    // adbe.pkcs7.detached-> SHA256 d
            {
                Reason = "ACTA DIGITAL",
                Location = appearance.Location,
                Contact = appearance.Contact,
                Date = new PdfDate(appearance.SignDate) // time-stamp
            };

            // preclose
            int estimatedSize = 15000;
            // PreClose writes the file with a hole for /Contents, sized in hex characters: 15000
            // signature bytes need 30000 digits plus 2 for the angle brackets, 30002 in all. The
            // range stream and the final Close depend on this reservation.
            appearance.PreClose(new Dictionary<PdfName, int> { { PdfName.CONTENTS, (estimatedSize * 2) + 2 } });

            // sign pkcs7
            PdfPKCS7 sgn = new PdfPKCS7(pk, chain, null, "SHA256", false);

            // digest
            IDigest messageDigest = DigestUtilities.GetDigest("SHA256");
            // The range stream yields every output byte except the reserved gap; it is fed to
            // SHA-256 in 8192-byte chunks, and only the n bytes actually read from each chunk are
            // used.
            Stream data = appearance.GetRangeStream();
            byte[] buf = new byte[8192];
            int n;
            while ((n = data.Read(buf, 0, buf.Length)) > 0)
            {
                messageDigest.BlockUpdate(buf, 0, n);
            }
            // DoFinal writes the 32-byte SHA-256 digest of the document ranges.
            byte[] hash = new byte[messageDigest.GetDigestSize()];
            messageDigest.DoFinal(hash, 0);

            // Here there is no TSA client and no OCSP response, so the signature carries neither a
            // time-stamp token nor embedded revocation data; signingTime is the local clock.
            DateTime signingTime = DateTime.Now;             // time-stamping   
             ITSAClient tsaClient = null;
            byte[] ocsp = null;
            // The private key signs the authenticated attributes built from the hash, the time and
            // the OCSP bytes, so Update must run before encoding. GetEncodedPKCS7 must then
            // receive the same three values, or its attributes will not match the ones that were
            // signed.
            byte[] authenticatedAttributeBytes = sgn.GetAuthenticatedAttributeBytes(hash, signingTime, ocsp);
            sgn.Update(authenticatedAttributeBytes, 0, authenticatedAttributeBytes.Length);

            byte[] encodedSignature;
            try
            {
                // If encoding fails, the output stream and the reader are closed, and the method
                // returns false with the library message in strRet.
                encodedSignature = sgn.GetEncodedPKCS7(hash, signingTime, tsaClient, ocsp);
            }
            catch (Exception Err)
            {
                strRet = " SignPdfPKCS7 - Error:  " + Err.Message;
                fout.Close();
                reader.Close();
                return false;
            }

            // An encoded signature longer than the 15000 reserved bytes cannot fit in the gap, so
            // this throws.
            if (estimatedSize < encodedSignature.Length)
                throw new Exception("Not enough space");
            // Shorter signatures are zero-padded to exactly 15000 bytes so that the hex string
            // fills the whole gap; for example, a 6000-byte signature leaves 9000 trailing zero
            // bytes.
            byte[] paddedSig = new byte[estimatedSize];
            Array.Copy(encodedSignature, 0, paddedSig, 0, encodedSignature.Length);

            //  signing             
            PdfDictionary dic2 = new PdfDictionary();
            // Hex writing turns the 15000 bytes into the 30000 digits that PreClose reserved.
            dic2.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));
            // Close writes the hex contents into the gap and completes the signed file.
            appearance.Close(dic2);
            return true;
        }

        /* SIGN PKCS7 */
        public bool TsaAndSignPKCS7(string strTsaUrl, string strTsaUsr, string strTsaPass, string strPathFileToSign, string strPathFilePfx, string strPassword, string strOutputPath, string strFileNameOfSign, bool bCloseSign, bool bWithSara, ref string strRet)
        {
            // Same order as SignPdfPKCS7, but there is no SetVisibleSignature call, a time-stamp
            // client is passed to encoding, and an OCSP response is requested from a URL read from
            // the certificates.
            if (new CCheckLicense().IsSerialNumberCorrect(ref strRet) < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Zentrix.";
                return false;
            }


            //  OPEN  keystore and name de privateKey
            FileStream fos = new FileStream(strPathFilePfx, FileMode.Open);
            Pkcs12Store pk12 = new Pkcs12StoreBuilder().Build(); pk12.Load(fos, strPassword.ToCharArray());
            string alias = null;
            foreach (string aliasT in pk12.Aliases)
            {
                if (pk12.IsKeyEntry(aliasT) && pk12.GetKey(aliasT).Key.IsPrivate)
                {
                    alias = aliasT;
                    break;
                }
            }
            fos.Close();
            ICipherParameters pk = pk12.GetKey(alias).Key;

            // GET  Certificate chain
            X509CertificateEntry[] ce = pk12.GetCertificateChain(alias);
            X509Certificate[] chain = new X509Certificate[ce.Length];
            for (int k = 0; k < ce.Length; ++k)
            {
                chain[k] = ce[k].Certificate;
            }

            if (bWithSara)
            {
                //Validate revocation against RED SARA
                OCSPStatus estadoRevocado;
                try
                {
                    estadoRevocado = new Revocado().ValidarCerAFirma(Convert.ToBase64String(chain[0].GetEncoded()), ref strRet);

                }
                catch (Exception Err)
                {
                    strRet = "SignPdfPKCS7 - ERROR: '" + Err.Message + "' ";
                    return false;
                }

                if ((estadoRevocado == OCSPStatus.Invalid) || (estadoRevocado == OCSPStatus.Revoked))
                {
                    return false;
                }
            }

            // check validy  Certificate 
            if (new CertTools().ExpirationCheck(chain[0].NotAfter, chain[0].NotBefore))
            {
                strRet = "Certificado caducado";
                return false;
            }

            //Tsa Request
            ITSAClient tsaClient = new VideoActasLib.CamerFirmaInterface.TsaClientCamerFirma(strTsaUrl, strTsaUsr, strTsaPass);

            // reader and stamper
            PdfReader reader = new PdfReader(strPathFileToSign);
            FileStream fout = new FileStream(strOutputPath + @"\" + strFileNameOfSign, FileMode.Create);
            PdfStamper stamper;

            // use the other variant if you want to keep
            // the document open for further signatures.
            if (bCloseSign)
                stamper = PdfStamper.CreateSignature(reader, fout, '\0');
            else
                stamper = PdfStamper.CreateSignature(reader, fout, '\0', null, true);

            //Appereance
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            appearance.SetCrypto(null, chain, null, PdfSignatureAppearance.SELF_SIGNED);

            //dictionary
            appearance.CryptoDictionary = new PdfSignature(PdfName.ADOBE_PPKLITE, new PdfName("adbe.pkcs7.detached"))    // adbe.pkcs7.detached-> SHA256 d
            {
                Reason = "ACTA DIGITAL",
                Location = appearance.Location,
                Contact = appearance.Contact,
                Date = new PdfDate(appearance.SignDate) // time-stamping will occur here
            };

            // preclose
            int estimatedSize = 15000;
            appearance.PreClose(new Dictionary<PdfName, int> { { PdfName.CONTENTS, (estimatedSize * 2) + 2 } });

            // sign pkcs7
            PdfPKCS7 sgn = new PdfPKCS7(pk, chain, null, "SHA256", false);

            // digest
            IDigest messageDigest = DigestUtilities.GetDigest("SHA256");
            Stream data = appearance.GetRangeStream();
            byte[] buf = new byte[8192];
            int n;
            while ((n = data.Read(buf, 0, buf.Length)) > 0)
            {
                messageDigest.BlockUpdate(buf, 0, n);
            }
            byte[] hash = new byte[messageDigest.GetDigestSize()];
            messageDigest.DoFinal(hash, 0);

            //IOcspClient Parametros  
            DateTime signingTime = DateTime.Now;             // time-stamping      
            byte[] ocsp = null;

            // When the chain has an issuer, chain[1] serves as the issuer in the OCSP request and
            // the signer certificate supplies the responder URL; if that certificate names no URL,
            // ocsp stays null and the signature is built without it.
            if (chain.Length >= 2)
            {
                string url = PdfPKCS7.GetOCSPURL(chain[0]);
                if (url != null && url.Length > 0)
                    ocsp = new OcspClientBouncyCastle().GetEncoded(chain[0], chain[1], url);
            }
            else
            {
                // A single-certificate chain has no issuer, so CertTools looks one up; the URL
                // comes from the issuer only when the signer's URL is null, so an empty URL from
                // the signer leaves ocsp null.
                X509Certificate subordinate = new CertTools().GetSubordinatedCert(chain[0]);

                string url = PdfPKCS7.GetOCSPURL(chain[0]);
                if (url == null && subordinate != null)
                    url = PdfPKCS7.GetOCSPURL(subordinate);

                if (url != null && url.Length > 0)
                    ocsp = new OcspClientBouncyCastle().GetEncoded(chain[0], subordinate, url);

            }

            byte[] authenticatedAttributeBytes = sgn.GetAuthenticatedAttributeBytes(hash, signingTime, ocsp);
            sgn.Update(authenticatedAttributeBytes, 0, authenticatedAttributeBytes.Length);

            byte[] encodedSignature;
            try
            {
                // The TSA client is passed here, so encoding also obtains a time-stamp token; a
                // failure from the TSA surfaces through the catch below.
                encodedSignature = sgn.GetEncodedPKCS7(hash, signingTime, tsaClient, ocsp);
            }
            catch (Exception Err)
            {
                strRet = "TsaAndSignPKCS7 - Error: " + Err.Message ;
                fout.Close();
                reader.Close();
                return false;
            }

            if (estimatedSize < encodedSignature.Length)
                throw new Exception("Not enough space");
            byte[] paddedSig = new byte[estimatedSize];
            Array.Copy(encodedSignature, 0, paddedSig, 0, encodedSignature.Length);

            //  signing             
            PdfDictionary dic2 = new PdfDictionary();
            dic2.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));
            appearance.Close(dic2);
            return true;
        }

        /* TSA AND SIGN PKCS7 */
        public bool TsaAndSignPKCS7(string strTsaUrl, string strTsaUsr, string strTsaPass,string strUrlOcsp, string strPathFileToSign, string strPathFilePfx, string strPassword, string strOutputPath, string strFileNameOfSign, bool bCloseSign, bool bWithSara, ref string strRet)
        {
            // Check Licence Number
            if (new CCheckLicense().IsSerialNumberCorrect(ref strRet) < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Zentrix.";
                return false;
            }


            //  OPEN  keystore and name de privateKey
            FileStream fos = new FileStream(strPathFilePfx, FileMode.Open);
            Pkcs12Store pk12 = new Pkcs12StoreBuilder().Build(); pk12.Load(fos, strPassword.ToCharArray());
            string alias = null;
            foreach (string aliasT in pk12.Aliases)
            {
                if (pk12.IsKeyEntry(aliasT) && pk12.GetKey(aliasT).Key.IsPrivate)
                {
                    alias = aliasT;
                    break;
                }
            }
            fos.Close();
            ICipherParameters pk = pk12.GetKey(alias).Key;

            // GET  Certificate chain
            X509CertificateEntry[] ce = pk12.GetCertificateChain(alias);
            X509Certificate[] chain = new X509Certificate[ce.Length];
            for (int k = 0; k < ce.Length; ++k)
            {
                chain[k] = ce[k].Certificate;
            }

            if (bWithSara)
            {
                //Validate revocation against RED SARA
                OCSPStatus estadoRevocado;
                try
                {
                    estadoRevocado = new Revocado().ValidarCerAFirma(Convert.ToBase64String(chain[0].GetEncoded()), ref strRet);

                }
                catch (Exception Err)
                {
                    strRet = "SignPdfPKCS7 - ERROR: '" + Err.Message + "' ";
                    return false;
                }

                if ((estadoRevocado == OCSPStatus.Invalid) || (estadoRevocado == OCSPStatus.Revoked))
                {
                    return false;
                }
            }

            // check validy  Certificate 
            if (new CertTools().ExpirationCheck(chain[0].NotAfter, chain[0].NotBefore))
            {
                strRet = "Certificado caducado";
                return false;
            }

            //Tsa Request
            ITSAClient tsaClient = new VideoActasLib.CamerFirmaInterface.TsaClientCamerFirma(strTsaUrl, strTsaUsr, strTsaPass);

            // reader and stamper
            PdfReader reader = new PdfReader(strPathFileToSign);
            FileStream fout = new FileStream(strOutputPath + @"\" + strFileNameOfSign, FileMode.Create);
            PdfStamper stamper;

            // use the other variant if you want to keep
            // the document open for further signatures.
            if (bCloseSign)
                stamper = PdfStamper.CreateSignature(reader, fout, '\0');
            else
                stamper = PdfStamper.CreateSignature(reader, fout, '\0', null, true);

            //Appereance
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            appearance.SetCrypto(null, chain, null, PdfSignatureAppearance.SELF_SIGNED);

            //dictionary
            appearance.CryptoDictionary = new PdfSignature(PdfName.ADOBE_PPKLITE, new PdfName("adbe.pkcs7.detached"))    // adbe.pkcs7.detached-> SHA256 d
            {
                Reason = "ACTA DIGITAL",
                Location = appearance.Location,
                Contact = appearance.Contact,
                Date = new PdfDate(appearance.SignDate) // time-stamping will occur here
            };

            // preclose
            int estimatedSize = 15000;
            appearance.PreClose(new Dictionary<PdfName, int> { { PdfName.CONTENTS, (estimatedSize * 2) + 2 } });

            // sign pkcs7
            PdfPKCS7 sgn = new PdfPKCS7(pk, chain, null, "SHA256", false);

            // digest
            IDigest messageDigest = DigestUtilities.GetDigest("SHA256");
            Stream data = appearance.GetRangeStream();
            byte[] buf = new byte[8192];
            int n;
            while ((n = data.Read(buf, 0, buf.Length)) > 0)
            {
                messageDigest.BlockUpdate(buf, 0, n);
            }
            byte[] hash = new byte[messageDigest.GetDigestSize()];
            messageDigest.DoFinal(hash, 0);

            //IOcspClient Parametros  
            DateTime signingTime = DateTime.Now;             // time-stamping      
            byte[] ocsp = null;

            // Unlike the previous overload, the responder URL is the caller's strUrlOcsp, not one
            // read from the certificates; with a single certificate and no issuer found, ocsp
            // stays null.
            if (chain.Length >= 2)
            {              
                    ocsp = new OcspClientBouncyCastle().GetEncoded(chain[0], chain[1], strUrlOcsp);
            }
            else
            {
                X509Certificate subordinate = new CertTools().GetSubordinatedCert(chain[0]);
                if (subordinate != null)
                    ocsp = new OcspClientBouncyCastle().GetEncoded(chain[0], subordinate, strUrlOcsp);

            }

            byte[] authenticatedAttributeBytes = sgn.GetAuthenticatedAttributeBytes(hash, signingTime, ocsp);
            sgn.Update(authenticatedAttributeBytes, 0, authenticatedAttributeBytes.Length);

            byte[] encodedSignature;
            try
            {
                encodedSignature = sgn.GetEncodedPKCS7(hash, signingTime, tsaClient, ocsp);
            }
            catch (Exception Err)
            {
                strRet = "TsaAndSignPKCS7 - Error: " + Err.Message;
                fout.Close();
                reader.Close();
                return false;
            }

            if (estimatedSize < encodedSignature.Length)
                throw new Exception("Not enough space");
            byte[] paddedSig = new byte[estimatedSize];
            Array.Copy(encodedSignature, 0, paddedSig, 0, encodedSignature.Length);

            //  signing             
            PdfDictionary dic2 = new PdfDictionary();
            dic2.Put(PdfName.CONTENTS, new PdfString(paddedSig).SetHexWriting(true));
            appearance.Close(dic2);
            return true;
        }

        /// <summary>
        /// Inserts "_salida" before the last dot: "acta.v2.pdf" gives index 7, so the result is
        /// "acta.v2" + "_salida" + ".pdf". With no dot in the name, the index is -1 and Substring
        /// throws.
        /// </summary>
        private string GenerarFicheroPDFSalida(string nombreFicheroOriginal)
        {
            //como nombre de fichero de salida, el original con sufijo "_salida"
            int posicion = nombreFicheroOriginal.LastIndexOf(".");
            String nombreFicheroSalida = nombreFicheroOriginal.Substring(0, posicion) + "_salida" + nombreFicheroOriginal.Substring(posicion);
            return nombreFicheroSalida;
        }
        /// <summary>
        /// Writes in blocks of at most 4096 bytes; for example, 10000 bytes go out as 4096, 4096
        /// and 1808. An empty array still runs the loop once with a zero-length write, and the
        /// finally closes the stream whether or not a write fails.
        /// </summary>
        private void GrabarBytes(String nombreFichero, byte[] bytes)
        {
            FileStream fs = new FileStream(nombreFichero, FileMode.Create, FileAccess.Write);

            int pos = 0;
            int len = bytes.Length;
            try
            {
                do
                {
                    int blocksize = len - pos;
                    if (blocksize > 4096)
                        blocksize = 4096;
                    fs.Write(bytes, pos, blocksize);
                    pos = pos + blocksize;
                } while (pos < len);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                fs.Close();
            }
        }

    }
}
