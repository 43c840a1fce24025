/*
 * Public entry points for CMS signing of video files: first or second signature, with or without a
 * time-stamp authority. Each method creates a CSignVideoFiles, forwards its arguments, disposes
 * it, and calls alzheimer before returning the result.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System;
namespace SignVideo
{
    public class SignVideoFiles
    {

        /// <summary>
        /// Win32 call that sets the working-set limits of a process; passing -1 for both limits
        /// asks Windows to trim the working set.
        /// </summary>
        [DllImport("kernel32.dll",EntryPoint = "SetProcessWorkingSetSize", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

        public bool SignCMS(string PathFileToSign, string PathFilePfx, string Password, string OutputPath, string FileNameOfSign, bool bWithRedSara, ref string Ret)
        {

            CSignVideoFiles oSCS = new CSignVideoFiles();
            bool bRet = oSCS.SignVideoCMS(PathFileToSign, PathFilePfx, Password, OutputPath, FileNameOfSign, bWithRedSara,ref Ret);


            oSCS.Dispose();
            // This runs after Dispose, so the resources just released can be collected before the
            // working set is trimmed.
            alzheimer();

            return bRet;
        }

        public bool SecondSignCMS(string PathFileToSign, string FileNameFirstSign, string PathFilePfx, string Password, string OutputPath, string FileNameOfSign, bool bWithRedSara, ref string Ret)
        {
            CSignVideoFiles oSCS = new CSignVideoFiles();
            bool bRet = oSCS.SecondSignVideoCMS(PathFileToSign,  FileNameFirstSign, PathFilePfx, Password, OutputPath, FileNameOfSign, bWithRedSara, ref Ret);
            oSCS.Dispose();
            alzheimer();

            return bRet;
        }


        public bool TsaSignCMS(string TsaUrl, string TsaUsr, string TsaPass, string PathFileToSign, string PathFilePfx, string Password, string OutputPath, string FileNameOfSign, bool bWithRedSara, ref string Ret)
        {
            CSignVideoFiles oSCS = new CSignVideoFiles();
            bool bRet = oSCS.TsaSignVideoCMS(TsaUrl, TsaUsr, TsaPass, PathFileToSign, PathFilePfx, Password, OutputPath, FileNameOfSign, bWithRedSara, ref Ret);
            oSCS.Dispose();
            alzheimer();

            return bRet;
        }

        public bool SecondTsaSignCMS(string TsaUrl, string TsaUsr, string TsaPass, string PathFileToSign, string strFileNameFirstSign, string PathFilePfx, string Password, string OutputPath, string FileNameOfSign, bool bWithRedSara, ref string Ret)
        {
            CSignVideoFiles oSCS = new CSignVideoFiles();
            bool bRet = oSCS.SecondTsaSignVideoCMS(TsaUrl, TsaUsr, TsaPass, PathFileToSign, strFileNameFirstSign, PathFilePfx, Password, OutputPath, FileNameOfSign, bWithRedSara, ref Ret);
            oSCS.Dispose();
            alzheimer();

            return bRet;
        }

        /// <summary>
        /// Forces a full collection, waits for pending finalizers, then trims the working set of
        /// the current process; the Win32 return value is ignored.
        /// </summary>
        public static void alzheimer()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
        }



    }
}
