// Stand-in for the iTextSharp 5.2 names that the port spells otherwise, as extension members
// handed on to iTextSharp.LGPLv2.Core.
using System.Collections.Generic;
using System.IO;
using System.util;
using Org.BouncyCastle.Security;

namespace iTextSharp.text.pdf
{
    public static class Pdf52Names
    {
        extension(PdfName)
        {
            public static PdfName CONTENTS => PdfName.Contents;
            public static PdfName ADOBE_PPKLITE => PdfName.AdobePpklite;
        }

        extension(PdfSignatureAppearance appearance)
        {
            public static PdfName SELF_SIGNED => PdfSignatureAppearance.SelfSigned;

            public Stream GetRangeStream()
            {
                return appearance.RangeStream;
            }

            public void PreClose(Dictionary<PdfName, int> exclusionSizes)
            {
                appearance.PreClose(new NullValueDictionary<PdfName, int>(exclusionSizes));
            }
        }

        extension(PdfEncryption)
        {
            public static byte[] DigestComputeHash(string algorithm, byte[] data)
            {
                return DigestUtilities.CalculateDigest(algorithm, data);
            }
        }
    }
}
