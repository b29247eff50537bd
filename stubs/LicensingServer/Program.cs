/*
 * Stands in for the TordaVel licensing service, which is outside this repository. It answers the
 * health check the License Settings window calls and the JSON endpoints HttpLicenseActivationClient
 * posts to, under any base path ({base}api/licensing/...). It refuses every activation and every
 * validation with a message and accepts deactivation. It knows no licence key and signs no claim.
 * Start it on the loopback address:
 *   dotnet run --project stubs/LicensingServer -- --urls http://127.0.0.1:5180
 * and set the licensing service URL to http://127.0.0.1:5180/.
 * Answers have the shape { success, status, message, claim }.
 */
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.Run(async context =>
{
    var path = context.Request.Path.Value ?? string.Empty;
    var isPost = HttpMethods.IsPost(context.Request.Method);

    if (path.EndsWith("/api/licensing/health.php", StringComparison.OrdinalIgnoreCase)
        && (isPost || HttpMethods.IsGet(context.Request.Method)))
    {
        await Results.Json(new { status = "ok", service = "TordaVel licensing stand-in" }).ExecuteAsync(context);
        return;
    }

    var endpoint = path.EndsWith("/api/licensing/activate.php", StringComparison.OrdinalIgnoreCase) ? "activate"
        : path.EndsWith("/api/licensing/validate.php", StringComparison.OrdinalIgnoreCase) ? "validate"
        : path.EndsWith("/api/licensing/deactivate.php", StringComparison.OrdinalIgnoreCase) ? "deactivate"
        : null;
    if (endpoint is null || !isPost)
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }

    // The body must be the JSON object the client sends; anything else is a bad request.
    JsonElement body;
    try
    {
        body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
    }
    catch (JsonException)
    {
        body = default;
    }

    if (body.ValueKind != JsonValueKind.Object)
    {
        await Answer(context, StatusCodes.Status400BadRequest, false, "Invalid", "The request body must be a JSON object.");
        return;
    }

    switch (endpoint)
    {
        case "activate":
            await Answer(context, StatusCodes.Status403Forbidden, false, "Unlicensed",
                "This licensing service stand-in activates no license.");
            break;
        case "validate":
            await Answer(context, StatusCodes.Status403Forbidden, false, "Invalid",
                "This licensing service stand-in validates no license.");
            break;
        default:
            await Answer(context, StatusCodes.Status200OK, true, "Unlicensed",
                "The device was deactivated.");
            break;
    }
});

app.Run();

static Task Answer(HttpContext context, int statusCode, bool success, string status, string message) =>
    Results.Json(new { success, status, message, claim = (object?)null }, statusCode: statusCode).ExecuteAsync(context);
