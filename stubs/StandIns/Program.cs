// Stand-ins for the servers that the service calls and that can't be had here: the identity and
// document services, two link shorteners, Twilio's Messages API (HTTP, see Urls in appsettings.json)
// and SQL Server (a TDS listener on TdsEndpoint that hands each call to MariaDB).
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
Identity.Map(app, app.Configuration.GetSection("Identity"));
Documents.Map(app);
Shorteners.Map(app, app.Configuration["ShortenerApiKey"]);
TwilioMessages.Map(app, app.Configuration.GetSection("Twilio"));
_ = new TdsListener(app.Configuration["TdsEndpoint"], app.Configuration["MariaDb"]).RunAsync();
app.Run();
