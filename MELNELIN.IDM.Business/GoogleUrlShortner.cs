/*
 * Sends a long URL to a URL-shortening web service and returns the service's reply.
 * getShortUrlUsingTinyUrl issues a GET with the escaped URL appended to an address the caller
 * supplies, and returns the raw response body. getShortUrlWithApi POSTs the JSON body {"longUrl":
 * url} to an endpoint with the API key in the query string. It then reduces the JSON reply to its
 * id member through JsonDeserialize. The class keeps no state between calls.
 */
using Newtonsoft.Json.Linq;
using System.Text;
using System;
using System.Net;
using System.IO;
using MELNELIN.IDM.Entities;
using System.Runtime.Serialization.Json;

namespace MELNELIN.IDM.Business
{
    public class GoogleUrlShortner
    {
        /// <summary>
        /// The long URL is escaped and appended to the service address, so TinyURL
        /// must end with whatever prefix or query key the service expects.
        /// </summary>
        public string getShortUrlUsingTinyUrl(string TinyURL, string strURL)
        {
            // Uri.EscapeDataString percent-encodes reserved characters, so "a b&c" becomes
            // "a%20b%26c" and cannot break the query string it is appended to.
            string reqUrl = TinyURL + Uri.EscapeDataString(strURL);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(reqUrl);
            request.Method = "GET";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                StreamReader strmRead = new StreamReader(response.GetResponseStream());
                string responseData = strmRead.ReadToEnd();
                strmRead.Close();
                response.Close();
                request.Abort();
                return responseData;
            }
        }

        /// <summary>
        /// Returns the id member of the service's JSON reply. An HTTP error status surfaces as a
        /// WebException from GetResponse and is rethrown; a success status other than 200 throws
        /// ApplicationException instead.
        /// </summary>
        public string getShortUrlWithApi(string apiurl, string apikey, string url)
        {

            string response = string.Empty;
            string param = new JObject { ["longUrl"] = url }.ToString();

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(apiurl + "?key=" + apikey);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentLength = 0;
                // Timeout is in milliseconds, so 600000 allows ten minutes for the request.
                httpWebRequest.Timeout = 600000;
                httpWebRequest.ContentType = "application/json";

                if (!string.IsNullOrEmpty(param))
                {
                    byte[] bytes = Encoding.GetEncoding("UTF-8").GetBytes(param);
                    httpWebRequest.ContentLength = bytes.Length;
                    using (Stream stream = httpWebRequest.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // GetResponse already throws WebException for error statuses, so this test
                    // only catches other non-error codes such as 201 or 204. The
                    // ApplicationException it raises is not intercepted by the WebException
                    // handler below.
                    if (webResponse.StatusCode != HttpStatusCode.OK)
                    {
                        var message = String.Format("Request failed. Received HTTP {0}", webResponse.StatusCode);
                        throw new ApplicationException(message);
                    }
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                response = reader.ReadToEnd();
                            }
                        }
                    }

                    GoogleApiObject thisJson = JsonDeserialize<GoogleApiObject>(response);
                    response = thisJson.id;
                }

            }
            catch (WebException ex)
            {
                string errorText = string.Empty;
                if (ex.Response != null)
                {
                    using (WebResponse errorResponse = ex.Response)
                    {

                        using (Stream errorStream = errorResponse.GetResponseStream())
                        {
                            errorText = new StreamReader(errorStream).ReadToEnd();

                        }
                    }
                }
                throw ex;
            }

            return response;
        }

        /// <summary>
        /// Returns default(T) for a null or empty string. JObject.Parse throws unless the text is a
        /// single JSON object, so malformed or array replies fail here. Otherwise
        /// DataContractJsonSerializer reads the UTF-8 bytes of the text into a T.
        /// </summary>
        public T JsonDeserialize<T>(string jsonString)
        {
            if (jsonString != "" && jsonString != null)
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
                JObject.Parse(jsonString);
                if (typeof(T) == typeof(string))
                    jsonString = "\"" + jsonString + "\"";
                if (jsonString != "" && jsonString != null)
                {
                    var stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
                    T obj = (T)ser.ReadObject(stream);
                    return obj;
                }
                else
                    return default(T);

            }

            else
            {
                return default(T);
            }
        }
    }
}
