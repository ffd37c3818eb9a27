/*
 * Hosts a JSON web service in which most operations lazily create one shared IdmManager field, log
 * their start and end through it, and then either fetch an ION token or read attribute and search
 * mappings from a DataSet. Upload, search and count first get a token and then forward the
 * caller's JSON unchanged through MakeRequest to a URL taken from app settings. A separate SMS
 * operation optionally shortens a link, then sends one Twilio message per comma-separated number
 * and reports a status for each number. Every catch around IdmManager work logs the exception and
 * rethrows it.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using System.Configuration;
using System.Collections.Generic;
using MELNELIN.IDM.Business;
using MELNELIN.IDM.Entities;
using System.Data;
using Twilio;
using System.Net;

namespace IntegratedDocumentManagement
{
    /// <summary>
    /// Each operation is a JSON POST except getIDMAccessToken, which is a GET. The UriTemplate, not
    /// the method name, sets each route, so searches go to searchDcument and the mapping calls to
    /// getattrmapping and getsearchquerymapping.
    /// </summary>
    [ServiceContract()]
    public interface IIdmJsonService
    {
        /// <summary>
        /// Wrapped body style wraps both the request parameters and the return value in JSON
        /// objects keyed by name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getAccessToken")]
        string getAccessToken();

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "uploadDocument")]
        string uploadDocument(string documentJson);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "searchDcument")]
        string searchdDocument(string searchQuery);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getDocumentCount")]
        string getDocumentCount(string searchQuery);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getattrmapping")]
        List<IDMAtrributes> getAttributesMapping(string session, string product, string dealercode);

        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getsearchquerymapping")]
        List<Argument> getSearchQueryMapping(string session, string searchby, string product, string dealercode);

        /// <summary>
        /// WrappedRequest wraps only the request, so smsbody, numbers and url arrive as named JSON
        /// members while the ResonseMessages result is sent unwrapped.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "sendSMS")]
        ResonseMessages send_SMS(string smsbody, string numbers, string url);

        [OperationContract]
        [WebInvoke(Method = "GET", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getIDMAccessToken")]
        string getIDMAccessToken();

    }
    public class IdmJsonService : IIdmJsonService
    {
        /// <summary>
        /// Created on first use by whichever IdmManager-based operation runs first, then reused by
        /// later calls on the same service instance; send_SMS never touches it.
        /// </summary>
        IdmManager IDMManager;
        /// <summary>
        /// Returns whatever GetIONToken gives, including null, with a log line written before and
        /// after the call.
        /// </summary>
        public string getAccessToken()
        {
            string accessToken = null;
            try
            {
                if(IDMManager == null)
                {
                    IDMManager = new IdmManager();
                }
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getAccessToken Method Start");
                accessToken = IDMManager.GetIONToken();
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getAccessToken Method End");
            }
            catch (Exception ex)
            {
                // The null-conditional call covers a failure inside the IdmManager constructor,
                // where no logger exists yet; throw; then rethrows the same exception with its
                // original stack trace.
                IDMManager?.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getAccessToken Method Exception - " + ex.Message + " " + ex.StackTrace);
                string requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
                string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                throw;
            }
            return accessToken;
        }
        /// <summary>
        /// Gets a token, then posts documentJson unchanged to the DocumentUpload URL and returns
        /// MakeRequest's result. If the token is null, no request is made and null is returned.
        /// </summary>
        public string uploadDocument(string documentJson)
        {
            string documentId = null;
            string accessToken = null;
            try
            {
                if (IDMManager == null)
                {
                    IDMManager = new IdmManager();
                }
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside uploadDocument Method Start");
                accessToken = IDMManager.GetIONToken();
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside uploadDocument Method End");
            }
            catch (Exception ex)
            {
                IDMManager?.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside uploadDocument Method Exception - " + ex.Message + " " + ex.StackTrace);
                string requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
                string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                throw;
            }
            // MakeRequest runs outside the try, so an exception from it skips this method's
            // logging and propagates straight to WCF.
            if (accessToken != null)
            {
                // %24 is the percent-encoded dollar sign, so the query string sent is
                // $checkout=false.
                documentId = IDMManager.MakeRequest(accessToken, documentJson, ConfigurationManager.AppSettings["DocumentUpload"].ToString() + "?%24checkout=false", true);
            }
            return documentId;
        }
        /// <summary>
        /// Same token-then-forward flow as uploadDocument, with searchQuery posted to the
        /// DocumentSearch URL; a null token returns null without a request.
        /// </summary>
        public string searchdDocument(string searchQuery)
        {
            string document = null;
            string accessToken = null;
            try
            {
                if (IDMManager == null)
                {
                    IDMManager = new IdmManager();
                }
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside searchdDocument Method Start");
                accessToken = IDMManager.GetIONToken();
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside searchdDocument Method End");
            }
            catch (Exception ex)
            {
                IDMManager?.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside searchdDocument Method Exception - " + ex.Message + " " + ex.StackTrace);
                string requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
                string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                throw;
            }
            if (accessToken != null)
            {
                // Requests results starting at offset 0, at most 1000 of them, plus the total
                // count; results past the first 1000 are not asked for by this call.
                document = IDMManager.MakeRequest(accessToken, searchQuery, ConfigurationManager.AppSettings["DocumentSearch"].ToString() + "?%24offset=0&%24limit=1000&%24includeCount=true", true);
            }

            return document;
        }
        /// <summary>
        /// Same token-then-forward flow, but the DocumentCount URL is used exactly as configured,
        /// with no query string appended.
        /// </summary>
        public string getDocumentCount(string searchQuery)
        {
            string documentcount = null;
            string accessToken = null;
            try
            {
                if (IDMManager == null)
                {
                    IDMManager = new IdmManager();
                }
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getDocumentCount Method Start");
                accessToken = IDMManager.GetIONToken();
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getDocumentCount Method End");
            }
            catch (Exception ex)
            {
                IDMManager?.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getDocumentCount Method Exception - " + ex.Message + " " + ex.StackTrace);
                string requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
                string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                throw;
            }
            if (accessToken != null)
            {
                documentcount = IDMManager.MakeRequest(accessToken, searchQuery, ConfigurationManager.AppSettings["DocumentCount"].ToString(), true);
            }
            return documentcount;
        }
        /// <summary>
        /// Turns the first table of the mapping DataSet into AttributeType and AttributeValue
        /// pairs, one entry per row, in table order. A null DataSet or an empty table returns null,
        /// not an empty list, so callers must check for null.
        /// </summary>
        public List<IDMAtrributes> getAttributesMapping(string session, string product, string dealercode)
        {
            DataSet dsMapping = null;
            List<IDMAtrributes> AttributesMappingList = null;
            try
            {
                if (IDMManager == null)
                {
                    IDMManager = new IdmManager();
                }
                // Pairs are joined without separators, e.g. session S, product P and dealer D log
                // as "session- Sproduct- Pdealercode- D".
                string logparameters = "session- " + session + "product- " + product + "dealercode- " + dealercode;
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getAttributesMapping Method Param" + logparameters + " - Start");
                dsMapping = IDMManager.getAttributesMapping(session, product, dealercode);
                // Only Tables[0] is read. A DataSet with no tables makes this index throw, and the
                // catch below logs and rethrows that exception.
                if (dsMapping != null && dsMapping.Tables[0].Rows.Count > 0)
                {
                    AttributesMappingList = new List<IDMAtrributes>();
                    for (int i = 0; i < dsMapping.Tables[0].Rows.Count; i++)
                    {
                        IDMAtrributes objAttr = new IDMAtrributes();


                        // ToString on a DBNull cell gives an empty string, so a NULL column
                        // becomes "" in the result rather than null.
                        objAttr.AttributeType = dsMapping.Tables[0].Rows[i]["AttributeType"].ToString();
                        objAttr.AttributeValue = dsMapping.Tables[0].Rows[i]["AttributeValue"].ToString();

                        AttributesMappingList.Add(objAttr);
                    }
                }
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getAttributesMapping Method End");
            }
            catch (Exception ex)
            {
                IDMManager?.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getAttributesMapping Method Exception - " + ex.Message + " " + ex.StackTrace);
                string requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
                string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                throw;
            }
            return AttributesMappingList;
        }

        /// <summary>
        /// Maps each row of the first table to an Argument: AttributeType becomes key, Operator
        /// becomes operator, AttributeValue becomes value and LogicalType becomes logicalType. As
        /// in getAttributesMapping, a null DataSet or an empty table returns null, and a missing
        /// column throws and is logged and rethrown.
        /// </summary>
        public List<Argument> getSearchQueryMapping(string session,string searchby,string product, string dealercode)
        {
            DataSet dsMapping = null;
            List<Argument> SearchQueryMappingList = null;
            try
            {
                if (IDMManager == null)
                {
                    IDMManager = new IdmManager();
                }
                string logparameters = "session- " + session + "searchby- " + searchby + "product- " + product + "dealercode- " + dealercode;
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getSearchQueryMapping Method Param" + logparameters + " - Start");
                dsMapping = IDMManager.getSearchQueryMapping(session, searchby, product, dealercode); 
                if (dsMapping != null && dsMapping.Tables[0].Rows.Count > 0)
                {
                    SearchQueryMappingList = new List<Argument>();
                    for (int i = 0; i < dsMapping.Tables[0].Rows.Count; i++)
                    {
                        Argument objArg = new Argument();

                        objArg.key = dsMapping.Tables[0].Rows[i]["AttributeType"].ToString();
                        // The @ prefix lets the C# keyword operator be used as a member name.
                        objArg.@operator = dsMapping.Tables[0].Rows[i]["Operator"].ToString();
                        objArg.value = dsMapping.Tables[0].Rows[i]["AttributeValue"].ToString();
                        objArg.logicalType = dsMapping.Tables[0].Rows[i]["LogicalType"].ToString();

                        SearchQueryMappingList.Add(objArg);
                    }
                }
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getSearchQueryMapping Method End");
            }
            catch (Exception ex)
            {
                IDMManager?.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getSearchQueryMapping Method Exception - " + ex.Message + " " + ex.StackTrace);
                string requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
                string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                throw;
            }
            return SearchQueryMappingList;
        }

        /// <summary>
        /// Sends smsbody, plus an optional shortened link, to each comma-separated number and
        /// returns one status per attempted number. Unlike the other operations, it neither logs
        /// nor rethrows per-number failures; it records them in the result.
        /// </summary>
        public ResonseMessages send_SMS(string smsbody, string numbers, string url)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this affects every later
            // outgoing HTTPS connection in the application domain, not only Twilio's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            GoogleUrlShortner googleUrlShortner = new GoogleUrlShortner();
            string shortUrl = ""; 
            ResonseMessages resMsg = new ResonseMessages();
            List<Uri> urlList = new List<Uri>();
            // AppSettings returns null for a missing key, and ToString then throws before any SMS
            // is sent; these reads sit outside any try.
            var accountSid = ConfigurationManager.AppSettings["TwilioAccountSid"].ToString();
            var authToken = ConfigurationManager.AppSettings["TwilioAuthToken"].ToString();
            // A null or empty url skips shortening, and shortUrl stays empty. If the shortening
            // call throws, its message is stored in URLMESSAGES and the messages are still sent
            // without a link.
            if (url != null && url != "")
            {
                try
                {
                    shortUrl = googleUrlShortner.getShortUrlUsingTinyUrl(ConfigurationManager.AppSettings["TinyURLService"].ToString(), url);
                    urlList.Add(new Uri(shortUrl));
                }
                catch(Exception ex)
                {
                    resMsg.URLMESSAGES = ex.Message;
                }
            }
           

            // Init sets Twilio's credentials globally and must run before MessageResource.Create
            // below.
            TwilioClient.Init(accountSid, authToken);
            // Split keeps empty and untrimmed pieces: "111,,222" yields three entries, and "111,
            // 222" keeps the leading space on " 222". A null numbers throws here, outside any try.
            List<string> numberlist = new List<string>(numbers.Split(','));

            // Each number gets its own try, so one failed send is recorded and the loop carries
            // on. Empty pieces are skipped and get no status entry, so "111,,222" produces two
            // statuses.
            foreach (string num in numberlist)
            {
                SMSSTATUS smsStatus = new SMSSTATUS();
                try 
                {
                        if (num != null && num != "")
                        {
                            // The body is smsbody, a space and shortUrl, so when there is no link
                            // the text ends with a trailing space.
                            Twilio.Rest.Api.V2010.Account.MessageResource.Create(
                            new Twilio.Types.PhoneNumber(num),
                            from: new Twilio.Types.PhoneNumber(ConfigurationManager.AppSettings["TwilioFromnumber"].ToString()),
                            body: smsbody + " " + shortUrl);
                            // An empty message marks a successful send; a failure stores the
                            // exception message instead.
                            smsStatus.receiverNumber = num;
                            smsStatus.message = "";
                            resMsg.messageStatus.Add(smsStatus);
                        }
                }
                catch(Exception ex)
                {
                    smsStatus.receiverNumber = num;
                    smsStatus.message = ex.Message;
                    resMsg.messageStatus.Add(smsStatus);
                }
            }
            return resMsg;
        }

        /// <summary>
        /// Same flow and result as getAccessToken, but reached by GET at getIDMAccessToken.
        /// </summary>
        public string getIDMAccessToken()
        {
            string accessToken = null;
            try
            {
                if (IDMManager == null)
                {
                    IDMManager = new IdmManager();
                }
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getIDMAccessToken Method Start");
                accessToken = IDMManager.GetIONToken();
                IDMManager.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getIDMAccessToken Method End");
            }
            catch (Exception ex)
            {
                IDMManager?.writeLogsToFile(Environment.NewLine + DateTime.Now.ToString() + " - " + "Inside getIDMAccessToken Method Exception - " + ex.Message + " " + ex.StackTrace);
                string requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
                string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
                throw;
            }
            return accessToken;
        }
    }
}
