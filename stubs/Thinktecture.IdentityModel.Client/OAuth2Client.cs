// Stand-in for Thinktecture.IdentityModel.Client (not served by any registry): only the members that
// IdmManager calls. The token request is handed on to the served IdentityModel package; one that
// cannot reach the identity service throws, as IdmManager's callers expect.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;

namespace Thinktecture.IdentityModel.Client
{
    public class OAuth2Client
    {
        public enum ClientAuthenticationStyle { BasicAuthentication, PostValues }

        static readonly HttpClient http = new HttpClient();
        readonly Uri address;
        readonly string clientId, clientSecret;
        readonly ClientAuthenticationStyle style;

        public OAuth2Client(Uri address, string clientId, string clientSecret, ClientAuthenticationStyle style)
        {
            this.address = address;
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.style = style;
        }

        public async Task<TokenResponse> RequestResourceOwnerPasswordAsync(string userName, string password)
        {
            var response = await http.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = address.AbsoluteUri,
                ClientId = clientId,
                ClientSecret = clientSecret,
                ClientCredentialStyle = style == ClientAuthenticationStyle.BasicAuthentication
                    ? ClientCredentialStyle.AuthorizationHeader : ClientCredentialStyle.PostBody,
                UserName = userName,
                Password = password
            }).ConfigureAwait(false);
            if (response.ErrorType == ResponseErrorType.Exception)
                throw response.Exception;
            return new TokenResponse { AccessToken = response.AccessToken };
        }
    }

    public class TokenResponse
    {
        public string AccessToken { get; set; }
    }
}
