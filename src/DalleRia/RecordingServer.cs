/*
 * Runs an HTTP server on port 8642 on every interface, offering a JSON control API over the shared
 * RecordingManager and serving keyframe images, live playlists and recorded media files.
 * StartAsync builds a slim ASP.NET Core app, registers all routes through Map, and only then
 * starts it, while StopAsync stops and disposes that same instance. The single _app field marks
 * the running state, and both methods return early based on it, so repeated starts or stops do
 * nothing. A failure to start is not thrown but recorded in StartError.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DalleRia;

/// <summary>
/// Control API and media file server on port 8642, listening on all interfaces.
/// </summary>
public sealed class RecordingServer
{
    /// <summary>
    /// One process-wide instance, so the start and stop calls all act on the same _app.
    /// </summary>
    public static RecordingServer Shared { get; } = new();

    /// <summary>
    /// Set only after a successful start and cleared by StopAsync, so a non-null value means the
    /// server is running.
    /// </summary>
    private WebApplication? _app;

    /// <summary>Failure reason when the port could not be bound; null normally.</summary>
    public string? StartError { get; private set; }

    public async Task StartAsync()
    {
        if (_app != null) return;
        // Declared outside the try so the catch can dispose an app that was built but failed to
        // start; _app stays null, so a later call can retry.
        WebApplication? app = null;
        try
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
            });
            // Removing the providers silences the framework's own request and startup logging.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(8642));
            app = builder.Build();
            Map(app);
            await app.StartAsync();
            _app = app;
            // Clears the message from an earlier failed attempt once a retry succeeds.
            StartError = null;
        }
        catch (Exception ex)
        {
            if (app != null) await app.DisposeAsync();
            // Any failure during building or starting is reported this way, with the exception's
            // message appended.
            StartError = $"Port 8642 is not available: {ex.Message}";
        }
    }

    public async Task StopAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Cleared after disposal so StartAsync can build a fresh app again.
        _app = null;
    }

    /// <summary>
    /// Uses the shared Json.Options with an explicit UTF-8 content type; the status defaults to
    /// 200.
    /// </summary>
    private static IResult JsonResult(object value, int status = StatusCodes.Status200OK) =>
        Results.Json(value, Json.Options, "application/json; charset=utf-8", status);

    /// <summary>
    /// Every API error is a 400 whose body is a single "error" property holding the message.
    /// </summary>
    private static IResult Error(string message) =>
        Results.Json(new Dictionary<string, string> { ["error"] = message }, Json.Options,
                     "application/json; charset=utf-8", StatusCodes.Status400BadRequest);

    private static void Map(WebApplication app)
    {
        var manager = RecordingManager.Shared;

        app.MapGet("/api/info", () => JsonResult(new RecorderInfo
        {
            Version = typeof(RecordingServer).Assembly.GetName().Version?.ToString(3) ?? "0",
            ComputerName = Environment.MachineName,
        }));

        app.MapGet("/api/recordings", () => JsonResult(manager.Snapshot().Select(r => new RecordingInfo(r) { LivePath = manager.LivePath(r) }).ToList()));

        app.MapPost("/api/recordings", async (HttpContext context) =>
        {
            RecordingRequest? request;
            try
            {
                request = await System.Text.Json.JsonSerializer.DeserializeAsync<RecordingRequest>(
                    context.Request.Body, Json.Options);
            }
            catch
            {
                // A malformed body or read failure becomes a 400 instead of propagating.
                return Error("Invalid request.");
            }
            // A body of literal JSON null deserializes to null and is rejected the same way.
            if (request == null) return Error("Invalid request.");
            try
            {
                // Only RecorderException messages become 400 replies; any other exception
                // propagates. Success answers 201 with the new recording.
                var recording = manager.Schedule(request);
                return JsonResult(new RecordingInfo(recording) { LivePath = manager.LivePath(recording) },
                                  StatusCodes.Status201Created);
            }
            catch (RecorderException ex)
            {
                return Error(ex.Message);
            }
        });

        // An unparseable id and a false result from Stop both produce 404.
        app.MapPost("/api/recordings/{id}/stop", (string id) =>
            Guid.TryParse(id, out var guid) && manager.Stop(guid) ? Results.NoContent() : Results.NotFound());

        app.MapPost("/api/recordings/{id}/extend", async (string id, HttpContext context) =>
        {
            // The recording is looked up before the body is read, so an unknown id gives 404 even
            // when the body is invalid.
            if (!Guid.TryParse(id, out var guid) || manager.Find(guid) == null)
                return Results.NotFound();
            ExtendRequest? request;
            try
            {
                request = await System.Text.Json.JsonSerializer.DeserializeAsync<ExtendRequest>(
                    context.Request.Body, Json.Options);
            }
            catch
            {
                return Error("Invalid request.");
            }
            if (request == null) return Error("Invalid request.");
            try
            {
                var recording = manager.Extend(guid, request.Minutes);
                return JsonResult(new RecordingInfo(recording) { LivePath = manager.LivePath(recording) });
            }
            catch (RecorderException ex)
            {
                return Error(ex.Message);
            }
        });

        app.MapDelete("/api/recordings/{id}", (string id) =>
            Guid.TryParse(id, out var guid) && manager.Delete(guid) ? Results.NoContent() : Results.NotFound());

        // Keyframe images, live media playlists and recorded media segments.
        app.MapMethods("/recordings/{file}", new[] { "GET", "HEAD" }, async (string file, HttpContext context) =>
        {
            if (file.EndsWith(".frame", StringComparison.OrdinalIgnoreCase))
            {
                // The slice drops the six characters of ".frame"; "x.frame" leaves "x". The suffix
                // checks below ignore case.
                var name = file[..^6];
                Keyframe? keyframe = Guid.TryParse(name, out var frameId)
                    ? await RecordingFrames.Shared.LoadAsync(frameId) : null;
                return keyframe == null
                    ? Results.NotFound()
                    : Results.Bytes(keyframe.Data, keyframe.ContentType);
            }
            if (file.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                var name = file[..^5];
                var playlist = Guid.TryParse(name, out var liveId)
                    ? manager.LivePlaylist(liveId) : null;
                if (playlist == null) return Results.NotFound();
                // no-cache makes players fetch the playlist again each time instead of using a
                // stored copy.
                context.Response.Headers.CacheControl = "no-cache";
                return Results.Text(playlist, "application/vnd.apple.mpegurl");
            }
            if (file.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
            {
                var name = file[..^3];
                // Segment files are named by recording id; the path comes from the manager.
                if (Guid.TryParse(name, out var segmentId) && manager.Find(segmentId) is { } recording)
                {
                    var path = manager.FilePath(recording);
                    if (!File.Exists(path)) return Results.NotFound();
                    // Sharing ReadWrite and Delete lets the file be read while it is still being
                    // written or removed; range processing answers byte-range requests.
                    return Results.Stream(new FileStream(path, FileMode.Open, FileAccess.Read,
                                                         FileShare.ReadWrite | FileShare.Delete),
                                          "video/mp2t", enableRangeProcessing: true);
                }
            }
            // Any other suffix, a bad id or an unknown recording ends here.
            return Results.NotFound();
        });

        // Paths matching no route get a bare 404.
        app.MapFallback(() => Results.NotFound());
    }
}
/// <summary>One live HLS media-playlist segment: where its bytes sit in
/// the media file and how long it lasts.</summary>
public readonly record struct LiveSegment(long Offset, long Length, double Duration);
