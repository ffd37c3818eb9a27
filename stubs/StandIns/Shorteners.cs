// Stands in for two link shorteners that share one table of short links: a TinyURL-style GET whose
// long URL is the query parameter "url" (answered as plain text), and a Google-style
// POST ?key=K with the JSON body {"longUrl":"..."}. Each short link redirects to its long URL.
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

static class Shorteners
{
    static readonly ConcurrentDictionary<string, string> links = new();

    static string Shorten(HttpRequest request, string longUrl)
    {
        var code = Guid.NewGuid().ToString("N").Substring(0, 8);
        links[code] = longUrl;
        return $"{request.Scheme}://{request.Host}/s/{code}";
    }

    public static void Map(WebApplication app, string apiKey)
    {
        app.MapGet("/api-create.php", (HttpRequest request) =>
        {
            string longUrl = request.Query["url"];
            return string.IsNullOrEmpty(longUrl) ? Results.BadRequest("url is missing") : Results.Text(Shorten(request, longUrl));
        });
        app.MapPost("/urlshortener/v1/url", async (HttpRequest request) =>
        {
            if (request.Query["key"] != apiKey)
                return Results.Json(new { error = new { code = 400, message = "API key not valid. Please pass a valid API key." } }, statusCode: 400);
            var longUrl = (string)JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync())["longUrl"];
            if (string.IsNullOrEmpty(longUrl))
                return Results.Json(new { error = new { code = 400, message = "Required parameter: longUrl" } }, statusCode: 400);
            return Results.Json(new { kind = "urlshortener#url", id = Shorten(request, longUrl), longUrl });
        });
        app.MapGet("/s/{code}", (string code) => links.TryGetValue(code, out var longUrl) ? Results.Redirect(longUrl) : Results.NotFound());
    }
}
