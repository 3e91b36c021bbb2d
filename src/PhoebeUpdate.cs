/*
 * Runs a file-based update in several steps. It fetches a root description from the update server
 * and compares its Program and Resource versions with the installed ones. It then fetches a
 * per-type Version.xml that lists the files, and downloads each listed file into a Program or
 * Resource folder under the public app data Update directory. Progress is kept on disk in
 * <Type>DownloadList.xml, which holds the files still to fetch, and <Type>Downloaded.xml, which
 * holds the fetched files plus a Status, so a later pass resumes with what remains. Replies arrive
 * through callbacks registered on each RequestData, and the list-rewriting methods serialize on
 * m_oLock. The static sm_UpdateState decides which caller delegate hears about completion;
 * UpdateManager must run first, because its reply handler creates the tracking files that every
 * later step loads.
 */
using System.Xml;
using System;
using System.IO;
using Com.Zenvalor.Phoebe.PhoebeGlobal;
using Com.Zenvalor.Phoebe.NetLink;
using System.Threading;
using Com.Zenvalor.Phoebe.ThreadsManager;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace Com.Zenvalor.Phoebe.Update
{
    /// <summary>
    /// Each instance holds the caller's delegates and the cached root bytes. The state, counters,
    /// ready flags and locks are static, so all instances share a single update run.
    /// </summary>
    public class PhoebeUpdate
    {
        /// <summary>
        /// Relative names are concatenated straight onto this prefix, such as root.xml,
        /// Program/&lt;version&gt;/Version.xml, Resource/Version.xml and each entry's Url text, so
        /// it must keep its trailing slash.
        /// </summary>
        public const string m_sUpdateServer = "download.example/update/";
        /// <summary>
        /// Raw bytes of the last root.xml reply, stored before any parsing and later passed
        /// unchanged to the automatic-update delegates.
        /// </summary>
        public byte[] blRootXML;

        public string rootXML;
        //通知调用者有没有检查到新版本，如果有新版本还有新版本的描述
        public PhoebeUpdate.CheckUpdateDelegate m_CheckUpdateDelegate = null;

        //正在下载时报告进度
        public PhoebeUpdate.LoadFileProgressDelegate m_LoadFileProgressDelegate = null;

        //下载文件完后通知
        public PhoebeUpdate.LoadFileCompleteDelegate m_LoadFileCompleteDelegate = null;

        //检查版本失败回调用
        public PhoebeUpdate.CheckVersionErrorDelegate m_CheckVersionError = null;

        //通知加载PROGRAM文件发生错误（目前该功能不使用，即出错误了，也会不停的尝试应用断点续传的功能）
        public PhoebeUpdate.LoadProgramFileErrorDelegate m_LoadProgramFileError = null;

        //通知自动更新完成下载的委托，如果只下载不强制更新，则UpdateType=UpdateOption
        public PhoebeUpdate.AutoUpdateDownloadedCompletedDelegate
            m_AutoUpdateDownloadedCompletedDelegate = null;

        //通知自动更新必须更新的委托，如果必须更新，则UpdateType=UpdateOptionMustUpdate
        public PhoebeUpdate.AutoUpdateMustbeUpdatedDelegate m_AutoUpdateMustbeUpdatedDelegate = null;

        /// <summary>
        /// Serializes the reading and rewriting of the list and downloaded XML files and of the
        /// Program counters. Wherever a ready-flag lock is also needed it is entered after this
        /// one, so the lock order stays the same everywhere.
        /// </summary>
        public static object m_oLock = new object();

        /// <summary>
        /// Guards m_bProgramReady and is always entered while m_oLock is already held.
        /// </summary>
        public static object m_oProgramReady = new object();

        /// <summary>
        /// Guards m_bResourceReady and is always entered while m_oLock is already held.
        /// </summary>
        public static object m_oResourceReady = new object();

        /// <summary>
        /// Number of Program requests sent in the current pass, taken from the child count of the
        /// list's Files element.
        /// </summary>
        public static int m_iProgramCount = 0;

        /// <summary>
        /// Program requests settled so far, counting successes and failures alike. When it reaches
        /// m_iProgramCount, every request of the pass has answered; for example, three files with
        /// two good replies and one MD5 mismatch end at 3 of 3.
        /// </summary>
        public static int m_iProgramDownloadedCount = 0;


        /// <summary>
        /// Shared state that chooses which delegate is told when downloads settle: ManualCheck, the
        /// automatic states, or the mandatory state. Errors set it back to UpdateOption, as do runs
        /// that end without a notification.
        /// </summary>
        public static UpdateState sm_UpdateState = UpdateState.UpdateOption;

        //保存正在下载的Program是否完成
        public static bool m_bProgramReady = true;

        //保存正在下载的Resourc是否完成
        public static bool m_bResourceReady = true;//

        //下载版本控制文件
        public void UpdateManager()
        {
            //版本文件的临时目录
            if (!Directory.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update"))
            {
                Directory.CreateDirectory(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update");
            }


            // A fresh Guid identifies this request to its callbacks.
            RequestData requestData_DownloadRootXML = new RequestData(Guid.NewGuid());

            requestData_DownloadRootXML.CallbackFunc = new Callback();
            // Failures go to DownloadRootXmlErrCallback and replies go to
            // DownloadRootXmlResponseCallback. All further update work continues from those two
            // handlers.
            requestData_DownloadRootXML.CallbackFunc
                .AddErrorDelegate(new NetCallBackDelegate_Error(DownloadRootXmlErrCallback));

            requestData_DownloadRootXML.CallbackFunc
                .AddResponseDelegate(new NetCallBackDelegate_Response(DownloadRootXmlResponseCallback));

            // HTTPHost carries the whole target: the server prefix plus the file name.
            requestData_DownloadRootXML.httpHead.HTTPHost = m_sUpdateServer + "root.xml";

            requestData_DownloadRootXML.TransportType = TransType.HTTP_ONLY_c;

            ThreadsManager.ThreadsManager.AssistantTrans(requestData_DownloadRootXML);
        }

        //下载更新文件（Program）
        public void DownloadProgram()
        {
            // Holding m_oLock over the whole pass makes reply handlers wait until every Guid
            // attribute is written and saved. RootXmlProcess calls this method while already
            // holding m_oLock, which works because Monitor locks are reentrant on the same thread.
            lock (m_oLock)
            {
                try
                {
                    XmlDocument clXmlDoc = new XmlDocument();

                    clXmlDoc.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml");

                    // Only the first Program element is read, and its Files children are the
                    // downloads still outstanding.
                    XmlNode clXmlNodeProgram = clXmlDoc.GetElementsByTagName("Program")[0];

                    XmlNodeList clXmlNodeList = clXmlNodeProgram["Files"].ChildNodes;

                    // The total is whatever is still listed, so a resumed pass reports progress
                    // over the remaining files only. For example, if 10 files were listed and 4
                    // already moved to ProgramDownloaded.xml, the new pass counts 0 of 6.
                    m_iProgramCount = clXmlNodeList.Count;

                    m_iProgramDownloadedCount = 0;

                    if (null != m_LoadFileProgressDelegate)
                    {
                        // An initial report of 0 done, with an empty name, lets the caller show
                        // the total before any reply arrives.
                        m_LoadFileProgressDelegate(m_iProgramDownloadedCount, m_iProgramCount, "", true);
                    }

                    foreach (XmlNode clXmlNode in clXmlNodeList)
                    {
                        // DownloadedQueueProcess later matches this Guid against the entry's Guid
                        // attribute to find which list entry a reply belongs to.
                        Guid guidDownloadProgram = Guid.NewGuid();

                        RequestData requestData = new RequestData(guidDownloadProgram);

                        requestData.CallbackFunc = new Callback();

                        requestData.CallbackFunc
                            .AddErrorDelegate(new NetCallBackDelegate_Error(DownloadProgramErrCallback));

                        requestData.CallbackFunc
                            .AddResponseDelegate(new NetCallBackDelegate_Response(DownloadProgramResponseCallback));

                        requestData.httpHead.HTTPHost = m_sUpdateServer + clXmlNode["Url"].InnerText;

                        // The reply is streamed to a file instead of being held in memory.
                        requestData.ResponseUsingFile = true;


                        if (!Directory.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\Program"))
                        {
                            Directory.CreateDirectory(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\Program");
                        }

                        // The target is Update\Program plus the last segment of Url, which is the
                        // path DownloadedQueueProcess expects, so the normal case needs no move.
                        // For example, Url Program/2.0/a.dll is saved as Update\Program\a.dll.
                        requestData.ResponseFile = PhoebeGlobalUtil.GetPublicAppDataPath()
                         + "\\Update\\Program\\" + Path.GetFileName(clXmlNode["Url"].InnerText);

                        XmlAttribute clXmlAttri = clXmlDoc.CreateAttribute("Guid");

                        clXmlAttri.Value = guidDownloadProgram.ToString();

                        // SetNamedItem replaces any Guid left from an earlier pass, so replies
                        // from that older pass no longer match this entry.
                        clXmlNode.Attributes.SetNamedItem(clXmlAttri);

                        // The list is saved before each dispatch because the reply handlers reload
                        // it from disk and must find the Guid there.
                        clXmlDoc.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml");

                        requestData.TransportType = TransType.HTTP_ONLY_c;

                        ThreadsManager.ThreadsManager.AssistantTrans(requestData);
                    }
                }
                catch (Exception e)
                {

                }
            }

        }

        /// <summary>
        /// Performs the same pass as DownloadProgram for Resource entries, but registers no error
        /// handler and keeps no counters or progress reports. An entry whose request fails
        /// therefore stays in ResourceDownloadList.xml until a later pass.
        /// </summary>
        public void DownloadResource()
        {
            lock (m_oLock)
            {
                try
                {
                    XmlDocument xmlDocDownload = new XmlDocument();

                    xmlDocDownload.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml");

                    XmlNode xmlNodeResource = xmlDocDownload.GetElementsByTagName("Resource")[0];

                    XmlNodeList xmllNodelistResource = xmlNodeResource["Files"].ChildNodes;


                    foreach (XmlNode xmlNodeResourceFiles in xmllNodelistResource)
                    {
                        Guid guidDownloadResource = Guid.NewGuid();

                        RequestData requestData = new RequestData(guidDownloadResource);

                        requestData.CallbackFunc = new Callback();

                        requestData.CallbackFunc
                            .AddResponseDelegate(new NetCallBackDelegate_Response(DownloadResourceResponseCallback));

                        requestData.httpHead.HTTPHost = m_sUpdateServer + xmlNodeResourceFiles["Url"].InnerText;

                        requestData.ResponseUsingFile = true;

                        if (!Directory.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\Resource"))
                        {
                            Directory.CreateDirectory(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\Resource");
                        }

                        requestData.ResponseFile = PhoebeGlobalUtil.GetPublicAppDataPath()
                         + "\\Update\\Resource\\" + Path.GetFileName(xmlNodeResourceFiles["Url"].InnerText);

                        XmlAttribute xmlAttributeGuid = xmlDocDownload.CreateAttribute("Guid");

                        xmlAttributeGuid.Value = guidDownloadResource.ToString();

                        xmlNodeResourceFiles.Attributes.SetNamedItem(xmlAttributeGuid);

                        xmlDocDownload.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml");

                        requestData.TransportType = TransType.HTTP_ONLY_c;

                        ThreadsManager.ThreadsManager.AssistantTrans(requestData);
                    }
                }
                catch (Exception e)
                {

                }
            }

        }

        /// <summary>
        /// Moves one verified download from &lt;Type&gt;DownloadList.xml to
        /// &lt;Type&gt;Downloaded.xml, where Type is the sUpdateType value "Program" or "Resource",
        /// and then decides whether that type is complete.
        /// </summary>
        public void DownloadedQueueProcess(CallbackQueue stCallbackQueue)
        {
            lock (m_oLock)
            {
                try
                {
                    XmlDocument xmlDocDownloadedList = new XmlDocument();

                    // Both file names and the element looked up inside them are built from
                    // sUpdateType, so it must match the element name used in the files.
                    xmlDocDownloadedList.Load(
                        PhoebeGlobalUtil.GetPublicAppDataPath()
                        + "\\Update\\" + stCallbackQueue.sUpdateType + "DownloadList.xml");

                    XmlDocument xmlDocDownloaded = new XmlDocument();

                    xmlDocDownloaded.Load(
                         PhoebeGlobalUtil.GetPublicAppDataPath()
                         + "\\Update\\" + stCallbackQueue.sUpdateType + "Downloaded.xml");

                    XmlNode xmlNodeDownloadedListUpdateType =
                        xmlDocDownloadedList.GetElementsByTagName(stCallbackQueue.sUpdateType)[0];

                    XmlNode xmlNodeDownladedUpdateType =
                        xmlDocDownloaded.GetElementsByTagName(stCallbackQueue.sUpdateType)[0];

                    // Entries are matched by the Guid stamped at dispatch, not by Url.
                    foreach (XmlNode xmlNodeFilesFile
                        in xmlNodeDownloadedListUpdateType["Files"].ChildNodes)
                    {

                        if (xmlNodeFilesFile.Attributes.Count > 0
                            && xmlNodeFilesFile.Attributes["Guid"].Value == stCallbackQueue.clGuid.ToString())
                        {
                            // The Guid is stripped so that the copy kept in Downloaded.xml carries
                            // only the listed fields plus Source.
                            xmlNodeFilesFile.Attributes.Remove(xmlNodeFilesFile.Attributes["Guid"]);

                            // Source records where the file ended up: a path relative to app data
                            // when it sits in Update\<Type>, otherwise the absolute reply path.
                            XmlElement xmlElement = xmlDocDownloadedList.CreateElement("Source");

                            //文件下载成功，判断是否在Update目录下，如果不
                            //是，开始往Update目录下Move文件
                            if (stCallbackQueue.clResponseData.ResponseDataFile
                                != PhoebeGlobalUtil.GetPublicAppDataPath()
                                + "\\Update\\" + stCallbackQueue.sUpdateType + "\\"
                                + Path.GetFileName(xmlNodeFilesFile["Url"].InnerText))
                            {
                                try
                                {
                                    // For example, a reply saved elsewhere under the name a.dll is
                                    // moved to Update\Program\a.dll inside the app data path, and
                                    // Source becomes Update\Program\a.dll.
                                    File.Move(stCallbackQueue.clResponseData.ResponseDataFile,
                                          PhoebeGlobalUtil.GetPublicAppDataPath()
                                        + "\\Update\\" + stCallbackQueue.sUpdateType + "\\"
                                        + Path.GetFileName(xmlNodeFilesFile["Url"].InnerText));

                                    xmlElement.AppendChild(xmlDocDownloadedList.CreateTextNode(
                                        "Update\\" + stCallbackQueue.sUpdateType
                                        + "\\" + Path.GetFileName(xmlNodeFilesFile["Url"].InnerText)));
                                }
                                catch (Exception e)
                                {

                                    // If the move throws, for instance because the target already
                                    // exists, the file stays where it was and Source keeps its
                                    // full original path.
                                    xmlElement.AppendChild(
                                        xmlDocDownloadedList.CreateTextNode(stCallbackQueue.clResponseData.ResponseDataFile));
                                }
                            }
                            else
                            {
                                xmlElement.AppendChild(xmlDocDownloadedList.CreateTextNode(
                                    "Update\\" + stCallbackQueue.sUpdateType
                                    + "\\" + Path.GetFileName(xmlNodeFilesFile["Url"].InnerText)));
                            }

                            xmlNodeFilesFile.AppendChild(xmlElement);

                            // ImportNode copies the entry, including Source, into the other
                            // document. The copy is saved before the original is removed from the
                            // list, so a stop between the two saves leaves the entry in both files
                            // rather than in neither.
                            xmlNodeDownladedUpdateType["Files"].AppendChild(
                                xmlDocDownloaded.ImportNode(xmlNodeFilesFile, true));

                            xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath()
                                + "\\Update\\" + stCallbackQueue.sUpdateType + "Downloaded.xml");

                            xmlNodeDownloadedListUpdateType["Files"].RemoveChild(xmlNodeFilesFile);

                            xmlDocDownloadedList.Save(PhoebeGlobalUtil.GetPublicAppDataPath()
                                + "\\Update\\" + stCallbackQueue.sUpdateType + "DownloadList.xml");

                            // A Guid matches only one entry, so the scan ends here; ChildNodes is
                            // live, and the removal above would otherwise shift the enumeration.
                            break;
                        }
                    }
                    {
                        // An empty Files list means every file of this type has been fetched.
                        // Status becomes DownloadCompleted, and the downloaded version is raised
                        // to the list version, which RootXmlProcess compares with the root version
                        // to avoid fetching again.
                        if (xmlNodeDownloadedListUpdateType["Files"].ChildNodes.Count == 0)
                        {
                            xmlDocDownloaded["Downloaded"]["Status"].InnerText = "DownloadCompleted";

                            xmlNodeDownladedUpdateType["Version"].InnerText
                                = xmlNodeDownloadedListUpdateType["Version"].InnerText;

                            xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath()
                                + "\\Update\\" + stCallbackQueue.sUpdateType + "Downloaded.xml");

                            // The ready flag for the finished type is set under its own lock,
                            // taken after m_oLock in the same order RootXmlProcess uses.
                            switch (stCallbackQueue.sUpdateType)
                            {
                                case "Program":
                                    {
                                        lock (m_oProgramReady)
                                        {
                                            m_bProgramReady = true;
                                        }
                                        break;
                                    }
                                case "Resource":
                                    {
                                        lock (m_oResourceReady)
                                        {
                                            m_bResourceReady = true;
                                        }
                                        break;
                                    }
                                default:
                                    break;
                            }

                            // This flag records that a caller was notified about Program
                            // completion, and it stops the reset to UpdateOption below.
                            bool bSPPUpdateIsIng = false;
                            if (stCallbackQueue.sUpdateType == "Program")
                            {
                                // In ManualCheck or DownProgramAndResCompelteMustUpdate, the
                                // caller is told with true that the files are ready. During
                                // automatic update, the state moves to
                                // DownProgramAndResCompelteOption and the cached root bytes go to
                                // the auto-download delegate.
                                if (sm_UpdateState == UpdateState.ManualCheck
                                    || sm_UpdateState == UpdateState.DownProgramAndResCompelteMustUpdate)
                                {
                                    bSPPUpdateIsIng = true;
                                    m_LoadFileCompleteDelegate(true);
                                }
                                else if (sm_UpdateState == UpdateState.AutoUpgradeDonwloadedCompleteDelegate)
                                {
                                    bSPPUpdateIsIng = true;
                                    sm_UpdateState = UpdateState.DownProgramAndResCompelteOption;
                                    m_AutoUpdateDownloadedCompletedDelegate(UpdateState.DownProgramAndResCompelteOption, blRootXML);
                                }
                            }

                            // The run ends in UpdateOption only when both types are ready and no
                            // Program notification was made. A Resource pass that finishes while
                            // Program is still pending changes nothing here.
                            if (m_bProgramReady && m_bResourceReady && (!bSPPUpdateIsIng))
                            {
                                sm_UpdateState = UpdateState.UpdateOption;
                            }
                        }
                        else
                        {
                            // Files remain, but every Program request of the pass has answered, so
                            // at least one failed; the caller gets false, or the state is reset if
                            // no caller is set. For example, with three files where the second
                            // fails, the third reply arrives here at 3 of 3 with one entry still
                            // listed.
                            if (stCallbackQueue.sUpdateType == "Program"
                                && m_iProgramDownloadedCount == m_iProgramCount)
                            {
                                if (null != m_LoadFileCompleteDelegate)
                                {
                                    m_LoadFileCompleteDelegate(false);
                                }
                                else
                                {
                                    sm_UpdateState = UpdateState.UpdateOption;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        //获得RootXML处理文件
        public void RootXmlProcess(Byte[] s_RootXml)
        {
            // The three monitors are entered in the order m_oLock, m_oProgramReady,
            // m_oResourceReady, matching DownloadedQueueProcess. The finally block releases them
            // even when parsing throws or the mandatory path returns early.
            Monitor.Enter(m_oLock);

            Monitor.Enter(m_oProgramReady);

            Monitor.Enter(m_oResourceReady);


            // Both flags start true and are cleared only for a type that actually needs
            // downloading, so they stay true when nothing is pending.
            m_bProgramReady = true;

            m_bResourceReady = true;

            try
            {
                XmlDocument docRootXML = new XmlDocument();

                // With no resolver, the parser does not fetch DTDs or other external resources
                // that the downloaded document refers to.
                docRootXML.XmlResolver = null;

                docRootXML.Load(new MemoryStream(s_RootXml));

                XmlNode xmlNodeProgram = docRootXML.GetElementsByTagName("Program")[0];

                Version clRootVersionProgram = new Version(xmlNodeProgram["Version"].InnerText);

                // ForceVersion decides the ForceUpdate flag written to ProgramDownloaded.xml.
                // OldestVersion decides whether an automatic update becomes mandatory.
                Version clVersionForceProgram = new Version(xmlNodeProgram["ForceVersion"].InnerText);

                Version clVersionOldestProgram = new Version(xmlNodeProgram["OldestVersion"].InnerText);

                XmlNode xmlNodeResource = docRootXML.GetElementsByTagName("Resource")[0];

                Version clRootVersionResource
                    = new Version(xmlNodeResource["Version"].InnerText);


                // Program work starts only when the installed version from GetVersionfromFile is
                // older than the root version.
                if (GetVersionfromFile.m_clVersionLocalProgram < clRootVersionProgram)
                {
                    XmlDocument clXmlDocumentProgrameDownloadList = new XmlDocument();

                    clXmlDocumentProgrameDownloadList.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml");

                    xmlNodeProgram = clXmlDocumentProgrameDownloadList
                                .GetElementsByTagName("Program")[0];

                    // Two versions are tracked: the list version names the release the pending
                    // list was built for, and the downloaded version names the release fully
                    // fetched. For example, with root 2.0, list 2.0 and downloaded 1.0, a 2.0 pass
                    // is resumed; with list 1.0, the 2.0 Version.xml must be fetched first.
                    Version clXmlDocMInfoProgramDownloadListVersion
                        = new Version(xmlNodeProgram["Version"].InnerText);

                    XmlDocument xmlDocDownloaded = new XmlDocument();

                    xmlDocDownloaded.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");

                    xmlNodeProgram
                        = xmlDocDownloaded.GetElementsByTagName("Program")[0];

                    Version clXmlDocMInfoProgramDownloadedVersion
                        = new Version(xmlNodeProgram["Version"].InnerText);

                    xmlNodeProgram
                        = xmlDocDownloaded.GetElementsByTagName("Program")[0];

                    //检查是否要强制更新PROGRAM
                    if (GetVersionfromFile.m_clVersionLocalProgram < clVersionForceProgram)
                    {
                        // The flag is yes when the installed version is below ForceVersion. For
                        // example, installed 1.5 with ForceVersion 2.0 gives yes, and installed
                        // 2.0 gives no.
                        xmlNodeProgram["ForceUpdate"].InnerText = "yes";
                    }
                    else
                    {
                        xmlNodeProgram["ForceUpdate"].InnerText = "no";
                    }

                    //更新描述为最新版本的描述
                    xmlDocDownloaded["Downloaded"]["Program"]["Descs"].RemoveAll();
                    // The old descriptions are replaced by the root's texts. Each text is copied
                    // into a new Desc element, because a node belonging to docRootXML cannot be
                    // appended to another document directly.
                    XmlNodeList xmlNodeDescParent = docRootXML["Update"]["Program"]["Descs"].ChildNodes;
                    XmlNode xmlNodeDownloaddDesc = xmlDocDownloaded["Downloaded"]["Program"]["Descs"];
                    XmlNode xmlNodeDesc = null;
                    for (int iIndex = 0; iIndex < xmlNodeDescParent.Count; iIndex++)
                    {
                        xmlNodeDesc = xmlDocDownloaded.CreateElement("Desc");
                        xmlNodeDesc.AppendChild(xmlDocDownloaded.CreateTextNode(xmlNodeDescParent[iIndex].InnerText));
                        xmlNodeDownloaddDesc.AppendChild(xmlNodeDesc);
                    }
                    xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");

                    //是否切换到强制更新操作
                    if (sm_UpdateState == UpdateState.AutoUpgradeDonwloadedCompleteDelegate &&
                        GetVersionfromFile.m_clVersionLocalProgram < clVersionOldestProgram)
                    {
                        // During automatic update, an installed version below OldestVersion
                        // switches to the mandatory path. The caller is told at once, with the
                        // cached root bytes, and the return skips every Program and Resource
                        // download.
                        sm_UpdateState = UpdateState.DownProgramAndResCompelteMustUpdate;

                        m_AutoUpdateMustbeUpdatedDelegate(UpdateState.DownProgramAndResCompelteMustUpdate, blRootXML);
                        return;
                    }

                    // A download is needed only if the fully fetched version still lags the root.
                    // Otherwise the files already sit in ProgramDownloaded.xml and Program stays
                    // ready.
                    if (clXmlDocMInfoProgramDownloadedVersion < clRootVersionProgram)
                    {
                        m_bProgramReady = false;

                        if (clXmlDocMInfoProgramDownloadListVersion < clRootVersionProgram)
                        {
                            xmlNodeProgram
                                = xmlDocDownloaded.GetElementsByTagName("Program")[0];

                            xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");

                            RequestData requestDataDownloadVersionXmlProgram = new RequestData(Guid.NewGuid());

                            requestDataDownloadVersionXmlProgram.CallbackFunc = new Callback();

                            requestDataDownloadVersionXmlProgram.CallbackFunc
                                .AddErrorDelegate(new NetCallBackDelegate_Error(DownloadProVerXmlErrCallback));
                            requestDataDownloadVersionXmlProgram.CallbackFunc
                                .AddResponseDelegate(new NetCallBackDelegate_Response(DownloadProVerXmlResponseCallback));

                            requestDataDownloadVersionXmlProgram.httpHead.HTTPHost = m_sUpdateServer + "Program/"
                                + clRootVersionProgram.ToString() + "/Version.xml";

                            requestDataDownloadVersionXmlProgram.TransportType = TransType.HTTP_ONLY_c;

                            ThreadsManager.ThreadsManager.AssistantTrans(requestDataDownloadVersionXmlProgram);
                        }
                        else
                        {
                            xmlNodeProgram
                                = xmlDocDownloaded.GetElementsByTagName("Program")[0];

                            xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");

                            // The list already belongs to the root version, so the remaining
                            // entries are fetched directly. DownloadProgram re-enters m_oLock,
                            // which this thread already holds.
                            DownloadProgram();
                        }
                    }
                }
                // Resources are considered only in the automatic and mandatory states, so a
                // ManualCheck run looks at Program alone.
                if (sm_UpdateState == UpdateState.AutoUpgradeDonwloadedCompleteDelegate ||
                    sm_UpdateState == UpdateState.DownProgramAndResCompelteMustUpdate ||
                    sm_UpdateState == UpdateState.DownProgramAndResCompelteOption)
                {
                    if (GetVersionfromFile.m_clVersionLocalResource < clRootVersionResource)
                    {
                        XmlDocument xmlDocDownload = new XmlDocument();

                        xmlDocDownload.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml");

                        xmlNodeResource = xmlDocDownload.GetElementsByTagName("Resource")[0];

                        Version clXmlDocMiResourceDownloadlistVersion
                            = new Version(xmlNodeResource["Version"].InnerText);

                        XmlDocument xmlDocDownloaded = new XmlDocument();

                        xmlDocDownloaded.Load(
                            PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml");

                        xmlNodeResource
                            = xmlDocDownloaded.GetElementsByTagName("Resource")[0];

                        Version clXmlDocMiResourceDownloadedVersion
                            = new Version(xmlNodeResource["Version"].InnerText);

                        // The same two-version test as for Program: the download is skipped when
                        // ResourceDownloaded.xml already holds the root version.
                        if (clXmlDocMiResourceDownloadedVersion < clRootVersionResource)//最新消息为非最新版时
                        {
                            m_bResourceReady = false;

                            if (clXmlDocMiResourceDownloadlistVersion < clRootVersionResource)
                            {
                                xmlNodeResource
                                    = xmlDocDownloaded.GetElementsByTagName("Resource")[0];

                                xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml");

                                RequestData clRequestData_DownloadVersionXmlResource = new RequestData(Guid.NewGuid());

                                clRequestData_DownloadVersionXmlResource.CallbackFunc = new Callback();

                                clRequestData_DownloadVersionXmlResource.CallbackFunc
                                    .AddResponseDelegate(new NetCallBackDelegate_Response(DownloadResVerXmlResponseCallback));

                                // Unlike Program, the resource Version.xml path has no version
                                // segment, and only a reply handler is registered.
                                clRequestData_DownloadVersionXmlResource.httpHead.HTTPHost = m_sUpdateServer + "Resource/Version.xml";

                                clRequestData_DownloadVersionXmlResource.TransportType = TransType.HTTP_ONLY_c;
                                ThreadsManager.ThreadsManager.AssistantTrans(clRequestData_DownloadVersionXmlResource);

                            }
                            else
                            {
                                xmlNodeResource
                                    = xmlDocDownloaded.GetElementsByTagName("Resource")[0];

                                xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml");

                                // The list already matches the root resource version, so the
                                // pending entries are fetched again under the held lock.
                                DownloadResource();
                            }
                        }
                    }
                }


                // This is reached with both flags true only when no download was started. In
                // ManualCheck or the mandatory state the caller is told at once that the files are
                // ready; otherwise the run ends in UpdateOption.
                if (m_bProgramReady && m_bResourceReady)
                {
                    if (sm_UpdateState == UpdateState.ManualCheck
                        || sm_UpdateState == UpdateState.DownProgramAndResCompelteMustUpdate)
                    {
                        m_LoadFileCompleteDelegate(true);
                    }
                    else
                    {
                        sm_UpdateState = UpdateState.UpdateOption;
                    }
                }
            }
            catch (Exception e)
            {

            }
            finally
            {
                Monitor.Exit(m_oProgramReady);

                Monitor.Exit(m_oResourceReady);

                Monitor.Exit(m_oLock);
            }

        }

        /// <summary>
        /// Only a manual check reports the failure, passing 0 when errCode is NONE_ErrorCode_c and
        /// 1 otherwise, together with the code's name. In every state the run returns to
        /// UpdateOption.
        /// </summary>
        public void DownloadRootXmlErrCallback(Guid GID, ErrorCode errCode, RequestData requestData, string sTag)
        {
            //如果是检查升级则调用通知检查失败，否则不管
            if (sm_UpdateState == UpdateState.ManualCheck)
            {
                if (ErrorCode.NONE_ErrorCode_c == errCode)
                {
                    m_CheckVersionError(0, errCode.ToString());
                }
                else
                {
                    m_CheckVersionError(1, errCode.ToString());
                }
            }
            sm_UpdateState = UpdateState.UpdateOption;
        }

        public void DownloadRootXmlResponseCallback(Guid clGuid
            , ResponseData clResponseData, string sTag)
        {
            string sstatus = null;
            //接收来的更新文件"Root.xml"做缓存用
            blRootXML = clResponseData.ResponseDataArray;

            //更新目录下没有下载记录XML文件时，用默认内容创建
            XmlDocument xmlDoc = new XmlDocument();

            if (!File.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml"))
            {
                xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><DownloadList><Program><Version>1.0.0.1</Version><ForceUpdate>yes</ForceUpdate><Files></Files></Program></DownloadList>");

                xmlDoc.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml");
            }

            XmlDocument xmlDocResourceDownloadList = new XmlDocument();

            if (!File.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml"))
            {
                xmlDocResourceDownloadList.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><DownloadList><Resource><Version>1.0.0.1</Version><Files></Files></Resource></DownloadList>");
                xmlDocResourceDownloadList.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml");
            }

            XmlDocument xmlDocDownloaded = new XmlDocument();

            if (!File.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml"))
            {
                xmlDocDownloaded.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Downloaded><Status>DeleteCompleted</Status><Program><Version>1.0.0.1</Version><ForceUpdate>yes</ForceUpdate><Descs></Descs><Files></Files></Program></Downloaded>");

                xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");
            }
            else
            {
                // ProgramDownloaded.xml is kept in memory on both paths because its Status is read
                // and its Descs may be rewritten below.
                xmlDocDownloaded.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");
            }


            XmlDocument xmlDocResourceDownloaded = new XmlDocument();

            if (!File.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml"))
            {
                xmlDocResourceDownloaded.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Downloaded><Status>DeleteCompleted</Status><Resource><Version>1.0.0.1</Version><Files></Files></Resource></Downloaded>");

                xmlDocResourceDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml");
            }

            XmlDocument clXmlDocRemote = new XmlDocument();

            clXmlDocRemote.XmlResolver = null;

            //下载来的根目录存入接收到流内存文件中

            clXmlDocRemote.Load(new MemoryStream(clResponseData.ResponseDataArray));

            // Status is read from ProgramDownloaded.xml only. UpdateCompleted there suppresses
            // both the automatic download and the new-version report.
            sstatus = xmlDocDownloaded["Downloaded"]["Status"].InnerText;

            // In the automatic state every decision goes to RootXmlProcess. When Status is
            // UpdateCompleted, nothing is called and the state is left as it is.
            if (sm_UpdateState == UpdateState.AutoUpgradeDonwloadedCompleteDelegate)//当自动升级："AutoUpgradeDonwloadedCompleteDelegate"
            {
                if (sstatus != "UpdateCompleted")//当升级状态：非"UpdateCompleted"完成状态时
                {
                    RootXmlProcess(clResponseData.ResponseDataArray);
                }
            }
            else//当非自动升级情况下
            {
                // Outside the automatic state, only the Program version is compared and the result
                // reported; no download is started here.
                XmlNode xmlNodeProgram = clXmlDocRemote.GetElementsByTagName("Program")[0];

                Version clVersionRemoteProgram = new Version(xmlNodeProgram["Version"].InnerText);

                List<string> listsDes = new List<string>();

                if (GetVersionfromFile.m_clVersionLocalProgram < clVersionRemoteProgram
                    && sstatus != "UpdateCompleted")//当SPP本地版本 < 服务器的版本
                {
                    //更新描述为最新版本的描述
                    xmlDocDownloaded["Downloaded"]["Program"]["Descs"].RemoveAll();
                    XmlNodeList xmlNodeDescParent = clXmlDocRemote["Update"]["Program"]["Descs"].ChildNodes;
                    XmlNode xmlNodeDownloaddDesc = xmlDocDownloaded["Downloaded"]["Program"]["Descs"];
                    XmlNode xmlNodeDesc = null;
                    for (int iIndex = 0; iIndex < xmlNodeDescParent.Count; iIndex++)
                    {
                        xmlNodeDesc = xmlDocDownloaded.CreateElement("Desc");
                        xmlNodeDesc.AppendChild(xmlDocDownloaded.CreateTextNode(xmlNodeDescParent[iIndex].InnerText));
                        xmlNodeDownloaddDesc.AppendChild(xmlNodeDesc);
                    }
                    xmlDocDownloaded.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");

                    // The texts for the caller come from the first Descs element anywhere in the
                    // remote document, in document order.
                    XmlNode xmlNodeDescs = clXmlDocRemote.GetElementsByTagName("Descs")[0];
                    if (xmlNodeDescs != null)
                    {
                        //从服务器的XML中取得升级Program的描述文本
                        foreach (XmlNode xmlNodeRemoteDesc in xmlNodeDescs.ChildNodes)
                        {
                            listsDes.Add(xmlNodeRemoteDesc.InnerText);
                        }
                    }

                    m_CheckUpdateDelegate(true, clResponseData.ResponseDataArray, listsDes.ToArray());
                }
                else //当SPP版本>=服务器版本或已完成更新时，通知没有新版本
                {
                    // The false report still carries the raw bytes and an empty, non-null
                    // description array.
                    m_CheckUpdateDelegate(false, clResponseData.ResponseDataArray, listsDes.ToArray());
                }
            }
        }

        //计算文件的MD5值
        public string GetMd5(string sFilePath)
        {
            // Returns the file's MD5 as 32 lowercase hex characters, or null if the file cannot be
            // opened or read. List Md5 values must use the same lowercase form to match by plain
            // string equality; for example, a hash starting with bytes 0x0A 0xFF begins "0aff".
            FileStream fst = null;

            string sMd5 = null;

            try
            {
                fst = new FileStream(sFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                MD5 md5Hash = new MD5CryptoServiceProvider();

                byte[] blHash = md5Hash.ComputeHash(fst);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                for (int i = 0; i < blHash.Length; i++)
                {
                    sb.Append(blHash[i].ToString("x2"));
                }
                sMd5 = sb.ToString();
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
                // The stream is closed on both paths. Read sharing lets other readers keep the
                // file open while it is hashed.
                if (fst != null)
                    fst.Close();
            }
            return sMd5;
        }

        /// <summary>
        /// Reports a failed Program Version.xml the same way as DownloadRootXmlErrCallback, and
        /// also writes a trace entry in the manual case.
        /// </summary>
        public void DownloadProVerXmlErrCallback(Guid GID, ErrorCode errCode, RequestData requestData, string sTag)
        {
            if (sm_UpdateState == UpdateState.ManualCheck)
            {
                if (ErrorCode.NONE_ErrorCode_c == errCode)
                {
                    m_CheckVersionError(0, errCode.ToString());
                }
                else
                {
                    m_CheckVersionError(1, errCode.ToString());
                }
                PhoebeGlobalTrace.WriteMsgLog("RootErrCallback", true);
            }
            sm_UpdateState = UpdateState.UpdateOption;
        }

        public void DownloadProVerXmlResponseCallback(Guid clGuid
            , ResponseData clResponseData, string sTag)
        {
            // Rebuilds ProgramDownloadList.xml from the fetched Version.xml. It drops entries
            // already installed or already fetched at the same version, then downloads the rest
            // after releasing the lock.
            lock (m_oLock)
            {
                XmlDocument clXMLDocVersionProgram = new XmlDocument();
                clXMLDocVersionProgram.XmlResolver = null;
                clXMLDocVersionProgram.Load(new MemoryStream(clResponseData.ResponseDataArray));

                //downLoadListto be Down Document
                XmlDocument xmlDocProgramDowning = new XmlDocument();

                // The list always starts from the template rather than the saved file, so entries
                // and Guids from an older pass are discarded.
                xmlDocProgramDowning.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><DownloadList><Program><Version>1.0.0.1</Version><ForceUpdate>yes</ForceUpdate><Files></Files></Program></DownloadList>");

                XmlDocument xmlDocDowned = new XmlDocument();

                if (File.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml"))
                {
                    xmlDocDowned.Load
                        (PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");
                }
                else
                {
                    xmlDocDowned.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Downloaded><Status>DeleteCompleted</Status><Program><Version>1.0.0.1</Version><ForceUpdate>yes</ForceUpdate><Descs></Descs><Files></Files></Program></Downloaded>");
                    xmlDocDowned.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloaded.xml");
                }

                //downloaded to be compared documrnt

                // update ProgramDownloadListXML Version in Program
                XmlNode xmlNodeDownloadUpdate = clXMLDocVersionProgram.GetElementsByTagName("Program")[0];

                XmlNode xmlNodeProgram = xmlDocProgramDowning.GetElementsByTagName("Program")[0];

                // LastChild is the DownloadList root element, since the declaration is the first
                // child. The imported server Program node, with its Version and Files, replaces
                // the template Program whole, so the template's ForceUpdate remains only if
                // Version.xml carries one.
                xmlDocProgramDowning.LastChild.ReplaceChild(
                        xmlDocProgramDowning.ImportNode(xmlNodeDownloadUpdate, true), xmlNodeProgram);

                xmlNodeProgram = xmlDocProgramDowning.GetElementsByTagName("Program")[0];

                // If the pruning below throws, this unpruned list stays on disk and
                // DownloadProgram is not reached.
                xmlDocProgramDowning.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml");


                //Checkout File from downloadList Document with Download Document
                XmlNode xmlNodeDownloadded = xmlDocDowned.GetElementsByTagName("Program")[0];

                XmlNodeList xmlNodeListProgramSum = xmlNodeProgram["Files"].ChildNodes;

                // The walk runs backwards because ChildNodes is live: removing index i shifts only
                // later entries, which were already visited. For example, with five entries,
                // removing index 3 leaves indices 0 to 2 in place for the next steps.
                for (int iIndex = xmlNodeListProgramSum.Count - 1; iIndex >= 0; iIndex--)
                {
                    string strProgramDowningVersion = xmlNodeListProgramSum[iIndex]["Version"].InnerText;
                    bool bInLocal = false;
                    // An entry is dropped when the installed program node lists the same Path with
                    // identical Version text. The first Path match decides, and a different
                    // version keeps the entry.
                    if (GetVersionfromFile.m_clXmlDocLocalProgramNode != null)
                    {
                        foreach (XmlNode xmlNodeProgramLoacal
                            in GetVersionfromFile.m_clXmlDocLocalProgramNode.ChildNodes)
                        {
                            if (xmlNodeProgramLoacal["Path"].InnerText == xmlNodeListProgramSum[iIndex]["Path"].InnerText)
                            {
                                if (xmlNodeProgramLoacal["Version"].InnerText != strProgramDowningVersion)
                                {
                                    break;
                                }
                                else
                                {
                                    xmlNodeProgram["Files"].RemoveChild(xmlNodeListProgramSum[iIndex]);

                                    bInLocal = true;

                                    break;
                                }
                            }
                        }
                    }

                    if (!bInLocal)
                    {
                        foreach (XmlNode xmlNodeProgramDowned in xmlNodeDownloadded["Files"].ChildNodes)
                        {
                            if (xmlNodeProgramDowned["Path"].InnerText == xmlNodeListProgramSum[iIndex]["Path"].InnerText)
                            {
                                if (xmlNodeProgramDowned["Version"].InnerText != strProgramDowningVersion)
                                {
                                    break;
                                }
                                else
                                {
                                    xmlNodeProgram["Files"].RemoveChild(xmlNodeListProgramSum[iIndex]);

                                    break;
                                }
                            }
                        }
                    }
                }

                xmlDocProgramDowning.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml");
            }

            // Called outside the lock, because DownloadProgram takes m_oLock itself.
            DownloadProgram();
        }


        /// <summary>
        /// Counts a failed Program request as settled so that the pass can still complete. The MD5
        /// check also uses this path, passing a null requestData and the file path as sTag.
        /// </summary>
        public void DownloadProgramErrCallback(Guid GID, ErrorCode errCode, RequestData requestData, string sTag)
        {
            lock (m_oLock)
            {
                m_iProgramDownloadedCount++;
            }

            if (null != m_LoadFileProgressDelegate)
            {
                // When no tag arrives, the request's target file path serves as the name in the
                // progress report.
                if (string.IsNullOrEmpty(sTag) && requestData != null)
                {
                    sTag = requestData.ResponseFile;
                }
                m_LoadFileProgressDelegate(m_iProgramDownloadedCount, m_iProgramCount, sTag, false);
            }

            // When this failure is the last request to settle, the caller gets false, since at
            // least this file is still listed.
            if (m_iProgramDownloadedCount == m_iProgramCount)
            {
                if (null != m_LoadFileCompleteDelegate)
                {
                    m_LoadFileCompleteDelegate(false);
                }
                else
                {
                    sm_UpdateState = UpdateState.UpdateOption;
                }
            }
        }

        public void DownloadProgramResponseCallback(Guid clGuid
            , ResponseData clResponseData, string sTag)
        {
            lock (m_oLock)
            {
                // The file name is the part after the last backslash of the saved path, and it is
                // compared with the last segment of each listed Url. For example,
                // Update\Program\a.dll gives a.dll, which matches Url Program/2.0/a.dll.
                string sUrl = clResponseData.ResponseDataFile.Substring(clResponseData.ResponseDataFile.LastIndexOf("\\") + 1);
                string sMd5 = GetMd5(clResponseData.ResponseDataFile);
                XmlDocument doc = new XmlDocument();
                doc.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ProgramDownloadList.xml");
                XmlNodeList nodeList = doc["DownloadList"]["Program"]["Files"].ChildNodes;
                foreach (XmlNode node in nodeList)
                {
                    if (Path.GetFileName(node["Url"].InnerText) == sUrl)
                    {
                        // A matching Md5 accepts the file. A mismatch, including a null hash from
                        // an unreadable file, goes to DownloadProgramErrCallback while m_oLock is
                        // still held, and the entry stays listed for a later pass. A file with no
                        // matching entry is accepted without a check.
                        if (node["Md5"].InnerText == sMd5)
                        {
                            break;
                        }
                        else
                        {
                            DownloadProgramErrCallback(clGuid, ErrorCode.NONE_ErrorCode_c, null, clResponseData.ResponseDataFile);
                            return;
                        }
                    }
                }
                // The reply is counted as settled only after verification, and progress is then
                // reported with true.
                m_iProgramDownloadedCount++;
            }
            //通知上层调用者目前的PROGRAM下载进程
            if (null != m_LoadFileProgressDelegate)
            {
                m_LoadFileProgressDelegate(m_iProgramDownloadedCount, m_iProgramCount, clResponseData.ResponseDataFile, true);
            }

            {
                // The list update runs after the first lock is released. DownloadedQueueProcess
                // takes m_oLock again itself and may send the completion notice.
                CallbackQueue stCallbackQueue = new CallbackQueue();

                stCallbackQueue.clGuid = clGuid;

                stCallbackQueue.clResponseData = clResponseData;

                stCallbackQueue.sUpdateType = "Program";


                DownloadedQueueProcess(stCallbackQueue);
            }
        }

        public void DownloadResVerXmlResponseCallback(Guid clGuid
            , ResponseData clResponseData, string sTag)
        {

            // Resource counterpart of DownloadProVerXmlResponseCallback: the same template rebuild
            // and backward pruning, against the installed resource node and
            // ResourceDownloaded.xml, followed by DownloadResource outside the lock.
            lock (m_oLock)
            {
                XmlDocument xmlDocComming = new XmlDocument();

                xmlDocComming.XmlResolver = null;

                xmlDocComming.Load(new MemoryStream(clResponseData.ResponseDataArray));

                //downLoadListto be Down Document
                XmlDocument xmlDocResourceDowning = new XmlDocument();

                // The resource template has no ForceUpdate element, and the imported Resource node
                // replaces it whole.
                xmlDocResourceDowning.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><DownloadList><Resource><Version>1.0.0.1</Version><Files></Files></Resource></DownloadList>");

                XmlDocument xmlDocDowned = new XmlDocument();

                if (File.Exists(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml"))
                {
                    xmlDocDowned.Load(
                        PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml");
                }
                else
                {
                    xmlDocDowned.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><Downloaded><Status>DeleteCompleted</Status><Resource><Version>1.0.0.1</Version><Files></Files></Resource></Downloaded>");
                    xmlDocDowned.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloaded.xml");
                }

                //downloaded to be compared documrnt

                // update ResourceDownloadListXML Version in Resource
                XmlNode xmlNodeResourceComming = xmlDocComming.GetElementsByTagName("Resource")[0];

                XmlNode xmlNodeResource = xmlDocResourceDowning.GetElementsByTagName("Resource")[0];

                xmlDocResourceDowning.LastChild.ReplaceChild(
                        xmlDocResourceDowning.ImportNode(xmlNodeResourceComming, true), xmlNodeResource);

                xmlNodeResource = xmlDocResourceDowning.GetElementsByTagName("Resource")[0];

                xmlDocResourceDowning.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml");

                //Checkout File from downloadList Document with Download Document
                XmlNode xmlNodeDowned = xmlDocDowned.GetElementsByTagName("Resource")[0];

                XmlNodeList xmlNodeListSum = xmlNodeResource["Files"].ChildNodes;

                // An entry survives only when no installed or downloaded entry with the same Path
                // has identical Version text; the walk runs backwards over the live list for the
                // same reason as in the Program case.
                for (int iIndex = xmlNodeListSum.Count - 1; iIndex >= 0; iIndex--)
                {
                    string strDowningVersion = xmlNodeListSum[iIndex]["Version"].InnerText;
                    bool bInLocal = false;
                    if (GetVersionfromFile.m_clXmlDocLocalResourceNode != null)
                    {
                        foreach (XmlNode xmlNodeLoacal
                            in GetVersionfromFile.m_clXmlDocLocalResourceNode.ChildNodes)
                        {
                            if (xmlNodeLoacal["Path"].InnerText == xmlNodeListSum[iIndex]["Path"].InnerText)
                            {
                                if (xmlNodeLoacal["Version"].InnerText != strDowningVersion)
                                {
                                    break;
                                }
                                else
                                {
                                    xmlNodeResource["Files"].RemoveChild(xmlNodeListSum[iIndex]);

                                    bInLocal = true;

                                    break;
                                }
                            }
                        }
                    }

                    if (!bInLocal)
                    {
                        foreach (XmlNode xmlNodeResourceDowned in xmlNodeDowned["Files"].ChildNodes)
                        {
                            if (xmlNodeResourceDowned["Path"].InnerText == xmlNodeListSum[iIndex]["Path"].InnerText)
                            {
                                if (xmlNodeResourceDowned["Version"].InnerText != strDowningVersion)
                                {
                                    break;
                                }
                                else
                                {
                                    xmlNodeResource["Files"].RemoveChild(xmlNodeListSum[iIndex]);

                                    break;
                                }
                            }
                        }
                    }
                }

                xmlDocResourceDowning.Save(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml");
            }

            DownloadResource();
        }

        public void DownloadResourceResponseCallback(Guid clGuid
            , ResponseData clResponseData, string sTag)
        {
            // Verifies by file name and Md5 as the Program handler does, but a mismatch simply
            // returns: nothing is counted or reported and the entry stays listed. Resource
            // therefore becomes ready only once every listed file has passed.
            lock (m_oLock)
            {
                string sUrl = clResponseData.ResponseDataFile.Substring(clResponseData.ResponseDataFile.LastIndexOf("\\") + 1);
                string sMd5 = GetMd5(clResponseData.ResponseDataFile);
                XmlDocument doc = new XmlDocument();
                doc.Load(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Update\\ResourceDownloadList.xml");
                XmlNodeList nodeList = doc["DownloadList"]["Resource"]["Files"].ChildNodes;
                foreach (XmlNode node in nodeList)
                {
                    if (Path.GetFileName(node["Url"].InnerText) == sUrl)
                    {
                        if (node["Md5"].InnerText == sMd5)
                        {
                            break;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }
            {
                // A verified file is handed to DownloadedQueueProcess as type Resource, which
                // marks Resource ready when its list becomes empty.
                CallbackQueue stCallbackQueue = new CallbackQueue();

                stCallbackQueue.clGuid = clGuid;

                stCallbackQueue.clResponseData = clResponseData;

                stCallbackQueue.sUpdateType = "Resource";


                DownloadedQueueProcess(stCallbackQueue);
            }
        }

        //通知调用者有没有检查到新版本，如果有新版本还有新版本的描述
        public delegate void CheckUpdateDelegate(bool bType, Byte[] sRootXml, string[] sDes);

        //正在下载时报告进度
        public delegate void LoadFileProgressDelegate(int iCompleteNum, int iTotalNum, string sFileName, bool bRes);

        //下载文件完后通知
        public delegate void LoadFileCompleteDelegate(bool bRetcode);

        //检查更新发送错误时的
        public delegate void CheckVersionErrorDelegate(int OpType, string error);

        //通知加载PROGRAM文件发生错误（目前该功能不使用，即出错误了，也会不停的尝试应用断点续传的功能）
        public delegate void LoadProgramFileErrorDelegate(int OpType, string error);

        //通知自动更新完成下载的委托，如果只下载不强制更新，则UpdateType=UpdateOption
        public delegate void AutoUpdateDownloadedCompletedDelegate(UpdateState updateType, Byte[] bRootPath);

        //通知自动更新必须更新的委托，如果必须更新，则UpdateType=UpdateOptionMustUpdate
        public delegate void AutoUpdateMustbeUpdatedDelegate(UpdateState updateType, Byte[] bRootPath);

    }
}
