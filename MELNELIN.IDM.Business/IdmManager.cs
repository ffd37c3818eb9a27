/*
 * Provides the helpers this business layer needs: obtaining an OAuth2 access token, posting
 * authorised HTTP requests, reading attribute and search-query mappings from SQL Server stored
 * procedures, and writing a plain-text trace log. The token URL, client credentials and
 * resource-owner account are read from appSettings into static fields once, when the class is
 * first used. A caller typically gets a token from GetIONToken and passes it to MakeRequest. The
 * two mapping methods open their own connection on each call. Every method logs through
 * writeLogsToFile, which swallows its own failures, so logging never interrupts the work.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Thinktecture.IdentityModel.Client;
using System.Data;
using System.Data.SqlClient;

namespace MELNELIN.IDM.Business
{
    public class IdmManager
    {
        /// <summary>
        /// Static initialisers run once per AppDomain. A missing key makes ToString throw
        /// NullReferenceException, which surfaces as TypeInitializationException and leaves the
        /// type unusable for the life of the process.
        /// </summary>
        static string tokenUrl = ConfigurationManager.AppSettings["TokenUrl"].ToString();
        static string clientId = ConfigurationManager.AppSettings["clientId"].ToString();
        static string clientSecret = ConfigurationManager.AppSettings["clientSecret"].ToString();
        static string saak = ConfigurationManager.AppSettings["saak"].ToString();
        static string sask = ConfigurationManager.AppSettings["sask"].ToString();

        /// <summary>
        /// Returns null rather than an empty or whitespace token, so callers need only test the
        /// result against null.
        /// </summary>
        private string ValidateResponse(TokenResponse response)
        {
            string AccessToken = null;
            if (!string.IsNullOrWhiteSpace(response.AccessToken))
            {
                AccessToken = response.AccessToken;
            }
            return AccessToken;
        }

        /// <summary>
        /// Uses the resource-owner password grant, with saak and sask as the account name and
        /// password, and sends the client id and secret as a Basic Authorization header. Result
        /// blocks the calling thread until the token endpoint answers, and a failure in the async
        /// call arrives wrapped in AggregateException.
        /// </summary>
        public string GetIONToken()
        {
            writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.GetIONToken Method Start");
            var client = new OAuth2Client(
             new Uri(tokenUrl),
             clientId,
             clientSecret, 
             OAuth2Client.ClientAuthenticationStyle.BasicAuthentication);

            TokenResponse response = client.RequestResourceOwnerPasswordAsync(saak, sask).Result;
            writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.GetIONToken Method End");
            return ValidateResponse(response);

        }

        /// <summary>
        /// Posts PostData with a bearer token and returns the response body; a failed request throws
        /// its WebException.
        /// </summary>
        public string MakeRequest(string accessToken, string PostData, string RequestUrl, bool isJson)
        {
            string responseBody = string.Empty;


            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(RequestUrl);

                request.Method = "POST";
                request.ContentLength = 0;

                request.Timeout = 600000;
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                // isJson sets Accept and Content-Type together, so the body is sent and the reply
                // is requested in the same format.
                if (isJson)
                {
                    request.Accept = "application/json; charset=UTF-8";
                    request.ContentType = "application/json; charset=UTF-8";
                }
                else
                {
                    request.Accept = "application/xml; charset=UTF-8";
                    request.ContentType = "application/xml; charset=UTF-8";
                }

                // With null or empty PostData no request stream is opened and ContentLength stays
                // 0, giving a POST with an empty body.
                if (!string.IsNullOrEmpty(PostData))
                {
                    byte[] bytes = Encoding.GetEncoding("UTF-8").GetBytes(PostData);
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream()) 
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Error statuses already arrive as WebException from GetResponse. This turns
                    // any other non-200 status into ApplicationException, which the catch below
                    // does not intercept.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var message = String.Format("Request failed. Received HTTP {0}", response.StatusCode);
                        throw new ApplicationException(message);
                    }
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                responseBody = reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                string errorText = string.Empty;
                // ex.Response is null for failures that produced no HTTP reply, such as timeouts
                // or DNS errors. When a reply is present, it is disposed here before the exception
                // is rethrown with its original stack.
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
                throw;
            }

            return responseBody;
        }

        /// <summary>
        /// Runs usp_GetIDMAttributes with session, dealer code and product, and returns each result
        /// set the procedure produces as one DataTable in dsResult.Tables. Any exception, including
        /// a missing Dbconnection entry, is logged with its stack trace and rethrown.
        /// </summary>
        public DataSet getAttributesMapping(string session, string product, string dealercode)
        {
            // For session "S1", product "P" and dealercode "D" this yields "session- S1 product- P
            // dealercode- D". That text is appended to the log line directly after the word Param.
            string param = "session- " + session + " product- " + product + " dealercode- " + dealercode;
            writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method Param" + param + " - Start");
            DataSet dsResult = null;
            string SQLConnectionstring = null;

            try
            {
                SQLConnectionstring = ConfigurationManager.ConnectionStrings["Dbconnection"].ConnectionString;
                writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method ConnectionString read");

                using (SqlConnection conn = new SqlConnection(SQLConnectionstring))
                {
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method  Connection Open Start");
                    conn.Open();
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method  Connection Open End");
                    SqlCommand command = new SqlCommand();
                    command.Connection = conn;
                    command.CommandText = "[usp_GetIDMAttributes]";
                    command.CommandType = CommandType.StoredProcedure;
                    // A null argument leaves the parameter's Value null, which ADO.NET treats as
                    // not supplied rather than as DBNull, so the procedure receives no value for
                    // that parameter.
                    command.Parameters.Add("@Session", SqlDbType.NVarChar).Value = session;
                    command.Parameters.Add("@DealerCode", SqlDbType.NVarChar).Value = dealercode;
                    command.Parameters.Add("@Product", SqlDbType.NVarChar).Value = product;

                    SqlDataAdapter da = new SqlDataAdapter(command);

                    dsResult = new DataSet();
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method  Dataset fill  Start");
                    // Fill runs the command on the connection that is already open and leaves it
                    // open, so both the explicit Close below and the using block's Dispose run.
                    da.Fill(dsResult);
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method  Dataset fill End");
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method  Connection Close Start");
                    conn.Close();
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method  Connection Close End");
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method -End");
                }
            }
            catch (Exception ex)
            {
                writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getAttributesMapping Method Exception - " + ex.Message + " " + ex.StackTrace);
                throw;
            }

            return dsResult;
        }

        public DataSet getSearchQueryMapping(string session, string searchby, string product, string dealercode)
        {
            string param = "session- " + session + " searchby- " + searchby + " product- " + product + " dealercode- " + dealercode;
            writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method Param" + param + " - Start");
            DataSet dsResult = null;
            string SQLConnectionstring = null;

            try
            {
                SQLConnectionstring = ConfigurationManager.ConnectionStrings["Dbconnection"].ConnectionString;
                writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method ConnectionString read");

                using (SqlConnection conn = new SqlConnection(SQLConnectionstring))
                {
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method  Connection Open Start");
                    conn.Open();
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method  Connection Open End");
                    SqlCommand command = new SqlCommand();
                    command.Connection = conn;
                    command.CommandText = "[usp_GetIDMSearchQuery]";
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@SearchBy", SqlDbType.NVarChar).Value = searchby;
                    command.Parameters.Add("@Session", SqlDbType.NVarChar).Value = session;
                    command.Parameters.Add("@DealerCode", SqlDbType.NVarChar).Value = dealercode;
                    command.Parameters.Add("@Product", SqlDbType.NVarChar).Value = product;

                    SqlDataAdapter da = new SqlDataAdapter(command);

                    dsResult = new DataSet();
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method  Dataset fill  Start");
                    da.Fill(dsResult);
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method  Dataset fill  End");
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method  Connection Close Start");
                    conn.Close();
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method  Connection Close End");
                    writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method -End");
                }
            }
            catch (Exception ex)
            {
                writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - Inside IdmManager.getSearchQueryMapping Method Exception - " + ex.Message + " " + ex.StackTrace);
                throw;
            }

            return dsResult;
        }

        /// <summary>
        /// Appends LogText to the file named by the LogPathNew setting, creating the file first if
        /// it is absent. Callers supply the leading newline and timestamp themselves. Logging is
        /// skipped only when WriteLog, trimmed and lower-cased, equals "false", so "False " also
        /// disables it and any other value enables it.
        /// </summary>
        public void writeLogsToFile(string LogText)
        {
            try
            {
                // A missing WriteLog or LogPathNew key throws NullReferenceException here. The
                // empty catch swallows it, so logging stops silently instead of failing the
                // caller.
                if (ConfigurationManager.AppSettings["WriteLog"].ToString().Trim().ToLower() == "false")
                {
                    return;
                }

                string LogPath = ConfigurationManager.AppSettings["LogPathNew"].ToString().Trim();
                if (!File.Exists(LogPath))
                {
                    // File.Create returns an open stream, which must be closed before ReadAllText
                    // can open the same file.
                    FileStream fstr = File.Create(LogPath);
                    fstr.Close();
                }

                // Appending works by reading the whole file and writing it back with LogText
                // added, so each call takes time proportional to the current size of the log.
                string existingContents = File.ReadAllText(LogPath);
                File.WriteAllText(LogPath, existingContents + LogText);
            }
            catch (Exception)
            {
            }
        }

    }
}
