// Stands in for the identity service's OAuth2 token endpoint: resource-owner password grant with the
// client credentials in the Basic header. Each token it issues is new, random and remembered, so the
// document stand-in can refuse any other.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

static class Identity
{
    static readonly ConcurrentDictionary<string, DateTime> issued = new();

    public static bool Issued(HttpRequest request)
    {
        string header = request.Headers.Authorization;
        return header != null && header.StartsWith("Bearer ") && issued.ContainsKey(header.Substring(7));
    }

    /// <summary>The user and password of a Basic Authorization header, or nulls.</summary>
    public static (string, string) BasicCredentials(HttpRequest request)
    {
        string header = request.Headers.Authorization;
        if (header == null || !header.StartsWith("Basic "))
            return (null, null);
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
        return pair.Length == 2 ? (pair[0], pair[1]) : (null, null);
    }

    static string FormDecode(string value) => value == null ? null : Uri.UnescapeDataString(value.Replace('+', ' '));

    public static void Map(WebApplication app, IConfigurationSection settings)
    {
        app.MapPost("/as/token.oauth2", async (HttpRequest request) =>
        {
            var (client, secret) = BasicCredentials(request);
            if (FormDecode(client) != settings["ClientId"] || FormDecode(secret) != settings["ClientSecret"])
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "password")
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            if (form["username"] != settings["UserName"] || form["password"] != settings["Password"])
                return Results.Json(new { error = "invalid_grant", error_description = "wrong user name or password" }, statusCode: 400);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            issued[token] = DateTime.UtcNow;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 7200 });
        });
    }
}
