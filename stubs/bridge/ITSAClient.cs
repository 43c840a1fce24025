// Stand-in for iTextSharp 5.2's ITSAClient, in the form the code calls it.
namespace iTextSharp.text.pdf
{
    public interface ITSAClient
    {
        int GetTokenSizeEstimate();

        byte[] GetTimeStampToken(byte[] imprint);
    }
}
