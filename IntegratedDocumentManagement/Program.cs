/*
 * Runs the two web services from a console process: it optionally points every Twilio REST call at
 * TwilioApiUrl, then opens one WebServiceHost per service at its .svc address under ServiceBaseUrl
 * and blocks forever. Each endpoint carries JsonPartsBehavior, which for operations with several
 * request body parts reads each top-level JSON member into the parameter of the same name; replies
 * keep the stock formatter.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Twilio;
using Twilio.Clients;
using Twilio.Http;

namespace IntegratedDocumentManagement
{
    /// <summary>
    /// Console start in place of IIS: opens both services with WebServiceHost under ServiceBaseUrl.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // TrimEnd keeps a trailing slash in the setting from doubling before the .svc name; a
            // missing key gives null and throws here.
            string baseUrl = ConfigurationManager.AppSettings["ServiceBaseUrl"].TrimEnd('/');
            string twilioApiUrl = ConfigurationManager.AppSettings["TwilioApiUrl"];
            if (!string.IsNullOrEmpty(twilioApiUrl))
            {
                string sid = ConfigurationManager.AppSettings["TwilioAccountSid"], token = ConfigurationManager.AppSettings["TwilioAuthToken"];
                TwilioClient.Init(sid, token);
                // Fully qualified because Twilio.Http also declares an HttpClient.
                var http = new System.Net.Http.HttpClient(new TwilioRedirect(new Uri(twilioApiUrl)));
                TwilioClient.SetRestClient(new TwilioRestClient(sid, token, httpClient: new SystemNetHttpClient(http)));
            }
            Open(typeof(IdmJsonService), typeof(IIdmJsonService), baseUrl + "/IdmJsonService.svc");
            Open(typeof(DocumentConversion), typeof(IDocumentConversion), baseUrl + "/DocumentConversion.svc");
            Console.WriteLine("Serving on " + baseUrl);
            // The hosts serve on their own threads, so the main thread only has to stay alive.
            Thread.Sleep(Timeout.Infinite);
        }

        static void Open(Type service, Type contract, string address)
        {
            var host = new WebServiceHost(service, new Uri(address));
            var binding = new WebHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
            // The behavior must be added before Open, when the dispatch formatters are built.
            host.AddServiceEndpoint(contract, binding, "").Behaviors.Add(new JsonPartsBehavior());
            host.Open();
        }
    }

    /// <summary>Sends each Twilio API request to the configured base address instead of Twilio's host.</summary>
    class TwilioRedirect : DelegatingHandler
    {
        readonly Uri target;

        public TwilioRedirect(Uri target) : base(new HttpClientHandler())
        {
            this.target = target;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only path and query survive: an absolute path replaces any path in the target, so
            // /2010-04-01/Accounts/X/Messages.json goes to that path on TwilioApiUrl's host.
            request.RequestUri = new Uri(target, request.RequestUri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Mono's formatter reads only one part of a wrapped JSON body; operations with several body
    /// parameters get this formatter, which fills each parameter by its element name.
    /// </summary>
    class JsonPartsBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            var formatter = base.GetRequestDispatchFormatter(operation, endpoint);
            return operation.Messages[0].Body.Parts.Count > 1 ? new JsonPartsFormatter(operation, formatter) : formatter;
        }

        class JsonPartsFormatter : IDispatchMessageFormatter
        {
            readonly OperationDescription operation;
            readonly IDispatchMessageFormatter mono;

            public JsonPartsFormatter(OperationDescription operation, IDispatchMessageFormatter mono)
            {
                this.operation = operation;
                this.mono = mono;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                if (message.IsEmpty)
                    return;
                var reader = message.GetReaderAtBodyContents();
                // WCF's JSON reader shows {"a":1,"b":"x"} as a root element holding elements a and
                // b, so each member is one child element.
                reader.ReadStartElement("root");
                while (reader.IsStartElement())
                {
                    // Names match case-sensitively; unmatched members are skipped, absent ones
                    // leave their parameter unset, and a repeated one overwrites the earlier
                    // value.
                    var part = operation.Messages[0].Body.Parts.FirstOrDefault(p => p.Name == reader.LocalName);
                    if (part == null)
                        reader.Skip();
                    else
                        parameters[part.Index] = new DataContractJsonSerializer(part.Type, part.Name).ReadObject(reader);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return mono.SerializeReply(messageVersion, parameters, result);
            }
        }
    }
}
