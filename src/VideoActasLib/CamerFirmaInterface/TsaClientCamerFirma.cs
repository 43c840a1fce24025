/*
 * Builds a BouncyCastle time-stamp request for the imprint, posts its DER encoding with optional
 * Basic credentials, and parses the reply. It checks the reply against the request before
 * returning the token. The digest algorithm named in the request is inferred from the imprint's
 * length, because only the bytes are passed in.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;

namespace VideoActasLib.CamerFirmaInterface
{
    /// <summary>
    /// Cliente RFC 3161: pide a la TSA un sello de tiempo sobre la huella recibida y devuelve el
    /// token en DER. Una respuesta rechazada o que no casa con la petición lanza una excepción.
    /// </summary>
    public class TsaClientCamerFirma : ITSAClient
    {
        private readonly string strUrl;
        private readonly string strUsr;
        private readonly string strPass;

        public TsaClientCamerFirma(string url, string user, string password)
        {
            strUrl = url;
            strUsr = user;
            strPass = password;
        }

        public int GetTokenSizeEstimate()
        {
            return 4096;
        }

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator objGen = new TimeStampRequestGenerator();
            // This asks the TSA to embed its certificate, so the token's signature can be checked
            // from the token alone.
            objGen.SetCertReq(true);
            // The nonce is the current UTC tick count, and Validate later requires the reply to
            // carry the same nonce and imprint.
            TimeStampRequest objReq = objGen.Generate(GetDigestOid(imprint.Length), imprint, BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            byte[] bytReq = objReq.GetEncoded();

            HttpWebRequest objHttp = (HttpWebRequest)WebRequest.Create(strUrl);
            objHttp.Method = "POST";
            objHttp.ContentType = "application/timestamp-query";
            objHttp.ContentLength = bytReq.Length;
            if (!string.IsNullOrEmpty(strUsr))
            {
                objHttp.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(strUsr + ":" + strPass));
            }
            using (Stream objReqStream = objHttp.GetRequestStream())
            {
                objReqStream.Write(bytReq, 0, bytReq.Length);
            }

            TimeStampResponse objResp;
            using (HttpWebResponse objHttpResp = (HttpWebResponse)objHttp.GetResponse())
            using (Stream objRespStream = objHttpResp.GetResponseStream())
            {
                objResp = new TimeStampResponse(objRespStream);
            }
            // Validate throws on a token that does not match, or on a granted status with no
            // token. A rejected reply passes with no token and is reported below with the TSA's
            // status and text.
            objResp.Validate(objReq);
            if (objResp.TimeStampToken == null)
            {
                throw new TspException("TSA - Error: sello de tiempo denegado (" + objResp.Status + ") " + objResp.GetStatusString());
            }
            return objResp.TimeStampToken.GetEncoded();
        }

        /// <summary>
        /// 20 bytes gives SHA-1, 48 gives SHA-384 and 64 gives SHA-512; any other length, 32
        /// included, is declared as SHA-256.
        /// </summary>
        private static string GetDigestOid(int iLength)
        {
            switch (iLength)
            {
                case 20:
                    return TspAlgorithms.Sha1;
                case 48:
                    return TspAlgorithms.Sha384;
                case 64:
                    return TspAlgorithms.Sha512;
                default:
                    return TspAlgorithms.Sha256;
            }
        }
    }
}
