using System.Collections.Generic;
using System.IO;
using System.Threading;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Xunit;

namespace Com.Zenvalor.Phoebe.Update.Tests
{
    public class ManualDownloadTests : UpdateTestBase
    {
        private readonly List<string> m_listProgress = new List<string>();

        private readonly List<bool> m_listComplete = new List<bool>();

        public ManualDownloadTests()
        {
            // Each report becomes "done/total name result", keeping the name after the last
            // backslash. The opening report has an empty name: LastIndexOf returns -1,
            // Substring(0) gives "", and the line reads "0/2  True" with two spaces.
            m_clUpdate.m_LoadFileProgressDelegate = (iComplete, iTotal, sFileName, bRes) =>
                m_listProgress.Add(iComplete + "/" + iTotal + " " + sFileName.Substring(sFileName.LastIndexOf('\\') + 1) + " " + bRes);
            m_clUpdate.m_LoadFileCompleteDelegate = bRetcode => m_listComplete.Add(bRetcode);
            ServerRootXml("1.0.0.2", "1.0.0.1");
            ServerFile("Program/1.0.0.2/Phoebe.exe", "exe 1.0.0.2");
        }

        //the host checks, then hands the root.xml bytes it was given to RootXmlProcess
        private void CheckThenDownload()
        {
            ManualResetEventSlim clChecked = new ManualResetEventSlim();
            byte[] blRootXml = null;
            m_clUpdate.m_CheckUpdateDelegate = (bType, blRoot, sDes) => { blRootXml = blRoot; clChecked.Set(); };
            PhoebeUpdate.sm_UpdateState = UpdateState.ManualCheck;
            m_clUpdate.UpdateManager();
            Assert.True(clChecked.Wait(30000));

            m_clUpdate.RootXmlProcess(blRootXml);

            // The first completion flag marks the end of the download run.
            WaitFor(() => m_listComplete.Count > 0);
        }

        [Fact]
        public void DownloadsTheChangedProgramFilesAndReportsCompletion()
        {
            ServerFile("Program/1.0.0.2/Help.txt", "help 1.0.0.2");
            ServerVersionXml("Program", "Program/1.0.0.2/Version.xml",
                FileEntry("PhoebeUpdate.dll", "1.0.0.1", "Program/1.0.0.2/PhoebeUpdate.dll", Md5("installed")),
                FileEntry("Phoebe.exe", "1.0.0.2", "Program/1.0.0.2/Phoebe.exe", Md5("exe 1.0.0.2")),
                FileEntry("Help.txt", "1.0.0.2", "Program/1.0.0.2/Help.txt", Md5("help 1.0.0.2")));

            CheckThenDownload();

            Assert.Equal(new[] { true }, m_listComplete);
            // Progress is expected in entry order, one line per fetched file after the opening
            // line.
            Assert.Equal(new[] { "0/2  True", "1/2 Phoebe.exe True", "2/2 Help.txt True" }, m_listProgress);
            Assert.Equal("exe 1.0.0.2", File.ReadAllText(m_sUpdateFolder + "\\Program\\Phoebe.exe"));
            Assert.False(File.Exists(m_sUpdateFolder + "\\Program\\PhoebeUpdate.dll"));
            Assert.Empty(Bookkeeping("ProgramDownloadList").GetElementsByTagName("File"));
            var clDownloaded = Bookkeeping("ProgramDownloaded");
            Assert.Equal("DownloadCompleted", clDownloaded["Downloaded"]["Status"].InnerText);
            Assert.Equal("1.0.0.2", clDownloaded["Downloaded"]["Program"]["Version"].InnerText);
            // Each downloaded file's Source is recorded as its path relative to the app-data
            // folder.
            Assert.Equal("Update\\Program\\Help.txt", clDownloaded.SelectSingleNode("//File[Path='Help.txt']/Source").InnerText);
        }

        [Fact]
        public void BadOrMissingFilesEndInFailureAndASecondRunFetchesOnlyThem()
        {
            // Help.txt is served with content whose MD5 differs from its entry, and Readme.txt is
            // not served at all, so its request gets a 404.
            ServerFile("Program/1.0.0.2/Help.txt", "corrupted");
            ServerVersionXml("Program", "Program/1.0.0.2/Version.xml",
                FileEntry("Phoebe.exe", "1.0.0.2", "Program/1.0.0.2/Phoebe.exe", Md5("exe 1.0.0.2")),
                FileEntry("Help.txt", "1.0.0.2", "Program/1.0.0.2/Help.txt", Md5("help 1.0.0.2")),
                FileEntry("Readme.txt", "1.0.0.2", "Program/1.0.0.2/Readme.txt", Md5("readme 1.0.0.2")));

            CheckThenDownload();

            Assert.Equal(new[] { false }, m_listComplete);
            // A failed file does not stop the run: all three are attempted, and the run ends with
            // false.
            Assert.Equal(new[] { "0/3  True", "1/3 Phoebe.exe True", "2/3 Help.txt False", "3/3 Readme.txt False" }, m_listProgress);
            // After a failed run, the recorded program version stays at the previous one.
            Assert.Equal("1.0.0.1", Bookkeeping("ProgramDownloaded")["Downloaded"]["Program"]["Version"].InnerText);

            ServerFile("Program/1.0.0.2/Help.txt", "help 1.0.0.2");
            ServerFile("Program/1.0.0.2/Readme.txt", "readme 1.0.0.2");
            m_listProgress.Clear();
            m_listComplete.Clear();

            // blRootXML holds the root.xml bytes from the first run, so a second run needs no new
            // check.
            m_clUpdate.RootXmlProcess(m_clUpdate.blRootXML);

            WaitFor(() => m_listComplete.Count > 0);
            Assert.Equal(new[] { true }, m_listComplete);
            // Phoebe.exe already matched its entry, so only the two files that failed are counted
            // and fetched.
            Assert.Equal(new[] { "0/2  True", "1/2 Help.txt True", "2/2 Readme.txt True" }, m_listProgress);
            // After the second run, all three files are recorded in ProgramDownloaded.
            Assert.Equal(3, Bookkeeping("ProgramDownloaded").GetElementsByTagName("File").Count);
        }
    }
}
