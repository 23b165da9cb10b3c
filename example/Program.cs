// Example host: joins the Telnedex package and serves one page that embeds its tracker.
using Telnedex;

var builder = WebApplication.CreateBuilder(args);
var options = builder.Configuration.GetSection("Telnedex").Get<TelnedexPackageOptions>()!;

builder.AddTelnedex(options);

var app = builder.Build();

app.UseTelnedex();

app.MapGet("/", async (HttpContext context, IHttpClientFactory httpClientFactory) =>
{
    var embed = await httpClientFactory.GetJsEmbedWithSriAsync(options.PropertyId, $"{context.Request.Scheme}://{context.Request.Host}");

    return Results.Content($"<!DOCTYPE html>\n<html>\n<head>\n<title>Telnedex example</title>\n{embed}\n</head>\n<body>\n<h1>Telnedex example</h1>\n</body>\n</html>\n", "text/html");
});

app.Run();
