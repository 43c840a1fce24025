using Org.BouncyCastle.Ocsp;
using System;

namespace SignVideo
{
    /// <summary>
    /// Revocation checks for certificates: through the VideoActasLib service, or by a direct OCSP
    /// query parsed with Bouncy Castle.
    /// </summary>
    class Revocado
    {
        /// <summary>
        /// The service's integer result is cast straight to OCSPStatus, so both must share the same
        /// numbering; strRet carries the service's message back.
        /// </summary>
        public OCSPStatus ValidarCerAFirma(string strCertPublicb64, ref string strRet)
        {
            return (OCSPStatus)new VideoActasLib.AFirmaInterface.aFirmaValidaCert().ValidaCertificadoAFirma(strCertPublicb64, ref strRet);
        }
        /// <summary>
        /// Converts the .NET certificate to a Bouncy Castle one from its DER bytes, so both
        /// overloads run the same OCSP logic.
        /// </summary>
        public OCSPStatus OCSP_validation(System.Security.Cryptography.X509Certificates.X509Certificate2 X5092Cert, string strUrl, out string respMsg)
        {
            Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate X509ClientCert = cp.ReadCertificate(X5092Cert.RawData);

            return OCSP_validation(X509ClientCert, strUrl, out respMsg);
        }
        /// <summary>
        /// Returns Good, Revoked or Unknown only when the response is signed correctly, answers this
        /// request (its nonce, if it carries one), is current and lists this certificate; every other
        /// outcome gives Invalid. Network and parse errors are not caught here and reach the caller.
        /// </summary>
        public OCSPStatus OCSP_validation(Org.BouncyCastle.X509.X509Certificate X509ClientCert, string strUrlOcsp, out string respMsg)
        {

            // The certificate from GetSubordinatedCert is used as the issuer, both to build the
            // request ID and to check the response signature, so it must be the CA that issued
            // X509ClientCert.
            Org.BouncyCastle.X509.X509Certificate X509SubOClientCert = new CertTools().GetSubordinatedCert(X509ClientCert);
            if (X509SubOClientCert == null)
            {
                respMsg = "Validación OCSP (" + strUrlOcsp + "): No se encuentra el certificado del emisor";
                return OCSPStatus.Invalid;
            }

            OcspReqGenerator gen = new OcspReqGenerator();
            // The request ID holds SHA-1 hashes of the issuer name and key plus the serial number,
            // and the responder matches on these.
            gen.AddRequest(new CertificateID(Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1.Id, X509SubOClientCert, X509ClientCert.SerialNumber));
            // A fresh nonce binds the response to this request, so an old response cannot be replayed.
            byte[] bytNonce = new byte[16];
            new Org.BouncyCastle.Security.SecureRandom().NextBytes(bytNonce);
            Org.BouncyCastle.Asn1.X509.X509ExtensionsGenerator extGen = new Org.BouncyCastle.Asn1.X509.X509ExtensionsGenerator();
            extGen.AddExtension(Org.BouncyCastle.Asn1.Ocsp.OcspObjectIdentifiers.PkixOcspNonce, false, new Org.BouncyCastle.Asn1.DerOctetString(bytNonce));
            gen.SetRequestExtensions(extGen.Generate());

            // Generate Ocsp request
            OcspReq req = gen.Generate();

            // Post data 
            byte[] binaryOcspReq = req.GetEncoded();
            System.Net.HttpWebRequest httpConn = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(strUrlOcsp);

            httpConn.Method = System.Net.WebRequestMethods.Http.Post;
            // OCSP over HTTP POST sends the DER request with this content type.
            httpConn.ContentType = "application/ocsp-request";
            httpConn.ContentLength = binaryOcspReq.Length;

            System.IO.Stream reqStream = httpConn.GetRequestStream();
            reqStream.Write(binaryOcspReq, 0, binaryOcspReq.Length);
            reqStream.Close();

            System.Net.HttpWebResponse httpResp = (System.Net.HttpWebResponse)httpConn.GetResponse();
            System.IO.Stream respStream = httpResp.GetResponseStream();

            OcspResp ocspResp;
            try
            {
                ocspResp = new OcspResp(new System.IO.BufferedStream(respStream));
            }
            finally
            {
                // Sin cerrarla, la conexión sigue ocupada y a partir de la tercera consulta no queda ninguna libre.
                httpResp.Close();
            }
            // Any non-successful responder status, such as malformed request or try later, falls
            // through to Invalid.
            if (ocspResp.Status == OcspRespStatus.Successful)
            {
                // Built exactly like the request ID, so Equals below matches only the entry for
                // this certificate's hash algorithm, issuer hashes and serial.
                CertificateID certIdToLook =
                    new CertificateID(Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1.Id, X509SubOClientCert, X509ClientCert.SerialNumber);
                BasicOcspResp basicResp = (BasicOcspResp)ocspResp.GetResponseObject();

                // The signature is checked before any status is read, so an unsigned or wrongly
                // signed Good never counts.
                if (!IsResponseSignatureValid(basicResp, X509SubOClientCert))
                {
                    respMsg = "Validación OCSP (" + strUrlOcsp + "): La firma de la respuesta OCSP no es válida";
                    return OCSPStatus.Invalid;
                }

                // A responder that echoes the nonce must echo this request's one.
                Org.BouncyCastle.Asn1.Asn1OctetString respNonce = basicResp.GetExtensionValue(Org.BouncyCastle.Asn1.Ocsp.OcspObjectIdentifiers.PkixOcspNonce);
                if (respNonce != null && !Org.BouncyCastle.Utilities.Arrays.AreEqual(respNonce.GetOctets(), new Org.BouncyCastle.Asn1.DerOctetString(bytNonce).GetEncoded()))
                {
                    respMsg = "Validación OCSP (" + strUrlOcsp + "): La respuesta OCSP no corresponde a la petición";
                    return OCSPStatus.Invalid;
                }

                SingleResp[] vResp = basicResp.Responses;

                // A response may hold entries for other certificates; those are skipped, and the
                // first matching entry decides the result.
                foreach (SingleResp singleResp in vResp)
                {
                    CertificateID certID = singleResp.GetCertID();
                    if (certIdToLook.Equals(certID))
                    {
                        // An entry not yet valid or past its next update is stale, with five minutes of clock skew.
                        if (singleResp.ThisUpdate > DateTime.UtcNow.AddMinutes(5) || (singleResp.NextUpdate != null && singleResp.NextUpdate.Value < DateTime.UtcNow.AddMinutes(-5)))
                        {
                            respMsg = "Validación OCSP (" + strUrlOcsp + "): La respuesta OCSP no está vigente";
                            return OCSPStatus.Invalid;
                        }
                        object evalCert = singleResp.GetCertStatus();
                        if (evalCert == Org.BouncyCastle.Ocsp.CertificateStatus.Good)
                        {
                            respMsg = "Validación OCSP (" + strUrlOcsp + "): El certificado es válido";
                            return OCSPStatus.Good;
                        }
                        else
                        {
                            if (evalCert is Org.BouncyCastle.Ocsp.RevokedStatus)
                            {
                                respMsg =
                                    "Validación OCSP (" + strUrlOcsp + "): El certificado ha sido revocado";
                                return OCSPStatus.Revoked;
                            }
                            respMsg =
                                "Validación OCSP (" + strUrlOcsp + "): El estado del certificado desconocido";
                            return OCSPStatus.Unknown;
                        }
                    }
                    else
                    {
                        // Only kept if no entry matches, and even then overwritten after the loop.
                        respMsg = "El estado del certificado no es válido";
                    }
                }
            }

            respMsg = "Estado de la petición OCSP inválido";
            return OCSPStatus.Invalid;
        }

