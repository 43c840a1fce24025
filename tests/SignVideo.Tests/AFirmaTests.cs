/*
 * Runs the video verification with bWithRedSara set against the servers of the shared Entorno
 * fixture. It checks the revocation state and description filled in from @firma's answer, first
 * for the good, revoked and expired signers. It then checks the error state after breaking, in
 * turn, the password, the server certificate file and the presence of ConfigAFirmaIfc.xml.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using VideoActasLib.AFirmaInterface;
using VideoActasLib.RespValidaCertAFirma;
using Xunit;

namespace SignVideo.Tests
{
    /// <summary>bWithRedSara = true: the signer's certificate is checked by the @firma stand-in.</summary>
    [Collection("Entorno")]
    public class AFirmaTests
    {
        private readonly Entorno objEnv;

        public AFirmaTests(Entorno env)
        {
            objEnv = env;
        }

        private RetVerify Verificar(Firmante f, ref string strRet)
        {
            // The content is 2000 zero bytes, and each call overwrites the same two files.
            byte[] bytVideo = new byte[2000];
            string strVideo = objEnv.Escribir("sara.mp4", bytVideo);
            string strSign = objEnv.Escribir("sara.p7s", Pki.FirmarCms(bytVideo, f));
            return new VerifyVideoFiles().VerifySign(strVideo, strSign, true, ref strRet);
        }

        [Fact]
        public void The_state_comes_from_the_service_for_good_revoked_and_expired_certificates()
        {
            string strRet = string.Empty;
            RetVerify objRet = Verificar(objEnv.Bueno, ref strRet);
            Assert.Equal(OCSPStatus.Good, objRet.EstadoRevocacion);
            Assert.Contains("<estado>0</estado>", objRet.DesripRevocacion);
            // DesripRevocacion holds the returned XML itself, so it deserializes as mensajeSalida
            // and yields the resultado the server wrote.
            mensajeSalida objSalida = (mensajeSalida)new XmlSerializer(typeof(mensajeSalida)).Deserialize(new StringReader(objRet.DesripRevocacion));
            Assert.Equal("0", objSalida.respuesta[0][0].resultado);
            objRet = Verificar(objEnv.Revocado, ref strRet);
            Assert.Equal(OCSPStatus.Revoked, objRet.EstadoRevocacion);
            Assert.Contains("El certificado está revocado", objRet.DesripRevocacion);
            // The server's Estado answers estado 1 for a certificate outside its validity period,
            // and Caducado expired a day ago.
            Assert.Equal(OCSPStatus.Invalid, Verificar(objEnv.Caducado, ref strRet).EstadoRevocacion);
        }

        /// <summary>Runs with a changed file in the working directory, then puts it back.</summary>
        private RetVerify ConFichero(string strFile, Action accion)
        {
            // The finally block restores the file even when the change or the verification throws,
            // because later assertions and tests read the same file.
            string strSaved = strFile + ".orig";
            File.Copy(strFile, strSaved, true);
            try
            {
                accion();
                string strRet = string.Empty;
                RetVerify objRet = Verificar(objEnv.Bueno, ref strRet);
                return objRet;
            }
            finally
            {
                File.Copy(strSaved, strFile, true);
            }
        }

        [Fact]
        public void Wrong_credentials_a_foreign_server_certificate_and_no_settings_give_the_error_state()
        {
            string strConf = File.ReadAllText("ConfigAFirmaIfc.xml");
            // Inserting "mala" right after the opening tag prefixes the password, so the server's
            // exact comparison fails and it returns the fault whose text is checked below.
            RetVerify objRet = ConFichero("ConfigAFirmaIfc.xml", () => File.WriteAllText("ConfigAFirmaIfc.xml", strConf.Replace("<CONTRASENA>", "<CONTRASENA>mala")));
            Assert.Equal((OCSPStatus)AFirmaStatus.Error, objRet.EstadoRevocacion);
            Assert.StartsWith("@Firma - Error: ", objRet.DesripRevocacion);
            Assert.Contains("contraseña no son válidos", objRet.DesripRevocacion);

            // Replacing the server certificate file with a signer's certificate leaves the client
            // expecting a certificate the server does not present.
            objRet = ConFichero("afirma-servidor.cer", () => File.WriteAllBytes("afirma-servidor.cer", objEnv.Bueno.Cert.GetEncoded()));
            Assert.Equal((OCSPStatus)AFirmaStatus.Error, objRet.EstadoRevocacion);
            Assert.StartsWith("@Firma - Error: ", objRet.DesripRevocacion);

            objRet = ConFichero("ConfigAFirmaIfc.xml", () => File.Delete("ConfigAFirmaIfc.xml"));
            Assert.Equal((OCSPStatus)AFirmaStatus.Error, objRet.EstadoRevocacion);
            Assert.Equal("No se encontró el fichero de configuración o tiene un formato erróneo.", objRet.DesripRevocacion);
        }
    }
}
