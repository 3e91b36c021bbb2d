/*
 * Holds the update state values, the path of the app-data folder shared by all users, and a log
 * writer that appends timestamped lines to Phoebe.log in that folder.
 */
using System;
using System.IO;

namespace Com.Zenvalor.Phoebe.PhoebeGlobal
{
    //更新的状态，由宿主程序设置，PhoebeUpdate在下载过程中改变
    public enum UpdateState
    {
        UpdateOption,
        ManualCheck,
        AutoUpgradeDonwloadedCompleteDelegate,
        DownProgramAndResCompelteOption,
        DownProgramAndResCompelteMustUpdate
    }

    public class PhoebeGlobalUtil
    {
        //所有用户共用的应用数据目录下程序自己的目录
        public static string GetPublicAppDataPath()
        {
            // The folder name is appended with a backslash separator rather than built with
            // Path.Combine.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Phoebe";
        }
    }

    public class PhoebeGlobalTrace
    {
        public static object m_oLogLock = new object();

        //把消息和时间写入公共应用数据目录下的日志文件
        public static void WriteMsgLog(string sMsg, bool bError)
        {
            // The lock keeps lines from different threads whole and in order. The directory is
            // created on each call because AppendAllText needs it to exist, and CreateDirectory
            // does nothing when it already does.
            lock (m_oLogLock)
            {
                Directory.CreateDirectory(PhoebeGlobalUtil.GetPublicAppDataPath());

                File.AppendAllText(PhoebeGlobalUtil.GetPublicAppDataPath() + "\\Phoebe.log",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + (bError ? " Error: " : " ") + sMsg + Environment.NewLine);
            }
        }
    }
}
