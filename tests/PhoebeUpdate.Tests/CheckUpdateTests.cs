/*
 * Tests the manual check. With root.xml at a newer or an equal program version, the check delegate
 * should get the matching flag, the served bytes, and the Desc texts (empty when not newer), and
 * all four bookkeeping XML files should exist afterwards. With no root.xml on the server, the
 * error delegate should get op type 1, and the state should return to UpdateOption.
 */
using System.IO;
using System.Text;
using System.Threading;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Xunit;

namespace Com.Zenvalor.Phoebe.Update.Tests
{
    public class CheckUpdateTests : UpdateTestBase
    {
        [Theory]
        [InlineData("1.0.0.2", true)]
        [InlineData("1.0.0.1", false)]
        public void ManualCheckReportsWhetherRootXmlIsNewer(string sRootVersion, bool bExpected)
        {
            ServerRootXml(sRootVersion, "1.0.0.1");
            ManualResetEventSlim clDone = new ManualResetEventSlim();
            // Starting from the opposite of the expected value makes the flag assert fail unless
            // the delegate set it.
            bool bType = !bExpected;
            byte[] blRootXml = null;
            string[] sDes = null;
            m_clUpdate.m_CheckUpdateDelegate = (b, bl, s) => { bType = b; blRootXml = bl; sDes = s; clDone.Set(); };
            PhoebeUpdate.sm_UpdateState = UpdateState.ManualCheck;

            m_clUpdate.UpdateManager();

            Assert.True(clDone.Wait(30000));
            Assert.Equal(bExpected, bType);
            Assert.Contains("<Version>" + sRootVersion + "</Version>", Encoding.UTF8.GetString(blRootXml));
            // The Desc texts are expected in root.xml order: both when newer, none when the
            // version is equal.
            Assert.Equal(bExpected ? new[] { "Faster start", "Fixes" } : new string[0], sDes);
            foreach (string sFile in new[] { "ProgramDownloadList", "ResourceDownloadList", "ProgramDownloaded", "ResourceDownloaded" })
            {
                Assert.True(File.Exists(m_sUpdateFolder + "\\" + sFile + ".xml"), sFile);
            }
        }

        [Fact]
        public void ManualCheckWithoutRootXmlReportsCheckError()
        {
            ManualResetEventSlim clDone = new ManualResetEventSlim();
            int iOpType = -1;
            m_clUpdate.m_CheckVersionError = (i, s) => { iOpType = i; clDone.Set(); };
            PhoebeUpdate.sm_UpdateState = UpdateState.ManualCheck;

            m_clUpdate.UpdateManager();

            Assert.True(clDone.Wait(30000));
            // The test pins op type 1 for a check whose root.xml request gets a 404.
            Assert.Equal(1, iOpType);
            //the callback resets the state after the delegate returns
            WaitFor(() => PhoebeUpdate.sm_UpdateState == UpdateState.UpdateOption);
        }
    }
}
