using System.IO;
using System.Text;
using System.Threading;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Xunit;

namespace Com.Zenvalor.Phoebe.Update.Tests
{
    public class AutoUpdateTests : UpdateTestBase
    {
        private readonly ManualResetEventSlim m_clReported = new ManualResetEventSlim();

        private UpdateState m_updateType = UpdateState.UpdateOption;

        private byte[] m_blRootPath;

        public AutoUpdateTests()
        {
            ServerFile("Program/1.0.0.2/Phoebe.exe", "exe 1.0.0.2");
            ServerVersionXml("Program", "Program/1.0.0.2/Version.xml",
                FileEntry("Phoebe.exe", "1.0.0.2", "Program/1.0.0.2/Phoebe.exe", Md5("exe 1.0.0.2")));
            ServerFile("Resource/1.0.0.2/Skin.xml", "skin 1.0.0.2");
            ServerVersionXml("Resource", "Resource/Version.xml",
                FileEntry("Skin.xml", "1.0.0.2", "Resource/1.0.0.2/Skin.xml", Md5("skin 1.0.0.2")));
            PhoebeUpdate.sm_UpdateState = UpdateState.AutoUpgradeDonwloadedCompleteDelegate;
        }

        /// <summary>
        /// Fields are written before Set, and the test thread reads them only after its wait
        /// succeeds.
        /// </summary>
        private void Report(UpdateState updateType, byte[] blRootPath)
        {
            m_updateType = updateType;
            m_blRootPath = blRootPath;
            m_clReported.Set();
        }

        //the resources report through no delegate
        private static void AssertProgramAndResourceDownloaded()
        {
            WaitFor(() => PhoebeUpdate.m_bResourceReady);
            // Files land under the Update folder in Program and Resource subfolders by their Path
            // names, with the served contents.
            Assert.Equal("exe 1.0.0.2", File.ReadAllText(m_sUpdateFolder + "\\Program\\Phoebe.exe"));
            Assert.Equal("skin 1.0.0.2", File.ReadAllText(m_sUpdateFolder + "\\Resource\\Skin.xml"));
            Assert.Equal("DownloadCompleted", Bookkeeping("ResourceDownloaded")["Downloaded"]["Status"].InnerText);
        }

        [Fact]
        public void DownloadsProgramAndResourcesInTheBackground()
        {
            ServerRootXml("1.0.0.2", "1.0.0.1");
            m_clUpdate.m_AutoUpdateDownloadedCompletedDelegate = Report;

            m_clUpdate.UpdateManager();

            Assert.True(m_clReported.Wait(30000));
            Assert.Equal(UpdateState.DownProgramAndResCompelteOption, m_updateType);
            // The reported bytes are the root.xml served for this test, with OldestVersion
            // 1.0.0.1.
            Assert.Contains("<OldestVersion>1.0.0.1</OldestVersion>", Encoding.UTF8.GetString(m_blRootPath));
            AssertProgramAndResourceDownloaded();
        }

        [Fact]
        public void AProgramOlderThanOldestVersionMustBeUpdatedBeforeAnythingIsFetched()
        {
            ServerRootXml("1.0.0.2", "1.0.0.2");
            m_clUpdate.m_AutoUpdateMustbeUpdatedDelegate = Report;
            bool? bRetcode = null;
            // The nullable flag stays null until the completion callback runs, so the wait can
            // tell "not yet" apart from a false result.
            m_clUpdate.m_LoadFileCompleteDelegate = b => bRetcode = b;

            m_clUpdate.UpdateManager();

            Assert.True(m_clReported.Wait(30000));
            Assert.Equal(UpdateState.DownProgramAndResCompelteMustUpdate, m_updateType);
            // Nothing of the program may be fetched before the host answers the must-update
            // report.
            Assert.False(Directory.Exists(m_sUpdateFolder + "\\Program"));

            // Handing back the reported bytes is the host's part; the test then expects a
            // successful completion and both downloads.
            m_clUpdate.RootXmlProcess(m_blRootPath);

            WaitFor(() => bRetcode.HasValue);
            Assert.True(bRetcode.Value);
            AssertProgramAndResourceDownloaded();
        }

        //a download callback in DownloadedQueueProcess holds m_oLock, then takes m_oProgramReady:
        //a host's RootXmlProcess that waits for m_oLock meanwhile must not hold m_oProgramReady
        [Fact]
        public void RootXmlProcessDuringADownloadCallbackDoesNotDeadlock()
        {
            byte[] blRootXml = Encoding.UTF8.GetBytes(ServerRootXml("1.0.0.2", "1.0.0.1"));
            Thread clHost = new Thread(() => m_clUpdate.RootXmlProcess(blRootXml));
            bool bProgramReadyTaken;
            // The test thread holds m_oLock here, as a download callback would, while the host
            // thread calls RootXmlProcess.
            lock (PhoebeUpdate.m_oLock)
            {
                clHost.Start();
                // The WaitSleepJoin flag shows the host thread has blocked, which with m_oLock
                // held here is expected to be on that lock.
                WaitFor(() => (clHost.ThreadState & ThreadState.WaitSleepJoin) != 0);
                // If the blocked host held m_oProgramReady, this attempt would give up after 5
                // seconds and the assert below would fail instead of hanging the run.
                bProgramReadyTaken = Monitor.TryEnter(PhoebeUpdate.m_oProgramReady, 5000);
                if (bProgramReadyTaken)
                {
                    Monitor.Exit(PhoebeUpdate.m_oProgramReady);
                }
            }
            Assert.True(clHost.Join(30000));
            Assert.True(bProgramReadyTaken);
        }
    }
}
