/*
 * Builds the envelope by string concatenation, posts it to the URL given at construction and turns
 * the reply into a string or an exception. Each call opens its own connection and keeps no state
 * beyond the URL. An HTTP error reply is parsed only when its body mentions a fault, so the fault
 * text reaches the caller instead of the bare HTTP error.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using Microsoft.Web.Services3.Security.Tokens;

namespace SignatureFramework.AfirmaExampleSoapClient
{
    /// <summary>
    /// Cliente SOAP 1.1 de la operación ValidarCertificado de @firma, con un UsernameToken de
    /// WS-Security en la cabecera. Devuelve el XML de respuesta (mensajeSalida); un SOAP fault o un
    /// error HTTP lanzan una excepción.
    /// </summary>
    public class ValidarCertificadoWS
    {
        private const string SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string WSSE_NS = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string PASSWORD_TEXT = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";
        private readonly string strUrl;

        public ValidarCertificadoWS(string url)
        {
            strUrl = url;
        }

        public string ValidarCertificadoUsername(string peticion, string usuario, string contrasena, PasswordOption opcion)
        {
            // SecurityElement.Escape turns <, >, &, " and ' into entities, so the request XML
            // travels as escaped text inside arg0 rather than as child elements, and the password
            // goes in clear as PasswordText.
            string strSoap = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<soapenv:Envelope xmlns:soapenv=\"" + SOAP_NS + "\">" +
                "<soapenv:Header><wsse:Security xmlns:wsse=\"" + WSSE_NS + "\" soapenv:mustUnderstand=\"1\"><wsse:UsernameToken>" +
                "<wsse:Username>" + SecurityElement.Escape(usuario) + "</wsse:Username>" +
                "<wsse:Password Type=\"" + PASSWORD_TEXT + "\">" + SecurityElement.Escape(contrasena) + "</wsse:Password>" +
                "</wsse:UsernameToken></wsse:Security></soapenv:Header>" +
                "<soapenv:Body><ValidarCertificado><arg0>" + SecurityElement.Escape(peticion) + "</arg0></ValidarCertificado></soapenv:Body>" +
                "</soapenv:Envelope>";
            byte[] bytSoap = Encoding.UTF8.GetBytes(strSoap);

            HttpWebRequest objHttp = (HttpWebRequest)WebRequest.Create(strUrl);
            objHttp.Method = "POST";
            objHttp.ContentType = "text/xml; charset=utf-8";
            // SOAP 1.1 requires the SOAPAction header to be present; an empty quoted value leaves
            // the intent to the request URL.
            objHttp.Headers["SOAPAction"] = "\"\"";
            // Sin conexiones reutilizadas: cada llamada vuelve a comprobar el certificado del servidor.
            objHttp.KeepAlive = false;
            objHttp.ContentLength = bytSoap.Length;
            using (Stream objReqStream = objHttp.GetRequestStream())
            {
                objReqStream.Write(bytSoap, 0, bytSoap.Length);
            }

            string strResp;
            try
            {
                using (WebResponse objResp = objHttp.GetResponse())
                using (StreamReader objReader = new StreamReader(objResp.GetResponseStream(), Encoding.UTF8))
                {
                    strResp = objReader.ReadToEnd();
                }
            }
            catch (WebException exc) when (exc.Response != null)
            {
                // Only errors that carry a response, such as an HTTP 500, land here; a refused
                // connection or failed TLS handshake propagates unchanged.
                using (StreamReader objReader = new StreamReader(exc.Response.GetResponseStream(), Encoding.UTF8))
                {
                    strResp = objReader.ReadToEnd();
                }
                // A body without "Fault" rethrows the original WebException; a body with it falls
                // through and is parsed like a normal reply.
                if (strResp.IndexOf("Fault", StringComparison.Ordinal) < 0)
                {
                    throw;
                }
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(strResp);
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsMgr.AddNamespace("soapenv", SOAP_NS);
            XmlNode xmlFault = xmlDoc.SelectSingleNode("//soapenv:Body/soapenv:Fault", nsMgr);
            if (xmlFault != null)
            {
                // The SOAP 1.1 faultstring element is unqualified, hence no prefix; if it is
                // absent, the whole fault text becomes the message.
                XmlNode xmlFaultString = xmlFault.SelectSingleNode("faultstring");
                throw new Exception(xmlFaultString != null ? xmlFaultString.InnerText : xmlFault.InnerText);
            }
            XmlNode xmlReturn = xmlDoc.SelectSingleNode("//soapenv:Body/*/*", nsMgr);
            if (xmlReturn == null)
            {
                throw new Exception("Respuesta SOAP sin resultado");
            }
            return xmlReturn.InnerText;
        }
    }
}
