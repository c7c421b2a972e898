/*
 * Drives the recording HTTP API end to end over a real socket. Each test schedules recordings
 * against a fake stream provider, then polls the list endpoint until the server reports the
 * expected state. It then checks the playback, playlist, frame, extend, stop and delete endpoints.
 * InitializeAsync awaits the shared recording server and fails the test at once if that server
 * reported a start error; it then starts a fresh fake provider, which DisposeAsync tears down.
 * Every test goes through ScheduleAsync and UntilListedAsync, so a change to the request shape or
 * to the list format affects all of them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace DalleRia.Tests;

/// <summary>The TV app's jobs, through the HTTP API on port 8642.</summary>
public sealed class ApiTests : IAsyncLifetime
{
    /// <summary>
    /// One client serves every test and points at the loopback port where the shared server
    /// listens; it is static so that its connections are reused across requests.
    /// </summary>
    private static readonly HttpClient Client = new() { BaseAddress = new Uri("http://127.0.0.1:8642") };
    private FakeProvider _provider = null!;

    public async Task InitializeAsync()
    {
        await RecordingServer.Shared.StartAsync();
        // Checking StartError right after the start turns a failed server start into one clear
        // assertion instead of scattered connection errors later on.
        Assert.Null(RecordingServer.Shared.StartError);
        _provider = await FakeProvider.StartAsync();
    }

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    /// <summary>
    /// Posts a programme that runs from now for one hour, so recording should begin at once. A
    /// fresh random channelID on each call keeps two calls from being treated as the same
    /// programme. A 201 Created is required, and the created recording's JSON is returned.
    /// </summary>
    private async Task<JsonElement> ScheduleAsync(string streamUrl)
    {
        var response = await Client.PostAsJsonAsync("/api/recordings", new Dictionary<string, object>
        {
            ["title"] = "News", ["channelName"] = "One", ["channelID"] = Guid.NewGuid().ToString(),
            ["streamURL"] = streamUrl,
            ["programStart"] = DateTimeOffset.UtcNow.ToString("O"),
            ["programEnd"] = DateTimeOffset.UtcNow.AddHours(1).ToString("O"),
        });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Reads the list every 100 ms for up to 30 s until the entry with this id is an object that
    /// passes the condition. Returning null keeps the wait looping, and a TimeoutException fails
    /// the test.
    /// </summary>
    private static async Task<JsonElement> UntilListedAsync(string id, Func<JsonElement, bool> condition)
    {
        var listed = await TestEnvironment.Until<JsonElement?>(async () =>
        {
            var list = await Client.GetFromJsonAsync<JsonElement[]>("/api/recordings");
            // When no id matches, FirstOrDefault yields a default JsonElement whose ValueKind is
            // Undefined. The pattern rejects that exactly as it rejects an entry that fails the
            // condition.
            return list!.FirstOrDefault(r => r.GetProperty("id").GetString() == id) is { ValueKind: JsonValueKind.Object } item
                   && condition(item) ? item : null;
        });
        return listed!.Value;
    }

    [Fact]
    public async Task ScheduledRecordingRecordsAndPlaysWhileRunning()
    {
        var scheduled = await ScheduleAsync(_provider.Link("api-play", "hold"));
        var id = scheduled.GetProperty("id").GetString()!;
        // Waits until the entry has a live playlist path and its byte count equals the whole
        // sample, so every later read sees the complete file while the recording is still running.
        var item = await UntilListedAsync(id, r => r.GetProperty("livePath").ValueKind == JsonValueKind.String
                                                   && r.GetProperty("bytes").GetInt64() == FakeProvider.Sample.Length);
        Assert.Equal("recording", item.GetProperty("status").GetString());

        var range = new HttpRequestMessage(HttpMethod.Get, item.GetProperty("videoPath").GetString());
        // The range 188–375 is inclusive, so it asks for exactly the second 188-byte
        // transport-stream packet; in the array slice that is 188 up to 376 exclusive.
        range.Headers.Range = new RangeHeaderValue(188, 375);
        var part = await Client.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(FakeProvider.Sample[188..376], await part.Content.ReadAsByteArrayAsync());

        // The playlist of a running recording addresses the growing file by byte ranges and must
        // not yet carry the end marker.
        var playlist = await Client.GetStringAsync(item.GetProperty("livePath").GetString());
        Assert.Contains("#EXT-X-BYTERANGE:", playlist);
        Assert.DoesNotContain("#EXT-X-ENDLIST", playlist);

        var frame = await Client.GetAsync($"/recordings/{id}.frame");
        Assert.Equal("video/h264", frame.Content.Headers.ContentType?.MediaType);
        var data = await frame.Content.ReadAsByteArrayAsync();
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, data[..5]); // starts with the sequence parameter set

        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/recordings/{id}")).StatusCode);
    }

    [Fact]
    public async Task ExtendStopAndDeleteARunningRecording()
    {
        // Waits only for the recording status, then checks that extend adds exactly 30 minutes to
        // the endDate the list reported.
        var id = (await ScheduleAsync(_provider.Link("api-stop", "hold"))).GetProperty("id").GetString()!;
        var running = await UntilListedAsync(id, r => r.GetProperty("status").GetString() == "recording");
        var end = running.GetProperty("endDate").GetDateTimeOffset();

        var extended = await Client.PostAsJsonAsync($"/api/recordings/{id}/extend", new { minutes = 30 });
        Assert.Equal(end.AddMinutes(30), (await extended.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("endDate").GetDateTimeOffset());

        // Stop answers 204 straight away, but the status becomes stopped only later, so the test
        // polls for it. Once stopped, livePath is null, the playlist gains its end marker, and the
        // frame endpoint still serves.
        Assert.Equal(HttpStatusCode.NoContent, (await Client.PostAsync($"/api/recordings/{id}/stop", null)).StatusCode);
        var stopped = await UntilListedAsync(id, r => r.GetProperty("status").GetString() == "stopped");
        Assert.Equal(JsonValueKind.Null, stopped.GetProperty("livePath").ValueKind);
        Assert.Contains("#EXT-X-ENDLIST", await Client.GetStringAsync($"/recordings/{id}.m3u8"));
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync($"/recordings/{id}.frame")).StatusCode);

        // The file path is taken from the manager before the delete, because afterwards Find no
        // longer returns the recording. The test then checks that the file and both media
        // endpoints are gone.
        var path = RecordingManager.Shared.FilePath(RecordingManager.Shared.Find(Guid.Parse(id))!);
        Assert.Equal(HttpStatusCode.NoContent, (await Client.DeleteAsync($"/api/recordings/{id}")).StatusCode);
        Assert.False(File.Exists(path));
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/recordings/{id}.ts")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/recordings/{id}.frame")).StatusCode);
    }

    [Fact]
    public async Task RefusesWhatItCannotDo()
    {
        // A truncated JSON body must be turned away with 400.
        var broken = await Client.PostAsync("/api/recordings", new StringContent("{", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);

        // A programme that ended an hour ago is refused with this exact error text; only the error
        // field is checked, not the status code.
        var ended = await Client.PostAsJsonAsync("/api/recordings", new Dictionary<string, object>
        {
            ["streamURL"] = _provider.Link("api-refuse", "hold"),
            ["programStart"] = DateTimeOffset.UtcNow.AddHours(-2).ToString("O"),
            ["programEnd"] = DateTimeOffset.UtcNow.AddHours(-1).ToString("O"),
        });
        Assert.Equal("This programme has already ended.",
            (await ended.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // A programme five hours ahead stays pending, so no frame or playlist exists for it yet
        // and both return 404.
        var pending = await Client.PostAsJsonAsync("/api/recordings", new Dictionary<string, object>
        {
            ["channelID"] = "later", ["streamURL"] = _provider.Link("api-refuse", "hold"),
            ["programStart"] = DateTimeOffset.UtcNow.AddHours(5).ToString("O"),
            ["programEnd"] = DateTimeOffset.UtcNow.AddHours(6).ToString("O"),
        });
        var id = (await pending.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/recordings/{id}.frame")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"/recordings/{id}.m3u8")).StatusCode);
        // An extension of 241 minutes on the pending recording is refused with 400.
        var tooLong = await Client.PostAsJsonAsync($"/api/recordings/{id}/extend", new { minutes = 241 });
        Assert.Equal(HttpStatusCode.BadRequest, tooLong.StatusCode);
        // Stopping a recording that has not started cancels it.
        Assert.Equal(HttpStatusCode.NoContent, (await Client.PostAsync($"/api/recordings/{id}/stop", null)).StatusCode);
        // The cancelled recording is removed from the manager entirely rather than kept as
        // stopped.
        Assert.Null(RecordingManager.Shared.Find(Guid.Parse(id!)));

        // Unknown ids return 404 for both stop and delete.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.PostAsync($"/api/recordings/{Guid.NewGuid()}/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteAsync($"/api/recordings/{Guid.NewGuid()}")).StatusCode);
    }
}
