/*
 * Wraps one WebClient that sends a configurable User-Agent and turns its exceptions and status
 * codes into a bool plus a message. Post and Get each call a private helper that does the
 * transfer, then read the status code of the client's last response through reflection. A helper
 * failure is reported first with the helper's own message. Otherwise any code other than 200 is
 * also reported as failure.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;

namespace TALTEVAN.APIInteraction
{
    public class Http
    {
        private WebClient client;

        private string userAgent;

        /// <summary>
        /// Both constructors set ServicePointManager.SecurityProtocol, a process-wide setting, to
        /// TLS 1.2 only, replacing whatever was enabled before.
        /// </summary>
        public Http()
        {
            client = new WebClient();
            userAgent = "Default";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public Http(string userAgent)
        {
            client = new WebClient();
            this.userAgent = userAgent;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public bool Post(string uri, NameValueCollection pairs, out byte[] file, out string resultMessage)
        {
            bool result = UploadValues(uri, "POST", pairs, out file, out resultMessage);
            int wrsc = GetWebResponseStatusCode();
            if (!result)
            {
                // resultMessage already filled in called method
                return false;
            }
            // WebClient throws on error statuses, so this check mainly rejects other success codes
            // such as 204. It also rejects code 0, returned when the response could not be read.
            // The message is resource text101 followed by the number.
            if (wrsc != 200)
            {
                // Error other than 200 OK
                resultMessage = string.Format("{0} {1}", TALTEVAN.Properties.Resources.ResourceManager.GetString("text101"), wrsc.ToString());
                return false;
            }
            return true;
        }

        public bool Get(string uri, out byte[] file, out string resultMessage)
        {
            bool result = DownloadFile(uri, out file, out resultMessage);
            int wrsc = GetWebResponseStatusCode();
            if (!result)
            {
                // resultMessage already filled in called method
                return false;
            }
            if (wrsc != 200)
            {
                // Error other than 200 OK
                resultMessage = string.Format("{0} {1}", TALTEVAN.Properties.Resources.ResourceManager.GetString("text101"), wrsc.ToString());
                return false;
            }
            return true;
        }

        private bool UploadValues(string uri, string method, NameValueCollection pairs, out byte[] file, out string resultMessage)
        {
            file = null;
            try
            {
                client.Headers.Add(HttpRequestHeader.UserAgent, userAgent);
                file = client.UploadValues(uri, method, pairs);
            }
            catch (Exception e)
            {
                resultMessage = string.Format("{0} '{1}' ({2}):\n{3}", TALTEVAN.Properties.Resources.ResourceManager.GetString("text068"), uri, method, e.Message);
                return false;
            }
            resultMessage = "ok";
            return true;
        }

        /// <summary>
        /// Downloads through a temp file rather than into memory: backslashes in the URI become
        /// slashes, and the file is read back into bytes and then deleted. On any exception the
        /// temp file is removed if it was created.
        /// </summary>
        private bool DownloadFile(string uri, out byte[] file, out string resultMessage)
        {
            file = null;
            string tempPath = null;
            try
            {
                tempPath = Path.GetTempFileName();
                uri = uri.Replace('\\', '/');
                client.Headers.Add(HttpRequestHeader.UserAgent, userAgent);
                client.DownloadFile(uri, tempPath);
                file = File.ReadAllBytes(tempPath);
                File.Delete(tempPath);
            }
            catch (Exception e)
            {
                if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath);
                resultMessage = string.Format("{0} '{1}':\n{2}", TALTEVAN.Properties.Resources.ResourceManager.GetString("text068"), uri, e.Message);
                return false;
            }
            resultMessage = "ok";
            return true;
        }

        private int GetWebResponseStatusCode()
        {
            // Reads WebClient's non-public m_WebResponse field. When the field is absent or holds
            // no HttpWebResponse the result is 0, which Post and Get treat as failure.
            var fiWebResponse = client.GetType().GetField("m_WebResponse", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiWebResponse != null)
            {
                var httpWebResponse = fiWebResponse.GetValue(client) as HttpWebResponse;
                if (httpWebResponse != null)
                    return (int)httpWebResponse.StatusCode;
            }
            return 0;
        }
    }
}
