// Stands in for the document service: upload, search and count under /ca/api/items. Each call needs
// a bearer token issued by the identity stand-in. Items are kept in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

static class Documents
{
    static readonly List<JsonObject> items = new();

    static async Task<JsonNode> ReadBody(HttpRequest request)
    {
        try { return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    static IResult Error(int status, string message) => Results.Json(new { error = new { code = status, message } }, statusCode: status);

    public static void Map(WebApplication app)
    {
        app.MapPost("/ca/api/items", async (HttpRequest request) =>
        {
            if (!Identity.Issued(request))
                return Error(401, "invalid or missing bearer token");
            if ((await ReadBody(request))?["item"] is not JsonObject upload)
                return Error(400, "the body must hold an item");
            var resources = new JsonArray();
            foreach (var res in upload["resrs"]?["res"]?.AsArray() ?? new JsonArray())
            {
                var content = Convert.FromBase64String((string)res["base64"] ?? "");
                resources.Add(new JsonObject
                {
                    ["name"] = "MainDocument", ["size"] = content.Length.ToString(), ["mimetype"] = "application/octet-stream",
                    ["filename"] = (string)res["filename"], ["sha256"] = Convert.ToHexString(SHA256.HashData(content))
                });
            }
            var attrs = new JsonArray();
            foreach (var attr in upload["attrs"]?["attr"]?.AsArray() ?? new JsonArray())
                attrs.Add(new JsonObject { ["name"] = (string)attr["name"], ["type"] = "1", ["qual"] = (string)attr["name"], ["value"] = (string)attr["value"] });
            JsonObject item;
            lock (items)
            {
                var id = (items.Count + 1).ToString();
                item = new JsonObject
                {
                    ["createdTS"] = DateTime.UtcNow.ToString("o"), ["filename"] = resources.Count > 0 ? (string)resources[0]["filename"] : null,
                    ["size"] = resources.Count > 0 ? (string)resources[0]["size"] : null, ["pid"] = (string)upload["entityName"] + "-" + id + "-1-LATEST", ["id"] = id,
                    ["version"] = "1", ["entityName"] = (string)upload["entityName"], ["attrs"] = new JsonObject { ["attr"] = attrs },
                    ["resrs"] = new JsonObject { ["res"] = resources }, ["acl"] = upload["acl"]?.DeepClone()
                };
                items.Add(item);
            }
            return Results.Json(new JsonObject { ["item"] = item.DeepClone() });
        });
        app.MapPost("/ca/api/items/search", (HttpRequest request) => Search(request, true));
        app.MapPost("/ca/api/items/count", (HttpRequest request) => Search(request, false));
    }

    static async Task<IResult> Search(HttpRequest request, bool listItems)
    {
        if (!Identity.Issued(request))
            return Error(401, "invalid or missing bearer token");
        var queries = (await ReadBody(request))?["queries"]?["query"] as JsonArray;
        if (queries == null)
            return Error(400, "the body must hold queries.query");
        var unknown = queries.SelectMany(Arguments).Select(argument => (string)argument["operator"]).Where(op => op != "=" && op != "!=").ToList();
        if (unknown.Count > 0)
            return Error(400, "unknown operator " + unknown[0]);
        List<JsonObject> found;
        lock (items)
            found = items.Where(item => queries.Any(query => Matches(item, query))).ToList();
        if (!listItems)
            return Results.Json(new { items = new { searchCount = found.Count.ToString() } });
        int offset = int.TryParse(request.Query["$offset"], out var o) ? o : 0;
        int limit = int.TryParse(request.Query["$limit"], out var l) ? l : found.Count;
        var page = new JsonArray(found.Skip(offset).Take(limit).Select(item => item.DeepClone()).ToArray());
        var result = new JsonObject { ["item"] = page };
        if (request.Query["$includeCount"] == "true")
            result["searchCount"] = found.Count.ToString();
        return Results.Json(new JsonObject { ["items"] = result });
    }

    static JsonArray Arguments(JsonNode query) => query["arguments"]?["argument"]?.AsArray() ?? new JsonArray();

    /// <summary>The item is of one of the query's entities and its arguments hold, each joined to
    /// those before it by its logicalType (AND or OR).</summary>
    static bool Matches(JsonObject item, JsonNode query)
    {
        var entities = (string)query["entities"];
        bool? holdsAll = null;
        foreach (var argument in Arguments(query))
        {
            string key = (string)argument["key"], value = (string)argument["value"], op = (string)argument["operator"];
            bool has = item["attrs"]["attr"].AsArray().Any(attr => (string)attr["name"] == key && (string)attr["value"] == value);
            bool holds = op == "=" ? has : !has;
            bool or = string.Equals((string)argument["logicalType"], "OR", StringComparison.OrdinalIgnoreCase);
            holdsAll = holdsAll == null ? holds : or ? holdsAll | holds : holdsAll & holds;
        }
        return (string.IsNullOrEmpty(entities) || entities.Split(',').Contains((string)item["entityName"])) && holdsAll != false;
    }
}
