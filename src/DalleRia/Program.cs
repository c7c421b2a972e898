using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DalleRia;

public sealed class RecordingServer
{
    public static RecordingServer Shared { get; } = new();

    WebApplication? _app;
    public string? StartError { get; private set; }

    public async Task StartAsync()
    {
        if (_app is not null) return;
        try
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(8642));
            var app = builder.Build();
            Map(app);
            await app.StartAsync();
            _app = app;
            StartError = null;
        }
        catch (Exception ex)
        {
            StartError = $"Port 8642 is not available: {ex.Message}";
        }
    }

    public async Task StopAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    static IResult JsonResult(object value, int status = 200)
        => Results.Json(value, Json.Options, statusCode: status);

    static IResult Error(string message)
        => Results.Json(new Dictionary<string, string> { ["error"] = message }, Json.Options, statusCode: 400);

    static void Map(WebApplication app)
    {
        var manager = RecordingManager.Shared;

        app.MapGet("/api/info", () => JsonResult(new RecorderInfo
        {
            Version = typeof(RecordingServer).Assembly.GetName().Version?.ToString(3) ?? "0",
            ComputerName = Environment.MachineName,
        }));

        app.MapGet("/api/recordings", () => JsonResult(
            manager.Snapshot().Select(r => new RecordingInfo(r)).ToList()));

        app.MapPost("/api/recordings", async (HttpContext context) =>
        {
            RecordingRequest? request;
            try { request = await JsonSerializer.DeserializeAsync<RecordingRequest>(context.Request.Body, Json.Options); }
            catch { return Error("Invalid request."); }
            if (request is null) return Error("Invalid request.");
            try
            {
                var recording = manager.Schedule(request);
                return JsonResult(new RecordingInfo(recording), StatusCodes.Status201Created);
            }
            catch (RecorderException ex) { return Error(ex.Message); }
        });

        app.MapPost("/api/recordings/{id}/stop", (string id) =>
            Guid.TryParse(id, out var guid) && manager.Stop(guid) ? Results.NoContent() : Results.NotFound());

        app.MapPost("/api/recordings/{id}/extend", async (string id, HttpContext context) =>
        {
            if (!Guid.TryParse(id, out var guid) || manager.Find(guid) is null) return Results.NotFound();
            ExtendRequest? request;
            try { request = await JsonSerializer.DeserializeAsync<ExtendRequest>(context.Request.Body, Json.Options); }
            catch { return Error("Invalid request."); }
            if (request is null) return Error("Invalid request.");
            try { return JsonResult(new RecordingInfo(manager.Extend(guid, request.Minutes))); }
            catch (RecorderException ex) { return Error(ex.Message); }
        });

        app.MapDelete("/api/recordings/{id}", (string id) =>
            Guid.TryParse(id, out var guid) && manager.Delete(guid) ? Results.NoContent() : Results.NotFound());

        // Playback: the recording players read the .ts from disk over HTTP.
        app.MapMethods("/recordings/{file}", ["GET", "HEAD"], (string file) =>
        {
            if (!file.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                return Results.NotFound();
            var id = file[..^3];
            if (!Guid.TryParse(id, out var guid) || manager.Find(guid) is not { } recording)
                return Results.NotFound();
            var path = manager.FilePath(recording);
            if (!File.Exists(path)) return Results.NotFound();
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return Results.Stream(stream, "video/mp2t", enableRangeProcessing: true);
        });

        app.MapFallback(() => Results.NotFound());
    }
}
