/*
 * Posts form-encoded string data to a URL and turns the reply text into a Status, either blocking
 * or through a callback. The async path passes the caller's callback as the upload's user state so
 * the completion handler can recover it. That handler then logs the outcome through CLSLogger and
 * passes on the parsed Status. Success depends only on whether the reply contains a fixed phrase,
 * in any letter case.
 */
using System;
using System.Net;
using CLSCLientLibrary.Interface;

namespace CLSCLientLibrary
{
    internal class CLSWebRequest : ICLSWebRequest
    {
        private const string Method = "POST";
        public void SendDataAsync(Uri url, string data, Action<Status> responseCallBack)
        {
            SendToCloudLoggingService(url, data, responseCallBack);
        }

        public Status SendDataSync(Uri url, string data)
        {
            WebClient webClient = new WebClient();
            webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            byte[] sendingData = System.Text.Encoding.ASCII.GetBytes(data);
            // UploadData blocks until the reply arrives, and nothing here catches its exceptions,
            // so WebClient failures reach the caller.
            byte[] receivingData = webClient.UploadData(url, Method, sendingData);
            return GetStatus(System.Text.Encoding.UTF8.GetString(receivingData));
        }

        private void SendToCloudLoggingService(Uri url, string data, Action<Status> responseCallBack)
        {
            WebClient webClient = new WebClient();
            webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
            webClient.UploadDataCompleted += UploadDataCallback;
            byte[] sendingData = System.Text.Encoding.ASCII.GetBytes(data);
            // Returns at once; completion is raised on UploadDataCallback with this send's callback.
            webClient.UploadDataAsync(url, Method, sendingData, responseCallBack);
        }

        private void UploadDataCallback(object sender, UploadDataCompletedEventArgs e)
        {
            // UserState holds the callback given to UploadDataAsync; it may be null, which
            // InvokeResponseCallBack tolerates.
            var responseCallBack = (Action<Status>)e.UserState;
            // When Error is set, reading Result would throw, so the send is reported as Failed
            // before Result is touched.
            if (e.Error != null)
            {
                //log error
                CLSLogger.LogMessage(MessageType.Error, "Cloud Logging Service post message returned an error: " + e.Error);
                InvokeResponseCallBackFailure(responseCallBack);
                return;
            }

            byte[] receivedData = e.Result;
            if (receivedData == null)
            {
                //log error - no data from cloud logging service
                CLSLogger.LogMessage(MessageType.Error, "Response from Cloud Logging Service is null.");
                return;
            }

            string response = System.Text.Encoding.UTF8.GetString(receivedData);
            Status status = GetStatus(response);
            CLSLogger.LogMessage(MessageType.Info, "Response from Cloud Logging Service: {0}", response);
            InvokeResponseCallBack(responseCallBack, status);
        }

        private void InvokeResponseCallBack(Action<Status> responseCallBack, Status status)
        {
            if (responseCallBack != null)
            {
                responseCallBack(status);
            }
        }

        private void InvokeResponseCallBackFailure(Action<Status> responseCallBack)
        {
            InvokeResponseCallBack(responseCallBack, Status.Failed);
        }

        private Status GetStatus(String response)
        {
            // Example: the reply "Status tracking succeeded" is upper-cased and matches, giving
            // Succeeded; any other text, including an empty reply, gives Failed.
            if (response.ToUpper().Contains("STATUS TRACKING SUCCEEDED"))
            {
                return Status.Succeeded;
            }
            return Status.Failed;
        }
    }
}
