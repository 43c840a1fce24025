/*
 * Signs a video file with a certificate loaded from a PFX and writes a detached CMS signature into
 * an output folder. A TSA timestamp is optional, and so is a second signature over the video plus
 * an earlier signature file. Each public signing method first runs the same gates in order:
 * license check, input files exist, output folder exists or is created, certificate loads, an
 * optional revocation query through Revocado, then an expiry test. Only after all gates pass is
 * the video read whole into memory, signed, and the signature written; on success the inputs are
 * moved beside it. Results come back as a bool with the message in the ref strRet, and calls that
 * get past the gates end by forcing a garbage collection.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Cms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using ContentInfo = System.Security.Cryptography.Pkcs.ContentInfo;

namespace SignVideo
{
    /// <summary>
    /// Holds no instance state; the IDisposable members only trigger alzheimer, so one instance can
    /// serve any number of signing calls.
    /// </summary>
    class CSignVideoFiles : IDisposable
    {
        /// <summary>
        /// Win32 call used by alzheimer to trim this process's working set; it ties the class to
        /// Windows.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

        /// <summary>
        /// Finalizer path: Dispose(false) returns at once, so the only work done here is the forced
        /// collection in alzheimer.
        /// </summary>
        ~CSignVideoFiles()
        {
            Dispose(false);
            alzheimer();
        }

        /// <summary>
        /// There are no fields to release, so both branches end without doing anything; the
        /// disposing flag only follows the standard pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;
        }

        /// <summary>
        /// Explicit disposal likewise only forces a collection and a working-set trim.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            alzheimer();
        }
        /// <summary>
        /// Writes a detached CMS signature of the video to strOutputPath, under the file-name part
        /// of strFileNameOfSign, then moves the video next to it. Returns false with a message in
        /// strRet as soon as a gate fails, so a failure in an earlier gate never reaches the
        /// network revocation query.
        /// </summary>
        public bool SignVideoCMS(string strPathFileToSign, string strPathFilePfx, string strPassword, string strOutputPath, string strFileNameOfSign, bool bWithSara, ref string strRet)
        {
            bool bRet = true;
            // Cleared because IsSerialNumberCorrect receives it by ref, and whatever that call
            // writes becomes the prefix of the license error below.
            strRet = String.Empty;
            CCheckLicense objCheckLicense = new CCheckLicense();
            int iLicense = objCheckLicense.IsSerialNumberCorrect(ref strRet);
            // Only a negative result counts as a license failure; zero and positive values let
            // signing go on.
            if (iLicense < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Soporte Ejemplo.";
                return false;
            }
            //Comprobar que el fichero existe
            if (!File.Exists(strPathFileToSign))
            {
                strRet = "SignPdfPKCS7 - Error, Fichero: " + strPathFileToSign + " no existe.";
                return false;
            }
            //Comprobar que el pfx existe
            if (!File.Exists(strPathFilePfx))
            {
                strRet = "SignPdfPKCS7 - Error, Fichero: " + strPathFilePfx + " no existe.";
                return false;
            }
            // Comprobar que existe el directorio de salida, si no crearlo
            try
            {
                // CreateDirectory also creates missing parent folders; an invalid path or denied
                // access lands in the catch and stops before the certificate is opened.
                if (!Directory.Exists(strOutputPath))
                {
                    Directory.CreateDirectory(strOutputPath);
                }
            }
            catch (System.Exception e)
            {
                strRet = "SignPdfPKCS7 - Error, Directorio ( " + e.Message + " )";
                return false;
            }
            // Cargar el certificado
            X509Certificate2 x509client;
            try
            {
                // Loads the certificate and its private key from the PFX. A wrong password or
                // damaged file raises CryptographicException; other exception types are not caught
                // here and reach the caller.
                x509client = new X509Certificate2(strPathFilePfx, strPassword);
            }
            catch (CryptographicException ex)
            {
                strRet = "SignPdfPKCS7 - Error, Certificado ( " + ex.Message + " )";
                return false;
            }
            //Comprobacion de la revocacion a traves de la red Sara                    
            if (bWithSara)
            {
                // The revocation service receives the certificate's DER bytes as Base64.
                string strb64cert = System.Convert.ToBase64String(x509client.GetRawCertData());
                Revocado objRevocado = new Revocado();
                OCSPStatus vResp;
                try
                {
                    vResp = objRevocado.ValidarCerAFirma(strb64cert, ref strRet);
                    // Only Invalid and Revoked stop signing, leaving strRet as ValidarCerAFirma
                    // wrote it; Good and Unknown both let signing go on. Any exception from the
                    // service also stops it.
                    if ((vResp == OCSPStatus.Invalid) || (vResp == OCSPStatus.Revoked))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    strRet = "SignPdfPKCS7 - ERROR: '" + e.Message + "' ";
                    return false;
                }
            }

            //COMPROBANDO FECHA CADUCIDAD CERTIFICADO
            CertTools objCertTools = new CertTools();

            // A true result from ExpirationCheck on the validity window is treated as expired;
            // this check runs after the revocation query.
            if (objCertTools.ExpirationCheck(x509client.NotAfter, x509client.NotBefore))
            {
                strRet = "SignPdfPKCS7 - Certificado caducado";
                return false;
            }

            // Kept null until opened so the finally block closes only the streams that exist.
            FileStream dataFS = null;
            FileStream msgFS = null;
            try
            {                
                //Abrir el fichero original
                dataFS = new FileStream(strPathFileToSign, FileMode.Open, FileAccess.Read);
                //Asigno memoria.
                int lenVideo = Convert.ToInt32(dataFS.Length);
                // The whole video is held in one array. A file longer than int.MaxValue bytes
                // makes Convert.ToInt32 throw OverflowException, which the catch below turns into
                // false.
                byte[] msg = new byte[lenVideo];
                //Paso el fichero al buffer
                dataFS.Read(msg, 0, lenVideo);
                //Firmo
                ContentInfo contentInfo = new ContentInfo(msg);
                // Detached (true): the encoded signature does not embed the video, so verifying
                // later needs both files.
                SignedCms signedCms = new SignedCms(contentInfo, true);
                CmsSigner cmsSigner = new CmsSigner(x509client);
                // The local clock goes in as a signed signing-time attribute, so the signature
                // covers that time as well.
                cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
                // Signing needs the PFX's private key; if the certificate has none this throws,
                // and the catch reports it.
                signedCms.ComputeSignature(cmsSigner);
                // DER-encoded SignedData, which becomes the whole content of the signature file.
                byte[] signBuffer = signedCms.Encode();
                //Abrir el fichero destino de la firma
                msgFS = new FileStream(strOutputPath + @"\" + Path.GetFileName(strFileNameOfSign), FileMode.Create, FileAccess.Write);
                //Escribo
                msgFS.Write(signBuffer, 0, signBuffer.Length);
            }
            catch (System.Exception ex)
            {
                // Any failure while reading, signing or writing lands here; setting bRet to false
                // also keeps the finally block from moving the video.
                strRet = "SignVideoCMS - Error: " + ex.Message;
                bRet = false;
            }
            finally
            {
                // Both streams are closed before the move, so the video is no longer held open
                // when File.Move runs.
                if (dataFS != null)
                {
                    dataFS.Close();
                }
                if (msgFS != null)
                {
                    msgFS.Close();
                }

                // Runs only after both streams are closed and only on success: the signed video
                // goes into the output folder next to its signature, replacing any file of the
                // same name there; a video already in that folder stays. A failure, of the move
                // too, leaves the video where it was and returns false.
                if (bRet)
                {
                    try
                    {
                        // Skipped when the video already sits at the target path; otherwise the
                        // delete below would remove the video itself.
                        if (!EstaEnSalida(strPathFileToSign, strOutputPath))
                        {
                            // File.Move refuses an existing destination, so a same-named file is
                            // deleted first; File.Delete does nothing when none exists.
                            File.Delete(strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                            File.Move(strPathFileToSign, strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        strRet = "SignVideoCMS - Error: " + ex.Message;
                        bRet = false;
                    }
                }
            }
            // Reached on success and after read, sign or move failures, but not after any of the
            // early returns above.
            alzheimer();
            return bRet;
        }


        /// <summary>
        /// Second signature: signs the video bytes followed directly by the bytes of the first
        /// signature file, so this signature covers both and fails to verify if either changes.
        /// Requires the first signature file to exist as well as the video and PFX, and on success
        /// moves both inputs next to the new signature.
        /// </summary>
        public bool SecondSignVideoCMS(string strPathFileToSign, string strFileNameFirstSign, string strPathFilePfx, string strPassword, string strOutputPath, string strFileNameOfSign, bool bWithSara, ref string strRet)
        {
            bool bRet = true;
            strRet = String.Empty;
            CCheckLicense objCheckLicense = new CCheckLicense();
            int iLicense = objCheckLicense.IsSerialNumberCorrect(ref strRet);
            if (iLicense < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Soporte Ejemplo.";
                return false;
            }
            //Comprobar que el fichero existe
            if (!File.Exists(strPathFileToSign))
            {
                strRet = "SecondSignVideoCMS - Error, Fichero: " + strPathFileToSign + " no existe.";
                return false;
            }
            //Comprobar que la primera firma existe
            if (!File.Exists(strFileNameFirstSign))
            {
                strRet = "SecondSignVideoCMS - Error, Fichero: " + strFileNameFirstSign + " no existe.";
                return false;
            }
            //Comprobar que el pfx existe
            if (!File.Exists(strPathFilePfx))
            {
                strRet = "SecondSignVideoCMS - Error, Fichero: " + strPathFilePfx + " no existe.";
                return false;
            }
            // Comprobar que existe el directorio de salida, si no crearlo
            try
            {
                if (!Directory.Exists(strOutputPath))
                {
                    Directory.CreateDirectory(strOutputPath);
                }
            }
            catch (System.Exception e)
            {
                strRet = "SecondSignVideoCMS - Error, Directorio ( " + e.Message + " )";
                return false;
            }
            // Cargar el certificado
            X509Certificate2 x509client;
            try
            {
                x509client = new X509Certificate2(strPathFilePfx, strPassword);
            }
            catch (CryptographicException ex)
            {
                strRet = "SecondSignVideoCMS - Error: " + ex.Message;
                return false;
            }

            //Comprobación de la revocacion a traves de la red Sara         
            if (bWithSara)
            {
                string strb64cert = System.Convert.ToBase64String(x509client.GetRawCertData());
                OCSPStatus vResp;
                try
                {
                    Revocado objRevocado = new Revocado();
                    vResp = objRevocado.ValidarCerAFirma(strb64cert, ref strRet);
                    if ((vResp == OCSPStatus.Invalid) || (vResp == OCSPStatus.Revoked))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    strRet = "SecondSignVideoCMS - ERROR: '" + e.Message + "' ";
                    return false;
                }
            }

            //COMPROBANDO FECHA CADUCIDAD CERTIFICADO
            CertTools objCertTools = new CertTools();

            if (objCertTools.ExpirationCheck(x509client.NotAfter, x509client.NotBefore))
            {
                strRet = "Certificado caducado";
                return false;
            }

            FileStream dataFS = null;
            FileStream dataSigFS = null;
            FileStream msgFS = null;

            try
            {
                //Abrir el fichero original
                dataFS = new FileStream(strPathFileToSign, FileMode.Open, FileAccess.Read);
                //Abrir el fichero de la primera firma
                dataSigFS = new FileStream(strFileNameFirstSign, FileMode.Open, FileAccess.Read);
                //Asigno memoria.
                int lenVideo = Convert.ToInt32(dataFS.Length);
                int lenSignature = Convert.ToInt32(dataSigFS.Length);
                // Example: a 1,000-byte video and a 300-byte first signature give a 1,300-byte
                // buffer, with the video at 0 to 999 and the signature at 1,000 to 1,299. A
                // verifier must rebuild the bytes in this same order.
                byte[] msg = new byte[lenVideo + lenSignature];
                //Paso los ficheros al buffer
                dataFS.Read(msg, 0, lenVideo);
                // Written at offset lenVideo, so the first signature follows the video with no
                // separator.
                dataSigFS.Read(msg, lenVideo, lenSignature);
                //Firmo
                ContentInfo contentInfo = new ContentInfo(msg);
                SignedCms signedCms = new SignedCms(contentInfo, true);
                CmsSigner cmsSigner = new CmsSigner(x509client);
                cmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());
                signedCms.ComputeSignature(cmsSigner);
                byte[] signBuffer = signedCms.Encode();
                //Abrir el fichero destino de la firma
                msgFS = new FileStream(strOutputPath + @"\" + Path.GetFileName(strFileNameOfSign), FileMode.Create, FileAccess.Write);
                //Escribo
                msgFS.Write(signBuffer, 0, signBuffer.Length);
            }
            catch (System.Exception ex)
            {
                strRet = "SecondSignVideoCMS - Error ( " + ex.Message + " )";
                bRet = false;
            }
            finally
            {
                if (dataFS != null)
                {
                    dataFS.Close();
                }
                if (dataSigFS != null)
                {
                    dataSigFS.Close();
                }
                if (msgFS != null)
                {
                    msgFS.Close();
                }

                // On success both the video and the first signature move into the output folder,
                // so the three files stay together; a file already there stays.
                if (bRet)
                {
                    try
                    {
                        // Each input is checked and moved on its own. If the video moves and the
                        // signature move then fails, the video stays in the output folder while
                        // bRet becomes false.
                        if (!EstaEnSalida(strPathFileToSign, strOutputPath))
                        {
                            File.Delete(strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                            File.Move(strPathFileToSign, strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                        }
                        if (!EstaEnSalida(strFileNameFirstSign, strOutputPath))
                        {
                            File.Delete(strOutputPath + @"\" + Path.GetFileName(strFileNameFirstSign));
                            File.Move(strFileNameFirstSign, strOutputPath + @"\" + Path.GetFileName(strFileNameFirstSign));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        strRet = "SecondSignVideoCMS - Error ( " + ex.Message + " )";
                        bRet = false;
                    }
                }
            }
            alzheimer();
            return bRet;
        }

        /// <summary>
        /// Same flow as SignVideoCMS, but the signature comes from SignMsgSC, which adds a
        /// timestamp token fetched from the TSA at strTsaUrl with the given user and password. A
        /// TSA failure surfaces in the catch before the output file is opened, so nothing is
        /// written.
        /// </summary>
        public bool TsaSignVideoCMS(string strTsaUrl, string strTsaUsr, string strTsaPass, string strPathFileToSign, string strPathFilePfx, string strPassword, string strOutputPath, string strFileNameOfSign, bool bWithSara, ref string strRet)
        {
            bool bRet = true;
            strRet = String.Empty;
            CCheckLicense objCheckLicense = new CCheckLicense();
            int iLicense = objCheckLicense.IsSerialNumberCorrect(ref strRet);
            if (iLicense < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Soporte Ejemplo.";
                return false;
            }
            //Comprobar que el fichero existe
            if (!File.Exists(strPathFileToSign))
            {
                strRet = "TsaSignVideoCMS - Error, Fichero: " + strPathFileToSign + " no existe.";
                return false;
            }
            //Comprobar que el pfx existe
            if (!File.Exists(strPathFilePfx))
            {
                strRet = "TsaSignVideoCMS - Error, Fichero: " + strPathFilePfx + " no existe.";
                return false;
            }
            // Comprobar que existe el directorio de salida, si no crearlo
            try
            {
                if (!Directory.Exists(strOutputPath))
                {
                    Directory.CreateDirectory(strOutputPath);
                }
            }
            catch (System.Exception e)
            {
                strRet = "TsaSignVideoCMS - Error, Directorio ( " + e.Message + " )";
                return false;
            }
            // Cargar el certificado
            X509Certificate2 x509client;
            try
            {
                x509client = new X509Certificate2(strPathFilePfx, strPassword);
            }
            catch (CryptographicException ex)
            {
                strRet = "TsaSignVideoCMS - Error, Certificado ( " + ex.Message + " )";
                return false;
            }
            //Comprobacion de la revocacion a traves de la red Sara                    
            if (bWithSara)
            {
                string strb64cert = System.Convert.ToBase64String(x509client.GetRawCertData());
                OCSPStatus vResp;
                try
                {
                    Revocado objRevocado = new Revocado();
                    vResp = objRevocado.ValidarCerAFirma(strb64cert, ref strRet);
                    if ((vResp == OCSPStatus.Invalid) || (vResp == OCSPStatus.Revoked))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    strRet = "TsaSignVideoCMS - ERROR: '" + e.Message + "' ";
                    return false;
                }
            }

            //COMPROBANDO FECHA CADUCIDAD CERTIFICADO
            CertTools objCertTools = new CertTools();

            if (objCertTools.ExpirationCheck(x509client.NotAfter, x509client.NotBefore))
            {
                strRet = "TsaSignVideoCMS - Certificado caducado";
                return false;
            }

            FileStream dataFS = null;
            FileStream msgFS = null;

            try
            {
                //Abrir el fichero original
                dataFS = new FileStream(strPathFileToSign, FileMode.Open, FileAccess.Read);
                //Asigno memoria.
                int lenVideo = Convert.ToInt32(dataFS.Length);
                byte[] msg = new byte[lenVideo];
                //Paso el fichero al buffer
                dataFS.Read(msg, 0, lenVideo);
                //Firmo
                byte[] signBuffer = SignMsgSC(strTsaUrl, strTsaUsr, strTsaPass, msg, x509client, true);
                //Abrir el fichero destino de la firma
                msgFS = new FileStream(strOutputPath + @"\" + Path.GetFileName(strFileNameOfSign), FileMode.Create, FileAccess.Write);
                //Escribo
                msgFS.Write(signBuffer, 0, signBuffer.Length);

            }
            catch (System.Exception ex)
            {
                strRet = "TsaSignVideoCMS - ERROR ( " + ex.Message + " )";
                bRet = false;
            }
            finally
            {
                if (dataFS != null)
                {
                    dataFS.Close();
                }
                if (msgFS != null)
                {
                    msgFS.Close();
                }

                // As in SignVideoCMS, the video moves into the output folder only on success and
                // only when it is not already there.
                if (bRet)
                {
                    try
                    {
                        if (!EstaEnSalida(strPathFileToSign, strOutputPath))
                        {
                            File.Delete(strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                            File.Move(strPathFileToSign, strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        strRet = "TsaSignVideoCMS - ERROR ( " + ex.Message + " )";
                        bRet = false;
                    }
                }
            }
            alzheimer();
            return bRet;
        }
        /// <summary>
        /// Combines SecondSignVideoCMS and TsaSignVideoCMS: the buffer holds the video followed by
        /// the first signature, and SignMsgSC signs and timestamps it.
        /// </summary>
        public bool SecondTsaSignVideoCMS(string strTsaUrl, string strTsaUsr, string strTsaPass, string strPathFileToSign, string strFileNameFirstSign, string strPathFilePfx, string strPassword, string strOutputPath, string strFileNameOfSign, bool bWithSara, ref string strRet)
        {
            bool bRet = true;
            strRet = String.Empty;
            CCheckLicense objCheckLicense = new CCheckLicense();
            int iLicense = objCheckLicense.IsSerialNumberCorrect(ref strRet);
            if (iLicense < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Soporte Ejemplo.";
                return false;
            }
            //Comprobar que el fichero existe
            if (!File.Exists(strPathFileToSign))
            {
                strRet = "SecondTsaSignVideoCMS - Error, Fichero: " + strPathFileToSign + " no existe.";
                return false;
            }
            //Comprobar que la primera firma existe
            if (!File.Exists(strFileNameFirstSign))
            {
                strRet = "SecondTsaSignVideoCMS - Error, Fichero: " + strFileNameFirstSign + " no existe.";
                return false;
            }
            //Comprobar que el pfx existe
            if (!File.Exists(strPathFilePfx))
            {
                strRet = "SecondTsaSignVideoCMS - Error, Fichero: " + strPathFilePfx + " no existe.";
                return false;
            }
            // Comprobar que existe el directorio de salida, si no crearlo
            try
            {
                if (!Directory.Exists(strOutputPath))
                {
                    Directory.CreateDirectory(strOutputPath);
                }
            }
            catch (System.Exception e)
            {
                strRet = "SecondTsaSignVideoCMS - Error, Directorio ( " + e.Message + " )";
                return false;
            }
            // Cargar el certificado
            X509Certificate2 x509client;
            try
            {
                x509client = new X509Certificate2(strPathFilePfx, strPassword);
            }
            catch (CryptographicException ex)
            {
                strRet = "SecondTsaSignVideoCMS - Error, Certificado ( " + ex.Message + " )";
                return false;
            }

            //Comprobacion de la revocacion a traves de la red Sara
            if (bWithSara)
            {
                string strb64cert = System.Convert.ToBase64String(x509client.GetRawCertData());
                OCSPStatus vResp;
                try
                {
                    Revocado objRevocado = new Revocado();
                    vResp = objRevocado.ValidarCerAFirma(strb64cert, ref strRet);
                    if ((vResp == OCSPStatus.Invalid) || (vResp == OCSPStatus.Revoked))
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    strRet = "SecondTsaSignVideoCMS - ERROR: '" + e.Message + "' ";
                    return false;
                }
            }

            //COMPROBANDO FECHA CADUCIDAD CERTIFICADO
            CertTools objCertTools = new CertTools();

            if (objCertTools.ExpirationCheck(x509client.NotAfter, x509client.NotBefore))
            {
                strRet = "SecondTsaSignVideoCMS - Certificado caducado";
                return false;
            }

            FileStream dataFS = null;
            FileStream dataSigFS = null;
            FileStream msgFS = null;

            try
            {
                //Abrir el fichero original
                dataFS = new FileStream(strPathFileToSign, FileMode.Open, FileAccess.Read);
                //Abrir el fichero de la primera firma
                dataSigFS = new FileStream(strFileNameFirstSign, FileMode.Open, FileAccess.Read);

                int lenVideo = Convert.ToInt32(dataFS.Length);
                int lenSignature = Convert.ToInt32(dataSigFS.Length);
                // Same layout as in SecondSignVideoCMS: the video first, then the first signature
                // right after it.
                byte[] msg = new byte[lenVideo + lenSignature];
                //Paso los ficheros al buffer
                dataFS.Read(msg, 0, lenVideo);
                dataSigFS.Read(msg, lenVideo, lenSignature);

                byte[] signBuffer = SignMsgSC(strTsaUrl, strTsaUsr, strTsaPass, msg, x509client, true);
                //Abrir el fichero destino de la firma
                msgFS = new FileStream(strOutputPath + @"\" + Path.GetFileName(strFileNameOfSign), FileMode.Create, FileAccess.Write);
                //Escribo
                msgFS.Write(signBuffer, 0, signBuffer.Length);

            }
            catch (System.Exception ex)
            {
                strRet = "SecondTsaSignVideoCMS - ERROR: " + ex.Message;
                bRet = false;
            }
            finally
            {
                if (dataFS != null)
                {
                    dataFS.Close();
                }
                if (msgFS != null)
                {
                    msgFS.Close();
                }
                // Closed last but still before the move, so neither input is open when it is
                // moved.
                if (dataSigFS != null)
                {
                    dataSigFS.Close();
                }
                // The video and the first signature each move only when they are not already in
                // the output folder.
                if (bRet)
                {
                    try
                    {
                        if (!EstaEnSalida(strPathFileToSign, strOutputPath))
                        {
                            File.Delete(strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                            File.Move(strPathFileToSign, strOutputPath + @"\" + Path.GetFileName(strPathFileToSign));
                        }
                        if (!EstaEnSalida(strFileNameFirstSign, strOutputPath))
                        {
                            File.Delete(strOutputPath + @"\" + Path.GetFileName(strFileNameFirstSign));
                            File.Move(strFileNameFirstSign, strOutputPath + @"\" + Path.GetFileName(strFileNameFirstSign));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        strRet = "SecondTsaSignVideoCMS - ERROR: " + ex.Message;
                        bRet = false;
                    }
                }
            }
            alzheimer();
            return bRet;
        }


        /// <summary>
        /// Signs msg with .NET's SignedCms, then reopens the result in BouncyCastle to attach a TSA
        /// timestamp as an unsigned attribute of the signer. Unsigned attributes lie outside the
        /// signed data, so adding the token after signing leaves the signature valid. The token is
        /// taken over the signature value, not over msg.
        /// </summary>
        public static byte[] SignMsgSC(string TsaUrl, string TsaUsr, string TsaPass, byte[] msg, X509Certificate2 signerCert, bool detached)
        {
            //->Añadir el timestamp
            SignedCms signedCms = new SignedCms(new ContentInfo(msg), detached);
		// Same signer setup as the methods without a TSA: the signing time goes in as a signed
		// attribute.
		CmsSigner signer = new CmsSigner(signerCert);
		signer.SignedAttributes.Add(new Pkcs9SigningTime());
		// After this the signature value is final; the later steps only add unsigned data.
		signedCms.ComputeSignature(signer);

		//Source structur
		CmsSignedData m_cms = new CmsSignedData(signedCms.Encode());
		SignerInformationStore m_signers = m_cms.GetSignerInfos();
		// Only the first signer is kept, and SignedCms here holds just the one signer added above.
		// If there were none, m_signer would stay null and GetSignature below would throw.
		SignerInformation m_signer = null;
		// Assuming there's only one signer ...
		foreach (SignerInformation m_s in m_signers.GetSigners())
		{
			m_signer = m_s;
			break;
		}
		// Get the CMS File Signature
		byte[] m_sig = m_signer.GetSignature();

		//Build the Unauthenticated Attribute
		AttributeTable m_tAttr = new AttributeTable(GetTimestamp(TsaUrl, TsaUsr, TsaPass, m_sig));
		// ReplaceUnsignedAttributes swaps the signer's whole unsigned attribute set for the set
		// holding the timestamp.
		SignerInformation m_signer2 = SignerInformation.ReplaceUnsignedAttributes(m_signer, m_tAttr);

		// The new store holds only this signer, so ReplaceSigners leaves exactly one signer in the
		// output.
		SignerInformationStore signerStoreNew = new SignerInformationStore(m_signer2);

		//Create the Signature with timestamp
		CmsSignedData m_cms2 = CmsSignedData.ReplaceSigners(m_cms, signerStoreNew);
		// DER encoding of the SignedData, which the callers write out as the signature file.
		byte[] m_Signature = m_cms2.GetEncoded();
		return m_Signature;
        }

        /// <summary>
        /// Builds an unsigned attribute list with one attribute: the signature-timestamp OID paired
        /// with a set containing the TSA's token. The TSA receives only a SHA-1 hash of the
        /// signature value, computed through iTextSharp's helper.
        /// </summary>
        public static Asn1EncodableVector GetTimestamp(string tsaUrl, string tsaUsr, string tsaPass, byte[] signature)
        {
            byte[] digest = PdfEncryption.DigestComputeHash("SHA1", signature);
            VideoActasLib.CamerFirmaInterface.TsaClientCamerFirma objTsaClientCamerFirma = new VideoActasLib.CamerFirmaInterface.TsaClientCamerFirma(tsaUrl, tsaUsr, tsaPass);

             // Object identifier of the standard signature timestamp token attribute.
             const string id_aa_signatureTimeStampToken = "1.2.840.113549.1.9.16.2.14";
            // The TSA client returns the encoded token, and its outer structure is read as one
            // ASN.1 object.
            Asn1InputStream tempstream = new Asn1InputStream(new MemoryStream(objTsaClientCamerFirma.GetTimeStampToken(digest)));

            Asn1EncodableVector unauthAttrs = new Asn1EncodableVector();
            Asn1EncodableVector v = new Asn1EncodableVector();

            v.Add(new DerObjectIdentifier(id_aa_signatureTimeStampToken));
            // The cast requires the token to be an ASN.1 sequence; anything else throws
            // InvalidCastException, which reaches the calling signing method's catch.
            Asn1Sequence tspSequence = (Asn1Sequence)tempstream.ReadObject();
            v.Add(new DerSet((Asn1Encodable)tspSequence));
            // Attribute shape: SEQUENCE { OID, SET { token } }, the form that AttributeTable
            // expects.
            unauthAttrs.Add(new DerSequence(v));
            return unauthAttrs;
        }
        /// <summary>
        /// Shows the Windows certificate picker over the current user's personal store and returns
        /// the chosen certificate, or null when none is picked. The store is opened read-only and
        /// closed before returning.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            X509Certificate2Collection CertCol = store.Certificates;
            X509Certificate2 x509 = null;

            X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(CertCol, "Certificates", "Select one to sign", X509SelectionFlag.SingleSelection);
            if (scollection.Count > 0)
            {
                X509Certificate2Enumerator enumerator = scollection.GetEnumerator();
                enumerator.MoveNext();
                x509 = enumerator.Current;
            }
            store.Close();
            return x509;
        }
        /// <summary>
        /// True when strFile already is the file of its name in the output folder, so moving it
        /// there would delete it.
        /// </summary>
        private static bool EstaEnSalida(string strFile, string strOutputPath)
        {
            // Both paths go through GetFullPath, so a relative strFile resolves against the
            // current directory, and case is ignored: C:\Out\v.mp4 and c:\out\V.MP4 match.
            return String.Equals(Path.GetFullPath(strFile), Path.GetFullPath(strOutputPath + @"\" + Path.GetFileName(strFile)), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Forces a full collection, waits for the finalizers it queued to run, then passes -1 for
        /// both sizes to SetProcessWorkingSetSize, which asks Windows to trim the process working
        /// set; the return value is ignored. Called after signing so the arrays sized to the whole
        /// video can be reclaimed.
        /// </summary>
        public static void alzheimer()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
        }
    }
}
