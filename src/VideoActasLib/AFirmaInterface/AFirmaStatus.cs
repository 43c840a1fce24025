/*
 * Mirrors the OCSPStatus values Good, Revoked, Unknown and Invalid, and adds Error with the value
 * -9.
 */
using System.Windows.Forms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Pkix;

namespace VideoActasLib.AFirmaInterface
{
    public enum AFirmaStatus
    {
        Good = 0,
        Revoked = -1,
        Unknown = -2,
        Invalid = -3,
        Error = -9
    }
}
