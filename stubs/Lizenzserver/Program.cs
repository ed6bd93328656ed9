// Stand-in for the account server that ApiClient calls its "Lizenzserver" (sign-in, registration,
// OCR pages). A licence server's stand-in always refuses: /health answers 200, and every /api/...
// call answers 403 with an ApiErrorResponse body, so nothing gets past sign-in.
// Listens on 127.0.0.1 at the port of Api:BaseUrl in the program's appsettings.json.
var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();

app.MapGet("/health", () => Results.Ok());
app.Map("/api/{**pfad}", () => Results.Json(
    new { Message = "Der Lizenzserver-Ersatz lehnt jede Anfrage ab.", StatusCode = 403 },
    new System.Text.Json.JsonSerializerOptions(), // PascalCase, wie ApiClient.TryParseErrorFromContent liest
    statusCode: StatusCodes.Status403Forbidden));

var port = new Uri(app.Configuration["Api:BaseUrl"]!).Port;
app.Run($"http://127.0.0.1:{port}");
