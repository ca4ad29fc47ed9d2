using System;
using System.Net;
using CLSCLientLibrary.Interface;

namespace CLSCLientLibrary
{
    /// <summary>
    /// Posts form-encoded data and maps the response text to a Status.
    /// </summary>
    internal class CLSWebRequest : ICLSWebRequest
    {
        private const string Method = "POST";
        /// <summary>
        /// Only one callback is held per instance, so a second async send before the first
        /// completes redirects the first response to the newer callback.
        /// </summary>
        private Action<Status> m_responseCallBack;
        public void SendDataAsync(Uri url, string data, Action<Status> responseCallBack)
        {
            m_responseCallBack = responseCallBack;
            SendToCloudLoggingService(url, data);
        }

        public Status SendDataSync(Uri url, string data)
        {
            WebClient webClient = new WebClient();
            webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            // ASCII encoding turns any non-ASCII character into '?', so the data should already be
            // URL-encoded.
            byte[] sendingData = System.Text.Encoding.ASCII.GetBytes(data);
            // Network or HTTP errors surface here as WebException to the caller; this method does
            // not convert them into Status.Failed.
            byte[] receivingData = webClient.UploadData(url, Method, sendingData);
            return GetStatus(System.Text.Encoding.UTF8.GetString(receivingData));
        }

        private void SendToCloudLoggingService(Uri url, string data)
        {
            WebClient webClient = new WebClient();
            webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            webClient.UploadDataCompleted += UploadDataCallback;
            byte[] sendingData = System.Text.Encoding.ASCII.GetBytes(data);
            // Returns at once; completion is raised on UploadDataCallback.
            webClient.UploadDataAsync(url, Method, sendingData);
        }

        private void UploadDataCallback(object sender, UploadDataCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                //log error
                CLSLogger.LogMessage(MessageType.Error, "Cloud Logging Service post message returned an error: " + e.Error);
                InvokeResponseCallBackFailure();
                return;
            }

            byte[] receivedData = e.Result;
            // This path logs but never invokes the callback, so the caller gets no response.
            if (receivedData == null)
            {
                //log error - no data from cloud logging service
                CLSLogger.LogMessage(MessageType.Error, "Response from Cloud Logging Service is null.");
                return;
            }

            string response = System.Text.Encoding.UTF8.GetString(receivedData);
            Status status = GetStatus(response);
            CLSLogger.LogMessage(MessageType.Info, "Response from Cloud Logging Service: ", response);
            InvokeResponseCallBack(status);
        }

        private void InvokeResponseCallBack(Status status)
        {
            if (m_responseCallBack != null)
            {
                m_responseCallBack(status);
            }
        }

        private void InvokeResponseCallBackFailure()
        {
            InvokeResponseCallBack(Status.Failed);
        }

        private Status GetStatus(String response)
        {
            // Success is decided only by this phrase appearing anywhere in the body, compared
            // case-insensitively; any other body, including an empty one, is Failed.
            if (response.ToUpper().Contains("STATUS TRACKING SUCCEEDED"))
            {
                return Status.Succeeded;
            }
            return Status.Failed;
        }
    }
}
