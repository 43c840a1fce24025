/*
 * Validates a citizen's certificate against the @Firma web service and maps the reply to an
 * AFirmaStatus. ValidaCertificadoAFirma first loads settings from an XML file through
 * GetConfiguracion and then loads the server certificate file named in those settings. It builds a
 * ValidarCertificado request with the Base64 certificate embedded in CDATA and calls the service
 * over HTTPS with a username token. The two-argument GetRespuestaDeAFirma reduces the reply to an
 * estado code or an Excepcion code, and a switch turns that string into the status. The server
 * certificate sits in a static field so the static TLS callback can compare the peer certificate
 * against it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Microsoft.Web.Services3.Security.Tokens;

namespace VideoActasLib.AFirmaInterface
{
    /// <summary>
    /// Each call to ValidaCertificadoAFirma overwrites the instance fields, so they reflect only
    /// the most recent validation.
    /// </summary>
    internal class aFirmaValidaCert
    {
        /// <summary>
        /// Holds the full request XML of the latest call, with the certificate already substituted
        /// for the placeholder.
        /// </summary>
        public string peticion = string.Empty;
        private string APLICACION = "";
        /// <summary>
        /// Sent unchanged as modoValidacion in every request, just as OBTENER_INFO is sent as
        /// obtenerInfo.
        /// </summary>
        private static string MODO = "2";
        private static string OBTENER_INFO = "false";
        private string IP_AFIRMA = string.Empty;
        private string RUTA_CERTIFICADO_AFIRMA  = string.Empty;
        private ConfigAFirmaIfc.config confAFirma;
        private RespValidaCertAFirma.mensajeSalida menSalida;
        /// <summary>
        /// Static so that the static ValidateServerCertificate can read it. It is shared by all
        /// instances and replaced on every call that finds the certificate file.
        /// </summary>
        private static X509Certificate2 CERTIFICADO_SERVIDOR;

        /// <summary>
        /// Esta función realiza la validación del certificado del ciudadano.
        /// </summary>
        /// <param name="CERTIFICADO">Certificado del ciudadano en cadena Base64.</param>
        /// <param name="strOut">Cadena de respuesta del componente @Firma de validación.</param>
        /// <returns>
        /// -1 => Error ********************************************************
        /// 0 => Good - Certificado correcto.
        /// 1 => Invalid - Certificado revocado o caducado.
        /// 2 => Unknown - No se puede saber el estado siendo invalido en ese caso el certificado.
        /// 3 => Revocado
        /// </returns>
        public AFirmaStatus ValidaCertificadoAFirma(string CERTIFICADO, ref string strOut)
        {
            // The relative path resolves against the process's current working directory.
            if (!GetConfiguracion(".//ConfigAFirmaIfc.xml"))
            {
                strOut = "No se encontró el fichero de configuración o tiene un formato erróneo.";
                return AFirmaStatus.Error;
            }

            APLICACION = confAFirma.APLICACION;
            RUTA_CERTIFICADO_AFIRMA = confAFirma.RUTA_CERTIFICADO_AFIRMA;
            IP_AFIRMA = confAFirma.IP_AFIRMA;
            // Without the server certificate file no request is sent, and the method falls through
            // to the final Error return.
            if (File.Exists(RUTA_CERTIFICADO_AFIRMA))
            {
                CERTIFICADO_SERVIDOR = new X509Certificate2(RUTA_CERTIFICADO_AFIRMA);
                peticion = "<?xml version=\"1.0\" encoding=\"UTF-8\"?> <mensajeEntrada xmlns=\"https://afirmaws/ws/validacion\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:SchemaLocation=\"https://localhost/afirmaws/xsd/mvalidacion/ws.xsd\">" +
                            "<peticion>ValidarCertificado</peticion>" + 
                            "<versionMsg>1.0</versionMsg>" + 
                            "<parametros>" + 
                                "<idAplicacion>" + APLICACION + "</idAplicacion>" + 
                                "<certificado><![CDATA[__CERTIFICADO__]]></certificado>" +
                                "<modoValidacion>" + MODO + "</modoValidacion>" + 
                                "<obtenerInfo>" + OBTENER_INFO + "</obtenerInfo>" + 
                            "</parametros>" +
                            "</mensajeEntrada>";

                SignatureFramework.AfirmaExampleSoapClient.ValidarCertificadoWS respValCert = new SignatureFramework.AfirmaExampleSoapClient.ValidarCertificadoWS("https://" + confAFirma.IP_AFIRMA + "/afirmaws/services/ValidarCertificado");

                // Any "]]>" inside the value is split into "]]]]><![CDATA[>" so it cannot end the
                // CDATA section early. For example, "a]]>b" becomes "a]]]]><![CDATA[>b", which a
                // parser reads back as "a]]>b". A null certificate makes Replace remove the
                // placeholder, leaving an empty certificado element.
                peticion = peticion.Replace("__CERTIFICADO__", CERTIFICADO == null ? CERTIFICADO : CERTIFICADO.Replace("]]>", "]]]]><![CDATA[>"));

                // The callback is registered process-wide through ServicePointManager, so it
                // applies to every later HTTPS connection in the process, not only this call.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                string strXML = string.Empty;

                try
                {
                    // The password travels as plain text in the WS-Security username token. Any
                    // transport or SOAP fault lands in the catch and is reported as Error with the
                    // exception message.
                    strXML = respValCert.ValidarCertificadoUsername(peticion, confAFirma.USUARIO, confAFirma.CONTRASENA, PasswordOption.SendPlainText);
                }
                catch (Exception exc)
                {
                    strOut = "@Firma - Error: " + exc.Message;
                    return AFirmaStatus.Error;
                }

                // The helper writes a description into strOut, but the next line replaces it with
                // the raw response, so past this point callers always receive the reply text.
                string respAFirma = GetRespuestaDeAFirma(strXML, ref strOut);
                strOut = strXML;
                if (respAFirma.CompareTo("ERROR") == 0)
                {
                    return AFirmaStatus.Error;
                }
                
                // Only "0" to "3" map to a specific status. Any other code, such as a codigoError
                // taken from an Excepcion element, becomes Error.
                switch (respAFirma)
                {
                    case "0":
                        return AFirmaStatus.Good;
                    case "1":
                        return AFirmaStatus.Invalid;
                    case "2":
                        return AFirmaStatus.Unknown;
                    case "3":
                        return AFirmaStatus.Revoked;
                    default:
                        return AFirmaStatus.Error;
                }
                
            }
            //No se encontró el Certificado de @Firma.
            strOut = "No se encontró el Certificado de @Firma para las comunicaciones seguras.";
            return AFirmaStatus.Error;
        }
        
        /// <summary>
        /// Accepts the peer when the platform reports no TLS policy errors and no certificate has
        /// been loaded. Otherwise the peer is accepted only if its SHA-1 hash string equals that of
        /// the loaded certificate, so a matching certificate is accepted despite chain or name
        /// errors.
        /// </summary>
        protected static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None && CERTIFICADO_SERVIDOR==null)
            {
                return true;
            }
            else
            {
                return certificate.GetCertHashString().Equals(CERTIFICADO_SERVIDOR.GetCertHashString());
            }
        }
        /// <summary>
        /// Función que lee los ajustes de la configuración para esta interfaz de @Firma.
        /// </summary>
        /// <param name="strOrigenXml">Ruta del fichero de configuración.</param>
        /// <returns></returns>
        private bool GetConfiguracion(string strOrigenXml)
        {
            // Stays false on any failure, including a missing file or XML that does not match the
            // config root element.
            bool bRet = false;
            TextReader txtReader = null;
            try
            {
                confAFirma = null;
                // Expects a root config element with unqualified child elements APLICACION,
                // IP_AFIRMA, RUTA_CERTIFICADO_AFIRMA, USUARIO and CONTRASENA. Any missing child
                // leaves the matching property null.
                XmlSerializer vSerializador = new XmlSerializer(typeof(ConfigAFirmaIfc.config));
                txtReader = new StreamReader(strOrigenXml, Encoding.GetEncoding("utf-8"));
                
                confAFirma = (ConfigAFirmaIfc.config)vSerializador.Deserialize(txtReader);
                if (confAFirma != null) 
                    bRet = true;
            }
            catch (Exception exc)
            {
                bRet = false;
                strOrigenXml = exc.Message;
            }
            finally 
            {
                // Closing in finally releases the file handle even when deserialization throws.
                if (txtReader != null)
                {
                    txtReader.Close();
                }
            }
            return bRet;
        }

        /// <summary>
        /// Realiza el tratamiento a la respuesta de @Firma para saber si el certificado es correcto o no.
        /// </summary>
        /// <param name="strOrigenXml">Respuesta de Afirma.</param>
        /// <param name="strDescripcion">Descripción de la respuesta.</param>
        /// <returns></returns>
        private string GetRespuestaDeAFirma(string strOrigenXml, ref string strDescripcion)
        {
            string respuesta = string.Empty;
            // Anything that does not begin with the XML declaration, such as a plain-text error
            // page, is passed back as the description together with the "ERROR" marker.
            if (strOrigenXml.Substring(0, 5).CompareTo("<?xml") != 0)
            {
                strDescripcion = strOrigenXml;
                return "ERROR";
            }

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the response are not
            // fetched during loading.
            xmlDoc.XmlResolver = null;
            TextReader txtReader = new StringReader(strOrigenXml);
            XmlNodeList xmlNoLResp = null;
            try
            {
                xmlDoc.Load(txtReader);
                //Consigo el nodo de respuesta.
                xmlNoLResp = ((XmlElement)(xmlDoc.GetElementsByTagName("mensajeSalida")[0])).GetElementsByTagName("respuesta");
                XmlNodeList xmlRes = ((XmlElement)(xmlNoLResp[0])).GetElementsByTagName("ResultadoProcesamiento");


                // The code comes from ValidacionEstado/estado and the text from descEstado. If any
                // of these is absent, the indexer yields null and the next call throws, which
                // sends control to the catch.
                XmlNodeList xmlEstado = ((XmlElement)(xmlNoLResp[0])).GetElementsByTagName("ValidacionEstado");
                XmlNodeList xmlEstado1 = ((XmlElement)(xmlEstado[0])).GetElementsByTagName("estado");
                XmlNodeList xmlEstado2 = ((XmlElement)(xmlEstado[0])).GetElementsByTagName("descEstado");
                respuesta = xmlEstado1[0].InnerText;

                strDescripcion = xmlEstado2[0].InnerText;
            }
            catch (Exception)
            {
                // Sin nodo respuesta ni Excepcion la respuesta no se puede leer.
                if (xmlNoLResp == null || xmlNoLResp.Count == 0 || ((XmlElement)(xmlNoLResp[0])).GetElementsByTagName("Excepcion").Count == 0)
                {
                    return "ERROR";
                }
                XmlNodeList xmlErrores = ((XmlElement)(xmlNoLResp[0])).GetElementsByTagName("Excepcion");
                XmlNodeList xmlCodError = ((XmlElement)(xmlErrores[0])).GetElementsByTagName("codigoError");
                XmlNodeList xmlDescripcion = ((XmlElement)(xmlErrores[0])).GetElementsByTagName("descripcion");
                // The service's codigoError becomes the return value in place of an estado code.
                respuesta = xmlCodError[0].InnerText;
                strDescripcion = xmlDescripcion[0].InnerText;
            }
            return respuesta;
        }

        /// <summary>
        /// Realiza el tratamiento a la respuesta de @Firma para saber si el certificado es correcto o no.
        /// </summary>
        /// <param name="strOrigenXml">Respuesta de Afirma.</param>
        /// <returns></returns>
        private bool GetRespuestaDeAFirma(string strOrigenXml)
        {
            bool bRet = false;
            TextReader txtReader = null;
            try
            {
                // Cleared first so that a failed deserialization leaves menSalida null rather than
                // holding an earlier reply.
                menSalida = null;
                XmlSerializer vSerializador = new XmlSerializer(typeof(RespValidaCertAFirma.mensajeSalida));
                txtReader = new StringReader(strOrigenXml);
                
                menSalida = (RespValidaCertAFirma.mensajeSalida)vSerializador.Deserialize(txtReader);
                if (confAFirma != null) 
                    bRet = true;
            }
            catch (Exception exc)
            {
                bRet = false;
                strOrigenXml = exc.Message;
            }
            finally 
            {
                if (txtReader != null)
                {
                    txtReader.Close();
                }
            }
            return bRet;
        }
    }
}
