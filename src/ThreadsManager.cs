/*
 * Runs HTTP GET requests one at a time on a single background thread. AssistantTrans queues a
 * RequestData; the thread started by the static constructor takes requests in arrival order,
 * downloads each into a file or a byte array, and calls its response or error delegate. Because
 * callbacks run on that thread in turn, no later request starts until the earlier callback
 * returns. Download exceptions are logged and reported through the error delegate, while
 * exceptions thrown by callbacks are only logged, and the loop goes on.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using Com.Zenvalor.Phoebe.NetLink;
using Com.Zenvalor.Phoebe.PhoebeGlobal;

namespace Com.Zenvalor.Phoebe.ThreadsManager
{
    //在一个后台助手线程上按顺序执行请求，回调也在该线程上调用，从不在调用者的线程上
    public class ThreadsManager
    {
        /// <summary>
        /// The default BlockingCollection is backed by a ConcurrentQueue, so requests are served
        /// first in, first out. It is unbounded, so Add does not block. Nothing here calls
        /// CompleteAdding, so the consuming loop waits for the process lifetime.
        /// </summary>
        private static BlockingCollection<RequestData> m_clRequestQueue = new BlockingCollection<RequestData>();

        //首次使用时启动助手线程
        static ThreadsManager()
        {
            Thread clAssistantThread = new Thread(AssistantThreadProc);
            // As a background thread it blocks on the empty queue without keeping the process
            // alive.
            clAssistantThread.IsBackground = true;
            clAssistantThread.Start();
        }

        public static void AssistantTrans(RequestData requestData)
        {
            m_clRequestQueue.Add(requestData);
        }

        private static void AssistantThreadProc()
        {
            foreach (RequestData requestData in m_clRequestQueue.GetConsumingEnumerable())
            {
                try
                {
                    Trans(requestData);
                }
                catch (Exception e)
                {
                    //回调抛出的异常不能结束助手线程
                    PhoebeGlobalTrace.WriteMsgLog(e.ToString(), true);
                }
            }
        }

        //HTTP GET，经过默认代理（Mono从http_proxy读取）
        private static void Trans(RequestData requestData)
        {
            ResponseData clResponseData = new ResponseData();
            try
            {
                // HTTPHost carries host and path without a scheme; the request goes through
                // WebRequest's default proxy.
                WebRequest clWebRequest = WebRequest.Create("http://" + requestData.httpHead.HTTPHost);
                using (WebResponse clWebResponse = clWebRequest.GetResponse())
                using (Stream clStream = clWebResponse.GetResponseStream())
                {
                    if (requestData.ResponseUsingFile)
                    {
                        // FileMode.Create truncates an existing file at that path before the body
                        // is copied.
                        using (FileStream clFileStream = new FileStream(requestData.ResponseFile, FileMode.Create, FileAccess.Write))
                        {
                            clStream.CopyTo(clFileStream);
                        }
                        // In file mode ResponseDataArray stays null; in memory mode
                        // ResponseDataFile stays null.
                        clResponseData.ResponseDataFile = requestData.ResponseFile;
                    }
                    else
                    {
                        MemoryStream clMemoryStream = new MemoryStream();
                        clStream.CopyTo(clMemoryStream);
                        clResponseData.ResponseDataArray = clMemoryStream.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                // GetResponse throws for HTTP error statuses such as 404, so those also end up
                // here as TRANS_ErrorCode_c.
                PhoebeGlobalTrace.WriteMsgLog(requestData.httpHead.HTTPHost + ": " + e.Message, true);
                if (null != requestData.CallbackFunc.m_ErrorDelegate)
                {
                    requestData.CallbackFunc.m_ErrorDelegate(requestData.clGuid, ErrorCode.TRANS_ErrorCode_c, requestData, null);
                }
                return;
            }

            // The response delegate is called outside the try, so an exception it throws is not
            // reported as a transport error; the loop's handler logs it instead.
            if (null != requestData.CallbackFunc.m_ResponseDelegate)
            {
                requestData.CallbackFunc.m_ResponseDelegate(requestData.clGuid, clResponseData, null);
            }
        }
    }
}
