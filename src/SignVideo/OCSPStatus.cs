/*
 * Revocation status codes: zero means good, and the other outcomes are negative.
 */
namespace SignVideo
{
    public enum OCSPStatus
    {
        Good = 0,
        Revoked = -1,
        Unknown = -2,
        Invalid = -3
    }

}
