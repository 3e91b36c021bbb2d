/*
 * Base for the update tests. Each test gets an emptied Update folder under the shared app-data
 * path, a new PhoebeUpdate, and an UpdateServer on a free loopback port. The server serves a new
 * temporary folder and is reached by making it WebRequest's default proxy. Helpers write server
 * files, build Version.xml entries and root.xml, hash contents, poll conditions and load
 * bookkeeping files. Dispose drains the transport queue with one last request, then closes the
 * server and deletes its folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Com.Zenvalor.Phoebe.NetLink;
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
        /// <summary>
        /// The folder is static and shared by every test, which is why test parallelization is
        /// disabled.
        /// </summary>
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

            // Binding port 0 lets the system pick a free port; the listener is stopped so
            // UpdateServer can bind that port.
            TcpListener clFreePort = new TcpListener(IPAddress.Loopback, 0);
            clFreePort.Start();
            int iPort = ((IPEndPoint)clFreePort.LocalEndpoint).Port;
            clFreePort.Stop();

            Directory.CreateDirectory(m_sServerFolder);
            m_clListener = UpdateServer.Start(m_sServerFolder, iPort);
            // Every request then goes through this proxy, so the URL's host name is not resolved
            // and only its path selects a file.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + iPort);
        }

        public void Dispose()
        {
            //the transport answers one request at a time: once this one is answered, no callback of the test still runs
            ManualResetEventSlim clIdle = new ManualResetEventSlim();
            // The Wait result is ignored, so teardown goes on after 30 seconds even if the
            // transport never answers.
            RequestData clLast = new RequestData(Guid.NewGuid());
            clLast.CallbackFunc = new Callback();
            clLast.CallbackFunc.AddErrorDelegate((GID, errCode, requestData, sTag) => clIdle.Set());
            clLast.CallbackFunc.AddResponseDelegate((clGuid, clResponseData, sTag) => clIdle.Set());
            // This path maps to update/root.xml in the server folder; a 404 still reaches the
            // error delegate and signals.
            clLast.httpHead.HTTPHost = "download.example/update/root.xml";
            ThreadsManager.ThreadsManager.AssistantTrans(clLast);
            clIdle.Wait(30000);
            m_clListener.Close();
            Directory.Delete(m_sServerFolder, true);
        }

        protected void ServerFile(string sPath, string sContent)
        {
            string sFile = Path.Combine(m_sServerFolder, "update", sPath);
            Directory.CreateDirectory(Path.GetDirectoryName(sFile));
            File.WriteAllText(sFile, sContent);
        }

        //lower-case hex, as GetMd5 writes it
        protected static string Md5(string sContent)
        {
            // Hashes the UTF-8 bytes; BitConverter yields dash-separated upper-case pairs, which
            // become one lower-case string with no dashes.
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(sContent))).Replace("-", "").ToLowerInvariant();
        }

        protected static string FileEntry(string sPath, string sVersion, string sUrl, string sMd5)
        {
            // Values are concatenated without XML escaping, so callers pass plain text.
            return "<File><Path>" + sPath + "</Path><Version>" + sVersion + "</Version><Url>" + sUrl + "</Url><Md5>" + sMd5 + "</Md5></File>";
        }

        //Program/<version>/Version.xml or Resource/Version.xml
        protected void ServerVersionXml(string sType, string sPath, params string[] sFileEntries)
        {
            ServerFile(sPath, "<" + sType + "><Version>1.0.0.2</Version><Files>" + string.Concat(sFileEntries) + "</Files></" + sType + ">");
        }

        protected string ServerRootXml(string sProgramVersion, string sOldestVersion)
        {
            string sRootXml = "<Update><Program><Version>" + sProgramVersion + "</Version><ForceVersion>1.0.0.1</ForceVersion>"
                + "<OldestVersion>" + sOldestVersion + "</OldestVersion><Descs><Desc>Faster start</Desc><Desc>Fixes</Desc></Descs>"
                + "</Program><Resource><Version>1.0.0.2</Version></Resource></Update>";
            ServerFile("root.xml", sRootXml);
            return sRootXml;
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Polls up to 30 seconds and fails the test with "timed out" if the condition is still
            // false.
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30)), "timed out");
        }

        protected static XmlDocument Bookkeeping(string sName)
        {
            XmlDocument clXmlDoc = new XmlDocument();
            // Loads one of the bookkeeping files from the Update folder by name, without its .xml
            // extension.
            clXmlDoc.Load(m_sUpdateFolder + "\\" + sName + ".xml");
            return clXmlDoc;
        }
    }
}
