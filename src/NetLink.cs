/*
 * Declares the request, response and callback types used by the HTTP transport in ThreadsManager.
 * A caller fills a RequestData with a host path, a response mode and a Callback. The transport
 * then answers with a ResponseData through the response delegate, or with an ErrorCode through the
 * error delegate, passing along the request's Guid.
 */
using System;

namespace Com.Zenvalor.Phoebe.NetLink
{
    public enum TransType
    {
        HTTP_ONLY_c
    }

    public enum ErrorCode
    {
        NONE_ErrorCode_c,
        //连接失败、HTTP错误状态或写文件失败
        TRANS_ErrorCode_c
    }

    public delegate void NetCallBackDelegate_Error(Guid GID, ErrorCode errCode, RequestData requestData, string sTag);

    public delegate void NetCallBackDelegate_Response(Guid clGuid, ResponseData clResponseData, string sTag);

    public class HttpHead
    {
        //服务器和路径，不带"http://"
        public string HTTPHost;
    }

    public class RequestData
    {
        public Guid clGuid;

        /// <summary>
        /// Trans reads both delegates through this object without checking it for null, so every
        /// queued request needs one.
        /// </summary>
        public Callback CallbackFunc;

        public HttpHead httpHead = new HttpHead();

        public TransType TransportType;

        //为true时响应内容写入ResponseFile，否则放入ResponseDataArray
        public bool ResponseUsingFile;

        public string ResponseFile;

        public RequestData(Guid clGuid)
        {
            this.clGuid = clGuid;
        }
    }

    public class ResponseData
    {
        public byte[] ResponseDataArray;

        //与请求的ResponseFile完全相同
        public string ResponseDataFile;
    }

    public class Callback
    {
        public NetCallBackDelegate_Error m_ErrorDelegate = null;

        public NetCallBackDelegate_Response m_ResponseDelegate = null;

        /// <summary>
        /// += combines delegates: the first call replaces the null field, and adding the same
        /// handler twice makes it run twice per error.
        /// </summary>
        public void AddErrorDelegate(NetCallBackDelegate_Error errorDelegate)
        {
            m_ErrorDelegate += errorDelegate;
        }

        public void AddResponseDelegate(NetCallBackDelegate_Response responseDelegate)
        {
            m_ResponseDelegate += responseDelegate;
        }
    }
}
