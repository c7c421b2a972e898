using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DalleRia.Tests;

/// <summary>
/// An IPTV provider on 127.0.0.1 for the tests. Stream "hold" sends the sample recording and stays
/// open, "short" sends it and closes, any other id answers 404. The player API counts the streams
/// each username has open.
/// </summary>
public sealed class FakeProvider : IAsyncDisposable
{
    /// <summary>12 s of a 160x90 test pattern at 10 fps, H.264 with a keyframe every second and a tone as AAC, in MPEG-TS.</summary>
    public static readonly byte[] Sample = MakeSample();

    private static byte[] MakeSample()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("dalleria-sample-").FullName, "pattern-h264.ts");
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            "-hide_banner -loglevel error -f lavfi -i testsrc2=size=160x90:rate=10 -f lavfi -i sine=frequency=440:sample_rate=16000 " +
            $"-t 12 -c:v libx264 -preset ultrafast -g 10 -pix_fmt yuv420p -c:a aac -ac 1 -f mpegts \"{path}\"")
        { RedirectStandardError = true })!;
        var error = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException($"ffmpeg could not make the sample stream: {error}");
        return File.ReadAllBytes(path);
    }

    private readonly WebApplication _app;
    private readonly ConcurrentDictionary<string, int> _open = new();

    public int MaxConnections { get; set; } = 1;
    public string Address => _app.Urls.First();

    private FakeProvider()
    {
        var sample = Sample; // made here, so that a failed ffmpeg run fails the test that starts the provider
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.MapGet("/player_api.php", (string username) => Results.Json(new
        {
            user_info = new { active_cons = _open.GetValueOrDefault(username).ToString(), max_connections = MaxConnections }
        }));
        _app.MapGet("/live/{username}/{password}/{stream}", async (string username, string stream, HttpContext context) =>
        {
            if (stream is not ("hold.ts" or "short.ts")) return Results.NotFound();
            _open.AddOrUpdate(username, 1, (_, n) => n + 1);
            try
            {
                await context.Response.Body.WriteAsync(sample, context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                if (stream == "hold.ts") await Task.Delay(Timeout.Infinite, context.RequestAborted);
            }
            catch (OperationCanceledException) { }
            finally { _open.AddOrUpdate(username, 0, (_, n) => n - 1); }
            return Results.Empty;
        });
    }

    public static async Task<FakeProvider> StartAsync()
    {
        var provider = new FakeProvider();
        await provider._app.StartAsync();
        return provider;
    }

    public string Link(string username, string stream) => $"{Address}/live/{username}/secret/{stream}.ts";

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
