/*
 * Plain result holders for verification: RetVerify holds the data of one signature, and RetTsa
 * holds a time-stamp outcome.
 */
using System;

namespace SignVideo
{
    public class RetVerify
    {
        public OCSPStatus EstadoRevocacion = OCSPStatus.Unknown;
        public string DesripRevocacion = string.Empty;
        public string NameCA = string.Empty;
        /// <summary>
        /// With these defaults, a result left unset reads as intact, trusted and unexpired.
        /// </summary>
        public bool Integro = true;
        public bool Caducado = false;
        public string SignedBy = string.Empty;
        public bool DeConfianza = true;
        public string SerialNamber = string.Empty;
        public string TipoSign = string.Empty;
        public DateTime FecDesde;
        public DateTime FecHasta;
        public int Version = 0;
        public DateTime FecFirma;
        public string AlgName = string.Empty;
        /// <summary>
        /// This field has no initializer, so it stays null unless it is assigned.
        /// </summary>
        public RetTsa RespTsa;
        public string FormatoCert = string.Empty;
        public string OIDSign = string.Empty;
    }
    public class RetTsa
    {
        public bool VerifyTimeStamp = false;
        public DateTime FecTsa;
        public string IssueTsa = string.Empty;
    }
}
