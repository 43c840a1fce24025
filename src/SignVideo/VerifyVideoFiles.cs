/*
 * Public entry points for verifying video signatures. Each method creates a CVerifyVideoFiles,
 * forwards its arguments with Ret by reference, then calls alzheimer to force a garbage collection
 * and trim the working set before returning. The two-signature methods return a two-element array
 * with the first signature's result at index 0 and the second's at index 1.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace SignVideo
{
    public class VerifyVideoFiles
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SetProcessWorkingSetSize(IntPtr process, IntPtr minimumWorkingSetSize, IntPtr maximumWorkingSetSize);

        public RetVerify VerifySignOcsp(string FileNameVideo, string FileNameSigned, string OcspUrl, bool bWithRedSara, ref string Ret)
        {
            RetVerify retVeri = new RetVerify();
            CVerifyVideoFiles objCVerifyVideoFiles = new CVerifyVideoFiles();

            retVeri = objCVerifyVideoFiles.VerifySignOCSPCms(FileNameVideo, FileNameSigned, OcspUrl, bWithRedSara, ref Ret);

            alzheimer();
            return retVeri;
        }
        public RetVerify[] VerifyTwoSignOcsp(string FileNameVideo, string FileNameFirstSign, string FileNameSigned, string OcspUrl, bool bWithRedSara, ref string Ret)
        {
            // This array is replaced by the one that VerifySignsOCSPCms returns.
            RetVerify[] retVeri = new RetVerify[2];
            CVerifyVideoFiles objCVerifyVideoFiles = new CVerifyVideoFiles();

            retVeri = objCVerifyVideoFiles.VerifySignsOCSPCms(FileNameVideo, FileNameFirstSign, FileNameSigned, OcspUrl, bWithRedSara, ref Ret);

            alzheimer();
            return retVeri;
        }
        public RetVerify VerifySign(string FileNameVideo, string FileNameSigned, bool bWithRedSara, ref string Ret)
        {
            RetVerify retVeri = new RetVerify();
            CVerifyVideoFiles objCVerifyVideoFiles = new CVerifyVideoFiles();

            retVeri = objCVerifyVideoFiles.VerifySignCms(FileNameVideo, FileNameSigned, bWithRedSara, ref Ret);

            alzheimer();

            return retVeri;
        }
        public RetVerify[] VerifyTwoSigns(string FileNameVideo, string FileNameFirstSign, string FileNameSigned, bool bWithRedSara, ref string strRet)
        {
            // Index 0 checks the first signature against the video alone. Index 1 stays null until
            // the second check below, which runs after a collection so the first check's buffers
            // can be reclaimed. Both calls receive the same strRet.
            RetVerify[] retVeri = { new CVerifyVideoFiles().VerifySignCms(FileNameVideo, FileNameFirstSign, bWithRedSara, ref strRet), null };
            alzheimer();
            CVerifyVideoFiles objCVerifyVideoFiles = new CVerifyVideoFiles();
            retVeri[1] = objCVerifyVideoFiles.VerifySecondSignCms(FileNameVideo, FileNameFirstSign, FileNameSigned, bWithRedSara, ref strRet);
            alzheimer();
            return retVeri;
        }
        /// <summary>
        /// Same forced collection and working-set trim as CSignVideoFiles.alzheimer.
        /// </summary>
        public static void alzheimer()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
        }
    }
}
