using System;
using System.Security.Cryptography;
using System.Text;

namespace SignVideo
{
    class CGetCSV
    {
        // METODO QUE CONVIERTE UN ARRAY DE BYTES A UNA CADENA PARA CONVERTIR EL MD5 A CADENA
        public static string ByteToString(byte[] buff)
        {
            string sbinary = "";

            for (int i = 0; i < buff.Length; i++)
            {
                sbinary += buff[i].ToString("X2"); // hex format
            }
            return (sbinary);
        }

        // CONVIERTE UN ARRAY DE CARACTERES EN UN TEXTO ENTENDIBLE PARA EL SER HUMANO
        public string getString(byte[] text)
        {
            return new UTF8Encoding().GetString(text);
        }

      

        // METODO QUE CALCULA EL HASH-CSV
        public string GetDocCSV(byte[] keyByte, byte[] messageBytes)
        {
            string strRet = string.Empty;
            if (new CCheckLicense().IsSerialNumberCorrect(ref strRet) < 0)
            {
                strRet = strRet + "  -  Error: Número de serie de la licencia incorrecto. Consulte con Zentrix.";
                return strRet;
            }

            string strResp = ByteToString(new HMACMD5(keyByte).ComputeHash(messageBytes));
            return strResp;
        }
    }
}
