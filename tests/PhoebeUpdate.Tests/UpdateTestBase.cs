using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Com.Zenvalor.Phoebe.Stubs;
using Com.Zenvalor.Phoebe.Update;
using Xunit;

//PhoebeUpdate keeps static state and one app-data folder: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Com.Zenvalor.Phoebe.Update.Tests
{
    //Clears <public app data>\Update and starts the stand-in update server on a folder of the test's own
    public class UpdateTestBase : IDisposable
    {
        protected static readonly string m_sUpdateFolder = PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update";

        protected readonly PhoebeUpdate m_clUpdate = new PhoebeUpdate();

        private readonly string m_sServerFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private readonly HttpListener m_clListener;

        public UpdateTestBase()
        {
            if (Directory.Exists(m_sUpdateFolder))
            {
                Directory.Delete(m_sUpdateFolder, true);
            }

            TcpListener clFreePort = new TcpListener(IPAddress.Loopback, 0);
            clFreePort.Start();
            int iPort = ((IPEndPoint)clFreePort.LocalEndpoint).Port;
            clFreePort.Stop();

            Directory.CreateDirectory(m_sServerFolder);
            m_clListener = UpdateServer.Start(m_sServerFolder, iPort);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + iPort);
        }

        public void Dispose()
        {
            m_clListener.Close();
            Directory.Delete(m_sServerFolder, true);
        }

        //writes a file under the server's update/ folder and returns its MD5 as GetMd5 writes it
        protected string ServerFile(string sPath, string sContent)
        {
            string sFile = Path.Combine(m_sServerFolder, "update", sPath);
            Directory.CreateDirectory(Path.GetDirectoryName(sFile));
            File.WriteAllText(sFile, sContent);
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(sContent))).Replace("-", "").ToLowerInvariant();
        }

        protected void ServerRootXml(string sProgramVersion, string sOldestVersion)
        {
            ServerFile("root.xml", "<Update><Program><Version>" + sProgramVersion + "</Version><ForceVersion>1.0.0.1</ForceVersion>"
                + "<OldestVersion>" + sOldestVersion + "</OldestVersion><Descs><Desc>Faster start</Desc><Desc>Fixes</Desc></Descs>"
                + "</Program><Resource><Version>1.0.0.2</Version></Resource></Update>");
        }

        protected static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30)), "timed out");
        }
    }
}
