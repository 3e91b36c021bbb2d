//A short example host: it does a host's part and no more.
//Usage: http_proxy=http://127.0.0.1:PORT MONO_IOMAP=all mono PhoebeUpdateExample.exe [auto]
using System;
using System.Threading;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Com.Zenvalor.Phoebe.Update;

namespace Com.Zenvalor.Phoebe.Example
{
    /// <summary>
    /// Runs one update check as a host would and exits with 0 on success or 1 when a phase reports
    /// nothing within 60 seconds.
    /// </summary>
    public class PhoebeUpdateExample
    {
        /// <summary>
        /// Every delegate that ends a phase sets this event, and Main waits on it once per phase;
        /// it is reset before the second phase so the first signal cannot end that wait.
        /// </summary>
        private static readonly ManualResetEventSlim m_clReported = new ManualResetEventSlim();

        //root.xml's bytes when the host goes on to RootXmlProcess
        private static byte[] m_blRootXml = null;

        /// <summary>
        /// The bytes are stored before Set, so Main reads the value of this report once its wait
        /// returns; a null argument overwrites an earlier value.
        /// </summary>
        private static void Report(string sMsg, byte[] blRootXml)
        {
            Console.WriteLine(sMsg);
            m_blRootXml = blRootXml;
            m_clReported.Set();
        }

        private static bool WaitForReport()
        {
            if (!m_clReported.Wait(TimeSpan.FromSeconds(60)))
            {
                Console.WriteLine("Nothing reported within 60 s");
                return false;
            }
            return true;
        }

        public static int Main(string[] args)
        {
            // Only a first argument exactly equal to "auto" selects the background mode; no
            // arguments or any other text selects the manual check.
            bool bAuto = args.Length > 0 && args[0] == "auto";
            PhoebeUpdate clUpdate = new PhoebeUpdate();

            // Only two reports pass root.xml bytes on: a check that finds a new version, and the
            // must-update report. Those bytes make Main run RootXmlProcess; every other report
            // ends with null.
            clUpdate.m_CheckVersionError = (iOpType, sError) => Report("Update check failed (" + iOpType + "): " + sError, null);
            clUpdate.m_CheckUpdateDelegate = (bType, blRootXml, sDes) =>
                Report(bType ? "New version:\n  " + string.Join("\n  ", sDes) : "No new version", bType ? blRootXml : null);
            // Progress lines only print and never signal the event, so they cannot end a wait.
            clUpdate.m_LoadFileProgressDelegate = (iCompleteNum, iTotalNum, sFileName, bRes) =>
                Console.WriteLine("Downloaded " + iCompleteNum + "/" + iTotalNum + " " + sFileName + (bRes ? "" : " (failed)"));
            clUpdate.m_LoadFileCompleteDelegate = bRetcode => Report("Download completed: " + bRetcode, null);
            clUpdate.m_AutoUpdateDownloadedCompletedDelegate = (updateType, blRootPath) => Report("Program downloaded: " + updateType, null);
            clUpdate.m_AutoUpdateMustbeUpdatedDelegate = (updateType, blRootPath) => Report("Must update: " + updateType, blRootPath);

            // The static state is set before UpdateManager so the call runs the chosen mode.
            PhoebeUpdate.sm_UpdateState = bAuto ? UpdateState.AutoUpgradeDonwloadedCompleteDelegate : UpdateState.ManualCheck;
            clUpdate.UpdateManager();
            if (!WaitForReport())
            {
                return 1;
            }

            // Null means the first phase needs no second step: no new version, a failed check, or
            // a program already downloaded.
            if (null != m_blRootXml)
            {
                byte[] blRootXml = m_blRootXml;
                // The reset comes before RootXmlProcess so that a report raised during that call
                // is not cleared afterwards.
                m_clReported.Reset();
                clUpdate.RootXmlProcess(blRootXml);
                if (!WaitForReport())
                {
                    return 1;
                }
            }

            //a desktop host keeps running while the resources finish
            if (bAuto)
            {
                // Polls the two ready flags until both are true or 60 seconds pass.
                if (!SpinWait.SpinUntil(ProgramAndResourceReady, TimeSpan.FromSeconds(60)))
                {
                    Console.WriteLine("Resources not ready within 60 s");
                    return 1;
                }
                Console.WriteLine("Program and resources ready");
            }
            return 0;
        }

        private static bool ProgramAndResourceReady()
        {
            // Each flag is read under its own lock, with m_oProgramReady taken first.
            lock (PhoebeUpdate.m_oProgramReady)
            {
                lock (PhoebeUpdate.m_oResourceReady)
                {
                    return PhoebeUpdate.m_bProgramReady && PhoebeUpdate.m_bResourceReady;
                }
            }
        }
    }
}
