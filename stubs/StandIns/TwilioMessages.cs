// Stands in for Twilio's Messages API (POST 2010-04-01/Accounts/{sid}/Messages.json): checks the
// Basic credentials and that To is an E.164 number, then queues the message under a new sid and
// writes one line naming the number and the body to standard output.
using System.Text.RegularExpressions;

static class TwilioMessages
{
    static IResult Error(int status, int code, string message) =>
        Results.Json(new { code, message, more_info = "https://www.twilio.com/docs/errors/" + code, status }, statusCode: status);

    public static void Map(WebApplication app, IConfigurationSection settings)
    {
        app.MapPost("/2010-04-01/Accounts/{sid}/Messages.json", async (string sid, HttpRequest request) =>
        {
            var (user, token) = Identity.BasicCredentials(request);
            if (user != settings["AccountSid"] || token != settings["AuthToken"] || sid != user)
                return Error(401, 20003, "Authenticate");
            var form = await request.ReadFormAsync();
            string to = form["To"], from = form["From"], body = form["Body"];
            if (!Regex.IsMatch(to ?? "", @"^\+[1-9]\d{1,14}$"))
                return Error(400, 21211, $"The 'To' number {to} is not a valid phone number.");
            var messageSid = "SM" + Guid.NewGuid().ToString("N");
            Console.WriteLine($"SMS {messageSid} to {to}: {body}");
            return Results.Json(new
            {
                sid = messageSid, account_sid = sid, to, from, body, status = "queued", direction = "outbound-api", num_segments = "1",
                api_version = "2010-04-01", date_created = DateTime.UtcNow.ToString("R"), uri = $"/2010-04-01/Accounts/{sid}/Messages/{messageSid}.json"
            }, statusCode: 201);
        });
    }
}
