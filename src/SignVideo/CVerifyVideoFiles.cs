/*
 * Checks detached CMS signatures over video files and builds a Spanish text report in strRet plus
 * RetVerify objects that describe each signature. The public entry points read the video and
 * signature files into memory, start or extend the report, and pass the bytes to VerifySign or
 * VerifySignOCSP. Those two methods check the signature, pick the signer certificate, ask
 * CertTools whether its issuer is trusted, and read the signing time and any time-stamp token. A
 * second signature is checked against the video bytes followed by the bytes of the first signature
 * file. After a file pass, alzheimer forces a garbage collection and trims the process working
 * set.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Reflection;
using System.Security.Principal;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace SignVideo
{
    /// <summary>
    /// Has no fields: every method works only on its arguments and locals, so one instance can
    /// serve any number of calls.
    /// </summary>
    class CVerifyVideoFiles
    {
        /// <summary>
        /// Win32 call from kernel32. alzheimer passes -1 for both sizes, which asks Windows to
        /// remove as many pages as it can from the process working set.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

        /// <summary>
        /// Verifies one detached signature file against one video file. A missing file returns null
        /// with an error text in strRet. Otherwise strRet is reset to a report header and
        /// VerifySign appends to it. Any exception thrown while reading the files or inside
        /// VerifySign ends in the catch below. That includes an OverflowException from
        /// Convert.ToInt32 for files of 2 GiB or more. So a null result means a missing file, a
        /// thrown error or an untrusted issuer, and only strRet tells them apart.
        /// </summary>
        public RetVerify VerifySignCms(string strSource, string strfileSignCms, bool bWithSara, ref string strRet)
        {
            RetVerify objRet = new RetVerify();
            FileStream objfileRSign = null;
            FileStream objfileRVideo = null;


            // Both existence checks run before any stream is opened, so these early returns need
            // no cleanup and skip alzheimer.
            if (File.Exists(strSource) == false)
            {
                strRet = "Error, Fichero: " + strSource + " no existe.";
                return null;
            }
            if (File.Exists(strfileSignCms) == false)
            {
                strRet = "Error, Fichero: " + strfileSignCms + " no existe.";
                return null;
            }
            try
            {
                objfileRSign = new FileStream(strfileSignCms, FileMode.Open, FileAccess.Read);
                Byte[] bytSign = new Byte[objfileRSign.Length];
                // Each file goes into one array sized from its Length, so the whole video sits in
                // memory and memory use grows with the video size.
                int len = Convert.ToInt32(objfileRSign.Length);
                objfileRSign.Read(bytSign, 0, len);

                objfileRVideo = new FileStream(strSource, FileMode.Open, FileAccess.Read);
                int lenVideo = Convert.ToInt32(objfileRVideo.Length);
                Byte[] bytVideo = new Byte[lenVideo];

                objfileRVideo.Read(bytVideo, 0, lenVideo);
                // Assignment, not append: strRet starts fresh here with the file-name header, and
                // anything the caller passed in is discarded.
                strRet = "INFORME DE: " + Path.GetFileName(strSource) + "\r\n\r\n";
                // The full video is the detached content. A null return here means EsDeConfianza
                // rejected the issuer, and the lines already appended to strRet are kept.
                objRet = VerifySign(bytVideo, bytSign, bWithSara, ref strRet);

            }
            catch (Exception e)
            {
                // Replaces the whole report, so any lines VerifySign had written before it threw
                // are lost.
                strRet = "Error, Abrir Ficheros ( " + e.Message + " )";
                objRet = null;
            }
            finally
            {
                // Closing in finally releases the files on success and failure alike. Either
                // stream may still be null if its constructor was never reached.
                if (objfileRVideo != null)
                {
                    objfileRVideo.Close();
                }
                if (objfileRSign != null)
                {
                    objfileRSign.Close();
                }
            }
            // Runs after the streams are closed and the byte arrays are out of scope, so the
            // collection can reclaim the large buffers before the working set is trimmed.
            alzheimer();
            return objRet;
        }

        /// <summary>
        /// Verifies a pair of signatures. Element 0 is the first signature over the video alone.
        /// Element 1 is the second signature over the video bytes followed by the first signature
        /// file's bytes. An untrusted issuer leaves its element null but the array non-null, so the
        /// second phase still runs. An exception in either phase nulls the whole array. A missing
        /// strFileFirstSignCms shows up through that exception path.
        /// </summary>
        public RetVerify[] VerifySignsCms(string strSource, string strFileFirstSignCms, string strfileSignCms, bool bWithSara, ref string strRet)
        {

            // Slot order is fixed: first signature, then second signature. A slot that is never
            // assigned stays null.
            RetVerify[] objRet = new RetVerify[2];

            FileStream objfileRVideo = null;
            // Declared outside the try so the second phase can size the combined buffer from the
            // lengths measured in the first.
            int lenVideo = 0;
            FileStream objfileRLastSign = null;

            //PRIMERA FIRMA
            FileStream objfileRFirstSign = null;
            int lenFirst = 0;


            if (File.Exists(strSource) == false)
            {
                strRet = "Error, Fichero: " + strSource + " no existe.";
                return null;
            }
            if (File.Exists(strfileSignCms) == false)
            {
                strRet = "Error, Fichero: " + strfileSignCms + " no existe.";
                return null;
            }
            try
            {
                objfileRVideo = new FileStream(strSource, FileMode.Open, FileAccess.Read);
                lenVideo = Convert.ToInt32(objfileRVideo.Length);
                Byte[] bytVideo = new Byte[lenVideo];

                objfileRVideo.Read(bytVideo, 0, lenVideo);

                objfileRFirstSign = new FileStream(strFileFirstSignCms, FileMode.Open, FileAccess.Read);
                Byte[] bytFirstSign = new Byte[objfileRFirstSign.Length];
                lenFirst = Convert.ToInt32(objfileRFirstSign.Length);
                objfileRFirstSign.Read(bytFirstSign, 0, lenFirst);
                strRet = "INFORME DE: " + Path.GetFileName(strSource) + "\r\n\r\n";
                // The header was just reset above, so the first signer's section starts the
                // report.
                objRet[0] = VerifySign(bytVideo, bytFirstSign, bWithSara, ref strRet);

            }
            catch (Exception e)
            {
                strRet = "Error, Abrir Ficheros ( " + e.Message + " )";
                objRet = null;
            }
            finally
            {
                if (objfileRVideo != null)
                {
                    objfileRVideo.Close();
                    // Nulling these references means the second phase's finally only sees streams
                    // it reopened itself and never closes these a second time.
                    objfileRVideo = null;
                }

                if (objfileRFirstSign != null)
                {
                    objfileRFirstSign.Close();
                    objfileRFirstSign = null;
                }
            }
            // Frees the first phase's video and signature buffers before the second phase
            // allocates a buffer of video-plus-signature size.
            alzheimer();
            // Waits one second before the second phase starts.
            System.Threading.Thread.Sleep(1000);
            // objRet is null only when the first phase threw. An untrusted first signer leaves
            // objRet[0] null but still reaches this block.
            if (objRet != null)
            {
                try
                {
                    objfileRLastSign = new FileStream(strfileSignCms, FileMode.Open, FileAccess.Read);
                    Byte[] bytSign = new Byte[objfileRLastSign.Length];
                    int len = Convert.ToInt32(objfileRLastSign.Length);
                    objfileRLastSign.Read(bytSign, 0, len);

                    // Combined content puts the video bytes at offset 0 and the first signature's
                    // bytes right after. Example: a 1,000-byte video and a 3,000-byte first
                    // signature give a 4,000-byte buffer, with the video in 0..999 and the
                    // signature in 1000..3999. The second signature verifies only if it was made
                    // over exactly this concatenation.
                    Byte[] bytVideoAndSign = new Byte[lenVideo + lenFirst];
                    // Both files are reopened because the first phase's streams were closed and
                    // its buffers released above.
                    objfileRVideo = new FileStream(strSource, FileMode.Open, FileAccess.Read);
                    objfileRVideo.Read(bytVideoAndSign, 0, lenVideo);
                    objfileRFirstSign = new FileStream(strFileFirstSignCms, FileMode.Open, FileAccess.Read);
                    objfileRFirstSign.Read(bytVideoAndSign, lenVideo, lenFirst);
                    // Appends a blank separator instead of a new header, so the second signer's
                    // section follows the first in one report.
                    strRet = strRet + "\r\n\r\n";
                    objRet[1] = VerifySign(bytVideoAndSign, bytSign, bWithSara, ref strRet);

                }
                catch (Exception e)
                {
                    // Overwrites the whole report, including the first signature's section, and
                    // drops objRet[0] along with the array.
                    strRet = "Error, Abrir Ficheros ( " + e.Message + " )";
                    objRet = null;
                }
                finally
                {
                    if (objfileRVideo != null)
                    {
                        objfileRVideo.Close();
                    }
                    if (objfileRFirstSign != null)
                    {
                        objfileRFirstSign.Close();
                    }
                    if (objfileRLastSign != null)
                    {
                        objfileRLastSign.Close();
                    }
                }
            }
            alzheimer();
            return objRet;


        }
        /// <summary>
        /// Checks only the second signature, over the video followed by the first signature file,
        /// without verifying the first one. strRet is not reset: the caller's text is kept and this
        /// section is appended after a blank line, so it can follow an earlier VerifySignCms call
        /// on the same string.
        /// </summary>
        public RetVerify VerifySecondSignCms(string strSource, string strFileFirstSignCms, string strfileSignCms, bool bWithSara, ref string strRet)
        {
            RetVerify objRet = new RetVerify();
            FileStream objfileRLastSign = null;
            FileStream objfileRVideo = null;
            FileStream objfileRFirstSign = null;


            if (File.Exists(strSource) == false)
            {
                strRet = "Error, Fichero: " + strSource + " no existe.";
                return null;
            }
            if (File.Exists(strfileSignCms) == false)
            {
                strRet = "Error, Fichero: " + strfileSignCms + " no existe.";
                return null;
            }
            try
            {
                objfileRLastSign = new FileStream(strfileSignCms, FileMode.Open, FileAccess.Read);
                Byte[] bytSign = new Byte[objfileRLastSign.Length];
                int len = Convert.ToInt32(objfileRLastSign.Length);
                objfileRLastSign.Read(bytSign, 0, len);


                objfileRFirstSign = new FileStream(strFileFirstSignCms, FileMode.Open, FileAccess.Read);
                int lenFirst = Convert.ToInt32(objfileRFirstSign.Length);
                objfileRVideo = new FileStream(strSource, FileMode.Open, FileAccess.Read);
                int lenVideo = Convert.ToInt32(objfileRVideo.Length);
                // Same layout as in VerifySignsCms: the video at offset 0 and the first signature
                // at offset lenVideo.
                Byte[] bytVideoAndSign = new Byte[lenVideo + lenFirst];
                objfileRVideo.Read(bytVideoAndSign, 0, lenVideo);
                objfileRFirstSign.Read(bytVideoAndSign, lenVideo, lenFirst);
                strRet = strRet + "\r\n\r\n";
                objRet = VerifySign(bytVideoAndSign, bytSign, bWithSara, ref strRet);

            }
            catch (Exception e)
            {
                strRet = "Error, Abrir Ficheros ( " + e.Message + " )";
                objRet = null;
            }
            finally
            {
                if (objfileRVideo != null)
                {
                    objfileRVideo.Close();
                }
                if (objfileRFirstSign != null)
                {
                    objfileRFirstSign.Close();
                }
                if (objfileRLastSign != null)
                {
                    objfileRLastSign.Close();
                }
            }
            alzheimer();
            return objRet;
        }

        ///<summary>
        /// VerifySign
        /// Realiza la verificacion de una firma
        /// in : bytVideo:  Array de bytes del video original
        /// bytSign: Array de bytes del Cms
        /// bWithRedSara: Si es True pregunta en la OCSP de la Sara por el certificado de la firma
        /// out : RetVerify con el resultado de la verificacion
        /// null si el emisor no es de confianza
        ///</summary>
        private RetVerify VerifySign(Byte[] bytVideo, Byte[] bytSign, bool bWithRedSara, ref string strRet)
        {

            // Collects the results as each check runs. If the issuer turns out to be untrusted,
            // this object is dropped and null is returned.
            RetVerify objRet = new RetVerify();

            var content = new ContentInfo(bytVideo);
            // The default ContentInfo marks the video as plain data. The true flag makes the
            // signature detached, so Decode reads only the signature and the video supplies the
            // signed content.
            var signedCms = new SignedCms(content, true);
            // Decode sits outside the try, so a malformed signature file throws to the calling
            // method, which reports it as a file error and returns null.
            signedCms.Decode(bytSign);

            try
            {
                // With true, only the signature value is checked against the content and the
                // signer certificate's key, not the certificate chain. Trust in the issuer is
                // judged separately below.
                signedCms.CheckSignature(true);
                objRet.Integro = true;
            }
            catch (CryptographicException)
            {
                strRet = strRet + "Verificación de la firma falló. \r\nEl video, firmas,  número de firmas, o atributos de autenticación  pueden haberse modificado. \r\nlos que firman el video  o el número de firmas pueden no ser quienes dicen ser.\r\nLa autenticidad del video o la integridad, o ambos, no están garantizados.\r\n";
                // A failed check does not stop the method. Integro becomes false and the report
                // still lists the signer, dates and certificate data.
                objRet.Integro = false;
            }


            ContentInfo objCont = signedCms.ContentInfo;

            X509Certificate2Collection certs = signedCms.Certificates;
            // Only the first signer is examined. If its certificate cannot be resolved from the
            // CMS, the last certificate in the embedded collection is used instead.
            X509Certificate2 cert = signedCms.SignerInfos[0].Certificate ?? certs[certs.Count - 1];

            CertTools objCert = new CertTools();

            objRet.SignedBy = objCert.GetCN(cert.SubjectName.Name);
            // The result is indexed at 0 and 1. When entry 0 is empty, entry 1 becomes the issuer
            // name that is reported and checked for trust.
            string[] strEmisorEAC = objCert.GetCA(cert.Issuer);
            string strCA = strEmisorEAC[0];

            if (strEmisorEAC[0] == "")
            {
                strCA = strEmisorEAC[1];
            }

            strRet = strRet + "* Firmado por: " + objRet.SignedBy + "\r\n";
            strRet = strRet + "      Integridad: " + objRet.Integro + "\r\n";


            // DeConfianza is written through out even when this returns false, but the object
            // holding it is then discarded. The report lines written so far stay in strRet.
            if (!objCert.EsDeConfianza(strCA, objRet.SignedBy, cert, certs, out objRet.DeConfianza, ref strRet))
            {
                return null;
            }

            // ExpirationCheck receives only the certificate's validity bounds, not the signing or
            // time-stamp time.
            objRet.Caducado = objCert.ExpirationCheck(cert.NotAfter, cert.NotBefore);
            strRet = strRet + "      Caducidad: " + objRet.Caducado + "\r\n";


            /**************Fecha de la firma*/
            for (int i = 0; i < signedCms.SignerInfos[0].SignedAttributes.Count; i++)
            {
                // Only the first value of each signed attribute is tested. If several signing-time
                // attributes match, the last one wins. If none match, FecFirma keeps its default
                // value.
                if (signedCms.SignerInfos[0].SignedAttributes[i].Values[0] is Pkcs9SigningTime)
                {
                    Pkcs9SigningTime objTime = (Pkcs9SigningTime)signedCms.SignerInfos[0].SignedAttributes[i].Values[0];
                    strRet = strRet + "      Fecha y Hora de la firma: " + objTime.SigningTime + "\r\n";
                    objRet.FecFirma = objTime.SigningTime;
                }
            }

            /*************** TSA ********/
            for (int i = 0; i < signedCms.SignerInfos[0].UnsignedAttributes.Count; i++)
            {

                // Unsigned attributes are matched by comparing the first value's OID string with
                // BouncyCastle's signature time-stamp token OID. CompareTo returns zero only for
                // an identical string.
                if (signedCms.SignerInfos[0].UnsignedAttributes[i].Values[0].Oid.Value.CompareTo(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id) == 0)
                {
                    SignedCms sgnTime = new SignedCms();
                    
                    // The attribute's raw value is the time-stamp token itself, a CMS SignedData.
                    // It decodes as an attached SignedCms, and the TSA certificate is picked from
                    // it the same way as the signer's above.
                    sgnTime.Decode(signedCms.SignerInfos[0].UnsignedAttributes[i].Values[0].RawData);

                    X509Certificate2Collection certsTime = sgnTime.Certificates;
                    X509Certificate2 certTime = sgnTime.SignerInfos[0].Certificate ?? certsTime[certsTime.Count - 1];
                    for (int j = 0; j < sgnTime.SignerInfos[0].SignedAttributes.Count; j++)
                    {
                        // RespTsa is created only when the token has a signing-time attribute. It
                        // stays null when there is no token or no such attribute, and a later
                        // match replaces an earlier one.
                        if (sgnTime.SignerInfos[0].SignedAttributes[j].Values[0] is Pkcs9SigningTime)
                        {
                            Pkcs9SigningTime objTime = (Pkcs9SigningTime)sgnTime.SignerInfos[0].SignedAttributes[j].Values[0];
                            objRet.RespTsa = new RetTsa();
                            objRet.RespTsa.FecTsa = objTime.SigningTime;

                            strRet = strRet + "      Nombre del CA de TSA: " + certTime.SubjectName.Name + "\r\n";
                            objRet.RespTsa.IssueTsa = certTime.SubjectName.Name;
                            // The stamp is checked against bytSign, the whole signature file, from
                            // which VerifyTsaToken extracts the signer's signature value.
                            objRet.RespTsa.VerifyTimeStamp = VerifyTsaToken(bytSign, signedCms.SignerInfos[0].UnsignedAttributes[i].Values[0].RawData, certTime);
                            strRet = strRet + "      Verificación de Huella de TSA: " + objRet.RespTsa.VerifyTimeStamp + "\r\n";
                            // FecTsa is printed labelled as UTC, then converted to the machine's
                            // local time zone for the second value.
                            strRet = strRet + "      Fecha de TSA: " + (objRet.RespTsa.FecTsa.ToString() + " UTC   - Hora Local: " + objRet.RespTsa.FecTsa.ToLocalTime().ToString()) + "\r\n";
                        }
                    }

                }
            }

            // The Revocado query runs only when requested. EstadoRevocacion is first set to
            // Unknown, and the call receives the signer certificate as Base64-encoded DER.
            if (bWithRedSara)
            {
                objRet.EstadoRevocacion = OCSPStatus.Unknown;
                Revocado objRev = new Revocado();
                objRet.EstadoRevocacion = objRev.ValidarCerAFirma(Convert.ToBase64String(cert.GetRawCertData()), ref objRet.DesripRevocacion);
            }

            // The remaining lines copy certificate and content-type details into both the report
            // and objRet, in matching order.
            strRet = strRet + "      Emisor CA: " + strCA + "\r\n";
            objRet.NameCA = strCA;
            strRet = strRet + "      Número de serie: " + cert.SerialNumber + "\r\n";
            objRet.SerialNamber = cert.SerialNumber;
            strRet = strRet + "      Válido desde: " + cert.GetEffectiveDateString() + "\r\n";
            objRet.FecDesde = cert.NotBefore;
            strRet = strRet + "      Válido hasta: " + cert.GetExpirationDateString() + "\r\n";
            objRet.FecHasta = cert.NotAfter;
            strRet = strRet + "      Tipo de firma: " + objCont.ContentType.FriendlyName + "\r\n";
            objRet.TipoSign = objCont.ContentType.FriendlyName;
            strRet = strRet + "      Versión: " + cert.Version + "\r\n";
            objRet.Version = cert.Version;
            strRet = strRet + "      OID del Tipo de firma: " + objCont.ContentType.Value + "\r\n";
            objRet.OIDSign = objCont.ContentType.Value;
            strRet = strRet + "      Formato del certificado: " + cert.GetFormat() + "\r\n";
            objRet.FormatoCert = cert.GetFormat();
            strRet = strRet + "      Algoritmo de firma: " + cert.SignatureAlgorithm.Value + "\r\n";
            objRet.AlgName = cert.SignatureAlgorithm.Value;

            return objRet;
        }
        /// <summary>
        /// Single-signature check like VerifySignCms, except VerifySignOCSP also queries strOcspUrl
        /// about the signer certificate. It additionally requires TrustList.dat in the folder of
        /// the executing assembly and returns null with an error when that file is absent.
        /// </summary>
        public RetVerify VerifySignOCSPCms(string strSource, string strfileSignCms, string strOcspUrl, bool bWithSara, ref string strRet)
        {
            RetVerify objRet = new RetVerify();
            FileStream objfileRSign = null;
            FileStream objfileRVideo = null;
            // The folder comes from the assembly's CodeBase URI converted to a local path, i.e.
            // the place the assembly was loaded from.
            string pathDir = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            string strFilePathTrustedListp7c = pathDir + @"\TrustList.dat";

            if (!File.Exists(strFilePathTrustedListp7c))
            {
                strRet = "Error, Fichero: " + strFilePathTrustedListp7c + " no existe.";
                return null;
            }
            if (File.Exists(strSource) == false)
            {
                strRet = "Error, Fichero: " + strSource + " no existe.";
                return null;
            }
            if (File.Exists(strfileSignCms) == false)
            {
                strRet = "Error, Fichero: " + strfileSignCms + " no existe.";
                return null;
            }
            try
            {
                objfileRSign = new FileStream(strfileSignCms, FileMode.Open, FileAccess.Read);
                Byte[] bytSign = new Byte[objfileRSign.Length];
                objfileRSign.Read(bytSign, 0, Convert.ToInt32(objfileRSign.Length));

                objfileRVideo = new FileStream(strSource, FileMode.Open, FileAccess.Read);
                int lenVideo = Convert.ToInt32(objfileRVideo.Length);
                Byte[] bytVideo = new Byte[lenVideo];

                objfileRVideo.Read(bytVideo, 0, lenVideo);
                strRet = "INFORME DE: " + Path.GetFileName(strSource) + "\r\n\r\n";
                objRet = VerifySignOCSP(bytVideo, bytSign, strOcspUrl, bWithSara, ref strRet);

            }
            catch (Exception e)
            {
                strRet = "Error, Abrir Ficheros ( " + e.Message + " )";
                objRet = null;
            }
            finally
            {
                if (objfileRVideo != null)
                {
                    objfileRVideo.Close();
                }
                if (objfileRSign != null)
                {
                    objfileRSign.Close();
                }
            }
            alzheimer();
            return objRet;
        }

        /// <summary>
        /// Two-signature OCSP variant with the same two phases, one-second pause and combined
        /// buffer layout as VerifySignsCms, plus the TrustList.dat precondition of
        /// VerifySignOCSPCms. Here the first signature file is read before the video. The result
        /// array keeps the same element order.
        /// </summary>
        public RetVerify[] VerifySignsOCSPCms(string strSource, string strFileFirstSignCms, string strfileSignCms, string strOcspUrl, bool bWithSara, ref string strRet)
        {
            RetVerify[] objRet = new RetVerify[2];

            FileStream objfileRVideo = null;
            int lenVideo = 0;
            FileStream objfileRLastSign = null;
            Byte[] bytVideoContent;

            FileStream objfileRFirstSign = null;
            int lenFirst = 0;
            Byte[] bytFirstSign;
            string pathDir = System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            string strFilePathTrustedListp7c = pathDir + @"\TrustList.dat";

            if (!File.Exists(strFilePathTrustedListp7c))
            {
                strRet = "Error, Fichero: " + strFilePathTrustedListp7c + " no existe.";
                return null;
            }
            if (File.Exists(strSource) == false)
            {
                strRet = "Error, Fichero: " + strSource + " no existe.";
                return null;
            }
            if (File.Exists(strfileSignCms) == false)
            {
                strRet = "Error, Fichero: " + strfileSignCms + " no existe.";
                return null;
            }
            try
            {
                objfileRFirstSign = new FileStream(strFileFirstSignCms, FileMode.Open, FileAccess.Read);
                bytFirstSign = new Byte[objfileRFirstSign.Length];
                lenFirst = Convert.ToInt32(objfileRFirstSign.Length);
                objfileRFirstSign.Read(bytFirstSign, 0, lenFirst);

                objfileRVideo = new FileStream(strSource, FileMode.Open, FileAccess.Read);
                lenVideo = Convert.ToInt32(objfileRVideo.Length);
                bytVideoContent = new Byte[lenVideo];

                objfileRVideo.Read(bytVideoContent, 0, lenVideo);
                strRet = "INFORME DE: " + Path.GetFileName(strSource) + "\r\n\r\n";
                // Starts the report with the header, then the first signer's section over the
                // video alone.
                objRet[0] = VerifySignOCSP(bytVideoContent, bytFirstSign, strOcspUrl, bWithSara, ref strRet);

            }
            catch (Exception e)
            {
                strRet = "Error, Abrir Ficheros ( " + e.Message + " )";
                objRet = null;
            }
            finally
            {
                if (objfileRVideo != null)
                {
                    objfileRVideo.Close();
                    objfileRVideo = null;
                }

                if (objfileRFirstSign != null)
                {
                    objfileRFirstSign.Close();
                    objfileRFirstSign = null;
                }
            }
            // Frees the first phase's buffers before the combined buffer is allocated.
            alzheimer();
            System.Threading.Thread.Sleep(1000);
            // Reached with a non-null array even when objRet[0] is null for an untrusted signer.
            if (objRet != null)
            {
                try
                {
                    objfileRLastSign = new FileStream(strfileSignCms, FileMode.Open, FileAccess.Read);
                    Byte[] bytSign = new Byte[objfileRLastSign.Length];
                    int len = Convert.ToInt32(objfileRLastSign.Length);
                    objfileRLastSign.Read(bytSign, 0, len);

                    // Same layout: the video at offset 0 and the first signature at offset
                    // lenVideo.
                    Byte[] bytVideoAndSign = new Byte[lenVideo + lenFirst];
                    objfileRVideo = new FileStream(strSource, FileMode.Open, FileAccess.Read);
                    objfileRVideo.Read(bytVideoAndSign, 0, lenVideo);
                    objfileRFirstSign = new FileStream(strFileFirstSignCms, FileMode.Open, FileAccess.Read);
                    objfileRFirstSign.Read(bytVideoAndSign, lenVideo, lenFirst);
                    strRet = strRet + "\r\n\r\n";
                    objRet[1] = VerifySignOCSP(bytVideoAndSign, bytSign, strOcspUrl, bWithSara, ref strRet);

                }
                catch (Exception e)
                {
                    strRet = "Error, Abrir Ficheros ( " + e.Message + " )";
                    objRet = null;
                }
                finally
                {
                    if (objfileRVideo != null)
                    {
                        objfileRVideo.Close();
                    }
                    if (objfileRFirstSign != null)
                    {
                        objfileRFirstSign.Close();
                    }
                    if (objfileRLastSign != null)
                    {
                        objfileRLastSign.Close();
                    }
                }
            }

            return objRet;


        }

        ///<summary>
        /// VerifySignOCSP
        /// Realiza la verificacion de una firma OCSP
        /// in : bytVideo:  Array de bytes del video original
        /// bytSign: Array de bytes del Cms
        /// bWithRedSara: Si es True pregunta en la OCSP de la Sara por el certificado de la firma
        /// out : RetVerify con el resultado de la verificacion
        /// null si el emisor no es de confianza
        ///</summary>
        private RetVerify VerifySignOCSP(Byte[] bytVideo, Byte[] bytSign, string strOcspUrl, bool bWithRedSara, ref string strRet)
        {

            RetVerify objRet = new RetVerify();

            ContentInfo content = new ContentInfo(bytVideo);
            SignedCms signedCms = new SignedCms(content, true);
            // Decoding, the integrity check, signer selection, the trust check, the signing time
            // and the time stamp follow VerifySign step for step. Only the revocation part below
            // differs.
            signedCms.Decode(bytSign);

            try
            {
                signedCms.CheckSignature(true);
                objRet.Integro = true;
            }
            catch (CryptographicException)
            {
                strRet = strRet + "Verificación de la firma falló. \r\nEl video, firmas,  número de firmas, o atributos de autenticación  pueden haberse modificado. \r\nlos que firman el video  o el número de firmas pueden no ser quienes dicen ser.\r\nLa autenticidad del video o la integridad, o ambos, no están garantizados.\r\n";
                objRet.Integro = false;
            }

            ContentInfo objCont = signedCms.ContentInfo;

            X509Certificate2Collection certs = signedCms.Certificates;
            X509Certificate2 cert = signedCms.SignerInfos[0].Certificate ?? certs[certs.Count - 1];

            CertTools objCert = new CertTools();

            objRet.SignedBy = objCert.GetCN(cert.SubjectName.Name);
            string[] strEmisorEAC = objCert.GetCA(cert.Issuer);
            string strCA = strEmisorEAC[0];

            if (strEmisorEAC[0] == "")
            {
                strCA = strEmisorEAC[1];
            }

            strRet = strRet + "* Firmado por: " + objRet.SignedBy + "\r\n";
            strRet = strRet + "      Integridad: " + objRet.Integro + "\r\n";


            // An untrusted issuer returns null before any OCSP request is sent.
            if (!objCert.EsDeConfianza(strCA, objRet.SignedBy, cert, certs, out objRet.DeConfianza, ref strRet))
            {
                return null;
            }

            objRet.Caducado = objCert.ExpirationCheck(cert.NotAfter, cert.NotBefore);
            strRet = strRet + "      Caducidad: " + objRet.Caducado + "\r\n";


            /**************Fecha de la firma*/
            for (int i = 0; i < signedCms.SignerInfos[0].SignedAttributes.Count; i++)
            {
                if (signedCms.SignerInfos[0].SignedAttributes[i].Values[0] is Pkcs9SigningTime)
                {
                    Pkcs9SigningTime objTime = (Pkcs9SigningTime)signedCms.SignerInfos[0].SignedAttributes[i].Values[0];
                    strRet = strRet + "      Fecha y Hora de la firma: " + objTime.SigningTime + "\r\n";
                    objRet.FecFirma = objTime.SigningTime;
                }
            }

            /*************** TSA ********/
            for (int i = 0; i < signedCms.SignerInfos[0].UnsignedAttributes.Count; i++)
            {

                if (signedCms.SignerInfos[0].UnsignedAttributes[i].Values[0].Oid.Value.CompareTo(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken.Id) == 0)
                {
                    SignedCms sgnTime = new SignedCms();
                    sgnTime.Decode(signedCms.SignerInfos[0].UnsignedAttributes[i].Values[0].RawData);

                    X509Certificate2Collection certsTime = sgnTime.Certificates;
                    X509Certificate2 certTime = sgnTime.SignerInfos[0].Certificate ?? certsTime[certsTime.Count - 1];
                    for (int j = 0; j < sgnTime.SignerInfos[0].SignedAttributes.Count; j++)
                    {
                        if (sgnTime.SignerInfos[0].SignedAttributes[j].Values[0] is Pkcs9SigningTime)
                        {
                            Pkcs9SigningTime objTime = (Pkcs9SigningTime)sgnTime.SignerInfos[0].SignedAttributes[j].Values[0];
                            objRet.RespTsa = new RetTsa();
                            objRet.RespTsa.FecTsa = objTime.SigningTime;

                            strRet = strRet + "      Nombre del CA de TSA: " + certTime.SubjectName.Name + "\r\n";
                            objRet.RespTsa.IssueTsa = certTime.SubjectName.Name;
                            objRet.RespTsa.VerifyTimeStamp = VerifyTsaToken(bytSign, signedCms.SignerInfos[0].UnsignedAttributes[i].Values[0].RawData, certTime);
                            strRet = strRet + "      Verificación de Huella de TSA: " + objRet.RespTsa.VerifyTimeStamp + "\r\n";
                            strRet = strRet + "      Fecha de TSA: " + (objRet.RespTsa.FecTsa.ToString() + " UTC   - Hora Local: " + objRet.RespTsa.FecTsa.ToLocalTime().ToString()) + "\r\n";
                        }
                    }

                }
            }

            if (bWithRedSara)
            {
                objRet.EstadoRevocacion = OCSPStatus.Unknown;
                Revocado objRev = new Revocado();
                objRet.EstadoRevocacion = objRev.ValidarCerAFirma(Convert.ToBase64String(cert.GetRawCertData()), ref objRet.DesripRevocacion);
            }
            // Runs on every call, after the optional Revocado check above, so EstadoRevocacion and
            // DesripRevocacion are left holding the result of this query to strOcspUrl.
            objRet.EstadoRevocacion = new Revocado().OCSP_validation(cert, strOcspUrl, out objRet.DesripRevocacion);

            strRet = strRet + "      Emisor CA: " + strCA + "\r\n";
            objRet.NameCA = strCA;
            strRet = strRet + "      Número de serie: " + cert.SerialNumber + "\r\n";
            objRet.SerialNamber = cert.SerialNumber;
            strRet = strRet + "      Válido desde: " + cert.GetEffectiveDateString() + "\r\n";
            objRet.FecDesde = cert.NotBefore;
            strRet = strRet + "      Válido hasta: " + cert.GetExpirationDateString() + "\r\n";
            objRet.FecHasta = cert.NotAfter;
            strRet = strRet + "      Tipo de firma: " + objCont.ContentType.FriendlyName + "\r\n";
            objRet.TipoSign = objCont.ContentType.FriendlyName;
            strRet = strRet + "      Versión: " + cert.Version + "\r\n";
            objRet.Version = cert.Version;
            strRet = strRet + "      OID del Tipo de firma: " + objCont.ContentType.Value + "\r\n";
            objRet.OIDSign = objCont.ContentType.Value;
            strRet = strRet + "      Formato del certificado: " + cert.GetFormat() + "\r\n";
            objRet.FormatoCert = cert.GetFormat();
            strRet = strRet + "      Algoritmo de firma: " + cert.SignatureAlgorithm.Value + "\r\n";
            objRet.AlgName = cert.SignatureAlgorithm.Value;

            return objRet;
        }
        ///<summary>
        /// The time stamp holds only when certTime signed the token and its imprint is the hash of
        /// the stamped signature value, the hash that GetTimestamp sends to the TSA.
        ///</summary>
        private static bool VerifyTsaToken(Byte[] bytSign, Byte[] bytToken, X509Certificate2 certTime)
        {
            try
            {
                // The token bytes are parsed as CMS SignedData and wrapped as a BouncyCastle
                // TimeStampToken. Malformed bytes throw here and end in false.
                Org.BouncyCastle.Tsp.TimeStampToken objToken = new Org.BouncyCastle.Tsp.TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData(bytToken));
                // Validate throws unless the token's signature verifies with certTime, converted
                // from the .NET certificate. It also checks that certTime matches the certificate
                // reference inside the token and was valid at the token's time.
                objToken.Validate(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certTime));
                // bytSign is parsed again with BouncyCastle to get the raw signature value of its
                // first signer. That value, not the video, is what the token's imprint covers.
                Byte[] bytFirma = new Org.BouncyCastle.Cms.CmsSignedData(bytSign).GetSignerInfos().GetSigners()[0].GetSignature();
                // The digest algorithm comes from the token itself. For example, a SHA-256 imprint
                // is compared with the SHA-256 of the signature value, and only byte-for-byte
                // equality returns true.
                return Org.BouncyCastle.Utilities.Arrays.AreEqual(objToken.TimeStampInfo.GetMessageImprintDigest(),
                    Org.BouncyCastle.Security.DigestUtilities.CalculateDigest(objToken.TimeStampInfo.MessageImprintAlgOid, bytFirma));
            }
            catch (Exception)
            {
                // Every failure, from parsing to validation, collapses to false with no detail
                // kept.
                return false;
            }
        }
        /// <summary>
        /// Forces a full collection, waits for finalizers, then trims the working set. It is public
        /// and static, so it can be called without an instance.
        /// </summary>
        public static void alzheimer()
        {
            GC.Collect();
            // Blocks until the finalizers queued by the collection have run. Objects they release
            // become collectable only on a later collection.
            GC.WaitForPendingFinalizers();
            SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
        }

    }
}
