/*
 * Posts string data to a URL, returning or calling back a Status.
 */
using System;

namespace CLSCLientLibrary.Interface
{
    internal interface ICLSWebRequest
    {
        void SendDataAsync(Uri url, String data, Action<Status> callBack);
        Status SendDataSync(Uri url, String data);
    }
}
