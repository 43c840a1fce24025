// Stand-in for the licence check CCheckLicense, which is not in the sources: it always refuses.
// No key, setting or date lets it pass.
namespace SignVideo
{
    class CCheckLicense
    {
        public int IsSerialNumberCorrect(ref string strRet)
        {
            strRet = "CCheckLicense - Error: no hay licencia válida en esta instalación";
            return -1;
        }
    }
}