        /// <summary>
        /// Accepts the response if the issuing CA signed it directly, or if a delegated responder
        /// did that the CA issued, that is currently valid and that carries the OCSP-signing
        /// extended key usage.
        /// </summary>
        private static bool IsResponseSignatureValid(BasicOcspResp basicResp, Org.BouncyCastle.X509.X509Certificate issuerCert)
        {
            // A failed or throwing verification with the CA key is not final; delegated responders
            // are tried next.
            try
            {
                if (basicResp.Verify(issuerCert.GetPublicKey()))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // GetCerts gives null when the response carries no certificates; then only the direct
            // CA signature could have passed.
            Org.BouncyCastle.X509.X509Certificate[] responderCerts = basicResp.GetCerts();
            if (responderCerts == null)
            {
                return false;
            }
            foreach (Org.BouncyCastle.X509.X509Certificate responderCert in responderCerts)
            {
                try
                {
                    // Respondedor delegado: emitido por la CA del certificado y autorizado para firmar OCSP
                    responderCert.Verify(issuerCert.GetPublicKey());
                    // CheckValidity throws if the responder certificate is expired or not yet
                    // valid, which skips it.
                    responderCert.CheckValidity();
                    var eku = responderCert.GetExtendedKeyUsage();
                    // A certificate from the same CA without the OCSP-signing purpose cannot vouch
                    // for responses.
                    if (eku == null || !eku.Contains(Org.BouncyCastle.Asn1.X509.KeyPurposeID.id_kp_OCSPSigning))
                    {
                        continue;
                    }
                    if (basicResp.Verify(responderCert.GetPublicKey()))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }
    }
}
