/*
 * Creates a fresh temporary directory holding the test PKI, adds its CA to the current user's Root
 * store and starts the servers as child processes in that directory. It then blocks until each
 * server is reachable, and Dispose undoes all of this. The @firma server takes its port, user,
 * password and certificate path from the same ConfigAFirmaIfc.xml, so client and server agree.
 * Parallel runs are off because tests share fixed ports and rewrite files in the working
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignVideo.Tests
{
    /// <summary>
    /// The test PKI, its CA in the user's Root store, and the servers the jobs call: the TSA and
    /// @firma stand-ins (stubs/servers) and two OpenSSL OCSP responders, one signing with the CA
    /// key and one with a key of its own.
    /// </summary>
    public class Entorno : IDisposable
    {
        public const string TsaUrl = "http://127.0.0.1:18318/tsa";
        public const string TsaUser = "tsa";
        public const string TsaPassword = "tsa-pruebas";
        public const string OcspUrl = "http://127.0.0.1:18888";
        public const string OcspFalsoUrl = "http://127.0.0.1:18889";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "actas-" + Guid.NewGuid().ToString("N"));
        public readonly Pki Pki;
        public readonly Firmante Bueno, Segundo, Revocado, Caducado, Ajeno;
        private readonly X509Certificate2 objCaStore;
        private readonly List<Process> lstProcs = new List<Process>();

        public Entorno()
        {
            Directory.CreateDirectory(Dir);
            // The random suffix gives each run a differently named CA, so a CA left in the Root
            // store by an earlier run does not clash with this one.
            Pki = new Pki(Dir, "CA Actas " + Guid.NewGuid().ToString("N").Substring(0, 8));
            Bueno = Pki.Emitir("Firmante Bueno", Pki.Ca, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
            Segundo = Pki.Emitir("Firmante Segundo", Pki.Ca, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
            Revocado = Pki.Emitir("Firmante Revocado", Pki.Ca, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), true);
            Caducado = Pki.Emitir("Firmante Caducado", Pki.Ca, DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(-1));
            // Self-signed, in no store: a signer whose CA this machine does not know.
            Ajeno = Pki.Emitir("Firmante Ajeno", null, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
            // Its key and certificate are written under the names the second OpenSSL responder
            // signs with, so that responder's answers come from a key that does not chain to the
            // CA.
            Firmante objFalso = Pki.Emitir("Respondedor Falso", null, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
            Pki.WritePem("falso.pem", objFalso.Cert);
            Pki.WritePem("falso.key", objFalso.Key);

            // The certificate is kept in a field so Dispose removes the very certificate added
            // here.
            objCaStore = new X509Certificate2(Pki.Ca.Cert.GetEncoded());
            X509Store objStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            objStore.Open(OpenFlags.ReadWrite);
            objStore.Add(objCaStore);
            objStore.Close();

            // On failure, Dispose kills any server already started, removes the CA and deletes the
            // directory before the exception goes on.
            try
            {
                Start();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        private void Start()
        {
            XmlDocument xmlConf = new XmlDocument();
            xmlConf.Load("ConfigAFirmaIfc.xml");
            string strAFirma = xmlConf.SelectSingleNode("/config/IP_AFIRMA").InnerText;
            string strServers = Path.Combine(RepoRoot(), "stubs", "servers", "bin", "Debug", "net10.0", "servers.dll");
            // CertOut is made absolute because the child runs in Dir, and GetFullPath resolves the
            // relative setting against this process's current directory instead.
            Start("dotnet", "\"" + strServers + "\" --TsaPort 18318 --TsaUser " + TsaUser + " --TsaPassword " + TsaPassword
                + " --AFirmaPort " + strAFirma.Split(':')[1] + " --AFirmaUser " + xmlConf.SelectSingleNode("/config/USUARIO").InnerText
                + " --AFirmaPassword " + xmlConf.SelectSingleNode("/config/CONTRASENA").InnerText
                + " --CertOut \"" + Path.GetFullPath(xmlConf.SelectSingleNode("/config/RUTA_CERTIFICADO_AFIRMA").InnerText) + "\""
                + " --Ca \"" + Pki.Path("ca.pem") + "\" --Index \"" + Pki.Path("index.txt") + "\"");
            // The bare file names resolve in Dir, the child's working directory. The call waits
            // for the "ACCEPT" line, and -ignore_err keeps the responder serving after a malformed
            // request.
            Start("openssl", "ocsp -ignore_err -port 18888 -index index.txt -CA ca.pem -rsigner ca.pem -rkey ca.key", "ACCEPT");
            Start("openssl", "ocsp -ignore_err -port 18889 -index index.txt -CA ca.pem -rsigner falso.pem -rkey falso.key", "ACCEPT");
            // OpenSSL's responder says when it listens; a bare connection to it would stall it.
            foreach (int iPort in new[] { 18318, int.Parse(strAFirma.Split(':')[1]) })
            {
                WaitPort(iPort);
            }
        }

        private static string RepoRoot()
        {
            string strDir = AppDomain.CurrentDomain.BaseDirectory;
            // The loop climbs toward Security.sln, and TrimEnd('/') is needed because
            // GetDirectoryName("/r/tests/bin/") returns "/r/tests/bin" (the same directory), while
            // the trimmed path gives "/r/tests". If no ancestor holds the file, the root yields
            // null and Path.Combine throws.
            while (!System.IO.File.Exists(Path.Combine(strDir, "Security.sln")))
            {
                strDir = Path.GetDirectoryName(strDir.TrimEnd('/'));
            }
            return strDir;
        }

        private void Start(string file, string args, string strReady = null)
        {
            ManualResetEvent objReady = new ManualResetEvent(false);
            // Both streams are redirected and read asynchronously, which drains the pipes and lets
            // the handler spot the ready line on either one.
            ProcessStartInfo objInfo = new ProcessStartInfo(file, args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            Process objProc = Process.Start(objInfo);
            DataReceivedEventHandler objHandler = (s, e) =>
            {
                if (strReady != null && e.Data != null && e.Data.Contains(strReady))
                {
                    objReady.Set();
                }
            };
            objProc.OutputDataReceived += objHandler;
            objProc.ErrorDataReceived += objHandler;
            objProc.BeginOutputReadLine();
            objProc.BeginErrorReadLine();
            // The process is listed before the wait, so a timeout still leaves it for Dispose to
            // kill.
            lstProcs.Add(objProc);
            if (strReady != null && !objReady.WaitOne(60000))
            {
                throw new TimeoutException(file + " " + args + " never started");
            }
        }

        private static void WaitPort(int port)
        {
            // A TCP connection is tried every 200 ms for up to 60 seconds, and the first success
            // closes it at once and returns.
            for (DateTime dtEnd = DateTime.Now.AddSeconds(60); DateTime.Now < dtEnd; Thread.Sleep(200))
            {
                try
                {
                    using (TcpClient objClient = new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                }
            }
            throw new TimeoutException("Port " + port + " never opened");
        }

        public string Escribir(string name, byte[] content)
        {
            string strPath = Pki.Path(name);
            System.IO.File.WriteAllBytes(strPath, content);
            return strPath;
        }

        public void Dispose()
        {
            foreach (Process objProc in lstProcs)
            {
                try
                {
                    // Kill on an exited process throws InvalidOperationException, which is ignored
                    // so the rest of the cleanup still runs.
                    objProc.Kill();
                    objProc.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
            }
            X509Store objStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            objStore.Open(OpenFlags.ReadWrite);
            objStore.Remove(objCaStore);
            objStore.Close();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Every class marked [Collection("Entorno")] shares one instance, which is created before the
    /// first of them runs and disposed after the last.
    /// </summary>
    [CollectionDefinition("Entorno")]
    public class EntornoCollection : ICollectionFixture<Entorno>
    {
    }
}
