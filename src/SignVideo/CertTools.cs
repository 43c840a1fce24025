/*
 * Reads certificates from the current user's Windows stores, parses them with BouncyCastle, and
 * checks trust and validity. Distinguished names are treated as plain comma-split strings. GetCA
 * and GetCN pull the name parts out of them, and GetSubordinatedCert matches GetCA's result
 * against subject names. Trust comes from building a .NET X509Chain, and the BouncyCastle overload
 * converts its input and delegates to the .NET one.
 */
using System;
using System.Linq;

using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Tls;
using System.Security.Cryptography;

namespace SignVideo
{
    class CertTools
    {
        /// <summary>
        /// Finds Cert's issuer, first among intermediate CAs and then among roots. It returns the
        /// intermediate only when a root matching that intermediate's own issuer exists, returns
        /// the root when Cert was issued directly by one, and returns null otherwise.
        /// </summary>
        public Org.BouncyCastle.X509.X509Certificate GetSubordinatedCert(Org.BouncyCastle.X509.X509Certificate Cert)
        {
            X509Store Raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            Raiz.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection CertsRaiz = new X509Certificate2Collection(Raiz.Certificates);
            Raiz.Close();

            X509Store SubOrdinado = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            SubOrdinado.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection CertsSubOrdinado = new X509Certificate2Collection(SubOrdinado.Certificates);
            SubOrdinado.Close();

            // The issuer name is the CN, or else the joined OUs; when both are empty the
            // organization is used instead.
            string[] Issuer = GetCA(Cert.IssuerDN.ToString());
            string strIssuer = Issuer[0];
            if (Issuer[0] == "") { strIssuer = Issuer[1]; }

            Org.BouncyCastle.X509.X509CertificateParser CertificateParser = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate CertEmisor = null;

            bool bFound = false;
            // The match is a substring test on the subject DN, so the first certificate whose
            // subject contains the name wins; an empty name matches the first certificate scanned.
            foreach (X509Certificate2 cert in CertsSubOrdinado)
            {
                CertEmisor = CertificateParser.ReadCertificate(cert.GetRawCertData());
                if (CertEmisor.SubjectDN.ToString().Contains(strIssuer))
                {
                    bFound = true;
                    break;
                }
            }

            if (bFound)//Estamos trabajando con un certificado subordinado
            {
                string[] StrIssuerSubor = GetCA(CertEmisor.IssuerDN.ToString());
                strIssuer = StrIssuerSubor[0];
                if (StrIssuerSubor[0] == "") { strIssuer = StrIssuerSubor[1]; }

                // The subordinate CA is the issuer; it is returned once its own root is trusted.
                foreach (X509Certificate2 cert in CertsRaiz)
                {
                    Org.BouncyCastle.X509.X509Certificate CertRaiz = CertificateParser.ReadCertificate(cert.GetRawCertData());
                    if (CertRaiz.SubjectDN.ToString().Contains(strIssuer)) { return CertEmisor; }
                }
            }
            else//No estamos con un ceritificado subordinado
            {
                foreach (X509Certificate2 cert in CertsRaiz)
                {
                    Org.BouncyCastle.X509.X509Certificate CertRaiz = CertificateParser.ReadCertificate(cert.GetRawCertData());
                    if (CertRaiz.SubjectDN.ToString().Contains(strIssuer)) { return CertRaiz; }
                }
            }

            // This is reached when no root matches, including when a matching intermediate's root
            // is absent.
            return null;
        }

        /// <summary>
        /// Returns the first CN value, or an empty string if there is none. A quoted CN holding a
        /// comma is split by Split, so it is rejoined: CN="Alpha,Beta",O=X gives the pieces
        /// CN="Alpha and Beta", and the result is Alpha, Beta with both quotes dropped.
        /// </summary>
        public string GetCN(string strNombre)
        {
            string[] Nombres = strNombre.Split(',');
            for (int i = 0; i < Nombres.Length; i++)
            {
                int TemNom = Nombres[i].IndexOf("CN=");
                if (TemNom >= 0)
                {
                    if (Nombres[i].Substring(TemNom + 3, 1) == "\"")
                    {
                        return Nombres[i].Substring(TemNom + 4) + ", " + Nombres[i + 1].Substring(0, Nombres[i + 1].Length - 1);
                    }
                    else
                    {
                        return Nombres[i].Substring(TemNom + 3);
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Returns true when the local current time is before fNoBefore or after fNoAfter; note
        /// that the not-after date is the first argument.
        /// </summary>
        public bool ExpirationCheck(DateTime fNoAfter, DateTime fNoBefore)
        {
            if (DateTime.Compare(DateTime.Now, fNoBefore) < 0 || DateTime.Compare(DateTime.Now, fNoAfter) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns two strings: [0] is the last CN, or all OU values joined with " - " when there
        /// is no CN, and [1] is the last O. For CN=Sub,OU=A,OU=B,O=Org this gives Sub and Org;
        /// without the CN it gives A - B and Org.
        /// </summary>
        public string[] GetCA(string strNombre)
        {
            string[] strDatosCer = { "", "" };
            string CN = string.Empty, OU = string.Empty, O = string.Empty;
            string[] cadena = strNombre.Split(',');
            foreach (string traza in cadena)
            {
                int TemCN = traza.IndexOf("CN=");
                if (TemCN >= 0) { CN = traza.Substring(TemCN + 3); }
                int TemOU = traza.IndexOf("OU=");
                if (TemOU >= 0)
                {
                    OU = (OU.Length > 0) ? OU + " - " + traza.Substring(TemOU + 3) : traza.Substring(TemOU + 3);
                }
                int TemO = traza.IndexOf("O=");
                if (TemO >= 0)
                {
                    O = traza.Substring(TemO + 2);
                }
            }
            strDatosCer[0] = (CN.Length > 0) ? CN : OU;
            strDatosCer[1] = O;

            return strDatosCer;
        }

        /// <summary>
        /// Cert is trusted when its chain, completed with Certs and the user's and machine's stores,
        /// ends in a trusted root. Expiry and revocation are reported apart, so they are not checked here.
        /// </summary>
        public bool EsDeConfianza(string CA, string CN, X509Certificate2 Cert, X509Certificate2Collection Certs, out bool bConfianza, ref string strRetConfianza)
        {
            X509Chain objChain = new X509Chain();
            objChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            objChain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            // Certs only supplies certificates for path building; the root must still be trusted
            // by the system stores.
            objChain.ChainPolicy.ExtraStore.AddRange(Certs);
            bConfianza = objChain.Build(Cert);

            strRetConfianza += "      Confianza: " + bConfianza + "\r\n";

            // Always returns true, so the verdict travels only in bConfianza.
            return true;
        }

        /// <summary>
        /// Re-encodes each BouncyCastle certificate to DER as an X509Certificate2 so that the .NET
        /// chain builder can use it.
        /// </summary>
        public bool EsDeConfianza(string CA, string CN, Org.BouncyCastle.X509.X509Certificate Cert, Org.BouncyCastle.X509.X509Certificate[] Certs, out bool bConfianza, ref string strRetConfianza)
        {
            X509Certificate2Collection objCerts = new X509Certificate2Collection();
            foreach (Org.BouncyCastle.X509.X509Certificate objCert in Certs)
            {
                objCerts.Add(new X509Certificate2(objCert.GetEncoded()));
            }
            return EsDeConfianza(CA, CN, new X509Certificate2(Cert.GetEncoded()), objCerts, out bConfianza, ref strRetConfianza);
        }
    }
}
