/*
 * Exposes a JSON POST endpoint that turns an HTML string into PDF bytes. The HTML is URL-decoded
 * and rendered by Pechkin's synchronized converter with fixed page and object settings, and the
 * resulting bytes go back to the caller; any failure is rethrown unchanged.
 */
using System;
using Pechkin;
using Pechkin.Synchronized;
using System.Web;
using System.Drawing.Printing;
using System.ServiceModel.Web;
using System.ServiceModel;

namespace IntegratedDocumentManagement
{
    [ServiceContract()]
    public interface IDocumentConversion
    {
        [OperationContract]
        [WebInvoke(Method = "POST", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, UriTemplate = "getPdfBytes")]
        byte[] getPdfBytes(string html);
    }
    public class DocumentConversion : IDocumentConversion
    {
        public byte[] getPdfBytes(string html)
        {
            byte[] PdfBytes = null;
            try
            {
                ObjectConfig objectConfig = new ObjectConfig();
                objectConfig.SetLoadImages(true).SetPrintBackground(true).SetScreenMediaType(true).SetCreateExternalLinks(true).SetAllowLocalContent(false);
                GlobalConfig globalConfig = new GlobalConfig();
                globalConfig.SetMargins(new Margins(2, 2, 2, 2)).SetPaperSize(PaperKind.A4Extra);
                // The caller sends the HTML URL-encoded, so it is decoded here before rendering. A
                // new converter is built on every call from the global settings above.
                PdfBytes = new SynchronizedPechkin(globalConfig).Convert(objectConfig, HttpUtility.UrlDecode(html));
            }
            catch (Exception)
            {
               string  requestbody = OperationContext.Current.RequestContext.RequestMessage.ToString();
               string EndpointURL = OperationContext.Current.IncomingMessageHeaders.To.PathAndQuery;
               // throw; rethrows the original exception with its stack trace intact.
               throw;
            }
            return PdfBytes;
        }
    }
}
