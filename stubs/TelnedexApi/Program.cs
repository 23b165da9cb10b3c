// Stand-in for the Telnedex API, which can't be reached here: only the two calls the package makes.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("https://localhost:7266");

var app = builder.Build();

// The tracker script; the package replaces its pppppppppppppppppppppp token with the PropertyId.
app.MapGet("/v1/js", (string? id, string? pid) =>
    string.IsNullOrEmpty(id) || string.IsNullOrEmpty(pid)
        ? Results.BadRequest()
        : Results.File(Path.Combine(AppContext.BaseDirectory, "tracker.js"), "application/javascript"));

// One forwarded activity, printed as a line.
app.MapPost("/v1/collect", async (HttpRequest request, string? id, string? pid) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    JsonElement activity;

    try
    {
        activity = JsonDocument.Parse(body).RootElement;
    }
    catch (JsonException)
    {
        return Results.BadRequest();
    }

    if (activity.ValueKind != JsonValueKind.Object)
        return Results.BadRequest();

    var activityEvent = activity.TryGetProperty("event", out var e) ? e.ToString() : null;
    var ipAddress = activity.TryGetProperty("request", out var r) && r.ValueKind == JsonValueKind.Object && r.TryGetProperty("ipAddress", out var ip) ? ip.ToString() : null;
    Console.WriteLine($"collect id={id} pid={pid} event={activityEvent} ip={ipAddress} {body}");

    return Results.Accepted();
});

app.Run();
