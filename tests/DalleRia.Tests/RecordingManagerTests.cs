/*
 * Exercises the shared recording manager directly. It covers scheduling and deduplication, holding
 * a recording back while its account is full, the sleep guard and wake timer that follow the
 * pending schedule, and loading a new recordings folder. All tests share RecordingManager.Shared
 * and the static RecorderSettings. Each one therefore stops or deletes what it schedules and
 * restores the settings, because leftover pending recordings would move the wake timer that later
 * tests read. Private fields are reached by reflection, and native state is read through the stub
 * imports in TestEnvironment.
 */
using Xunit;

namespace DalleRia.Tests;

public sealed class RecordingManagerTests
{
    private static RecordingManager Manager => RecordingManager.Shared;

    /// <summary>
    /// Builds a one-hour programme that starts startHours from now. An empty channel gets a fresh
    /// random id, so separate requests never count as the same programme.
    /// </summary>
    private static RecordingRequest Request(string streamUrl, double startHours = 0, string channel = "") => new()
    {
        Title = "Film", ChannelName = "Two", ChannelId = channel.Length > 0 ? channel : Guid.NewGuid().ToString(),
        StreamUrl = streamUrl,
        ProgramStart = DateTimeOffset.Now.AddHours(startHours), ProgramEnd = DateTimeOffset.Now.AddHours(startHours + 1),
    };

    /// <summary>
    /// Polls Find until the recording exists with the wanted status.
    /// </summary>
    private static Task<Recording> UntilStatus(Guid id, RecordingStatus status) =>
        TestEnvironment.Until(() => Manager.Find(id) is { } r && r.Status == status ? r : null);

    [Fact]
    public async Task ARecordingWaitsForAFullAccountAndStartsOnceAConnectionIsFree()
    {
        await using var provider = await FakeProvider.StartAsync();
        var first = Manager.Schedule(Request(provider.Link("full", "hold")));
        await UntilStatus(first.Id, RecordingStatus.Recording);

        var second = Manager.Schedule(Request(provider.Link("full", "hold")));
        // The second recording on the same account must wait rather than fail while the first one
        // holds the connection.
        await UntilStatus(second.Id, RecordingStatus.Waiting);
        // A link that names no account is not held back.
        var other = Manager.Schedule(Request(provider.Address + "/channel/hold.ts"));
        // Waits for the account-less link to leave Scheduled, then only requires that it did not
        // go to Waiting; any other outcome passes.
        Assert.NotEqual(RecordingStatus.Waiting, (await TestEnvironment.Until(() =>
            Manager.Find(other.Id) is { Status: not RecordingStatus.Scheduled } r ? r : null)).Status);

        // Stopping the first recording frees the connection, and the waiting recording must then
        // start on its own.
        Manager.Stop(first.Id);
        await UntilStatus(second.Id, RecordingStatus.Recording);
        foreach (var id in new[] { first.Id, second.Id, other.Id }) Manager.Delete(id);
    }

    [Fact]
    public void SchedulingTheSameProgrammeTwiceKeepsOneRecording()
    {
        var request = Request("http://127.0.0.1:9/live/a/b/1.ts", startHours: 3, channel: "twice");
        var first = Manager.Schedule(request);
        // Scheduling the same request again returns the existing recording. Its window is the
        // programme widened by the margin before and the margin after.
        Assert.Equal(first.Id, Manager.Schedule(request).Id);
        Assert.Equal(first.StartDate, request.ProgramStart - RecorderSettings.MarginBefore);
        Assert.Equal(first.EndDate, request.ProgramEnd + RecorderSettings.MarginAfter);
        Manager.Delete(first.Id);
    }

    [Fact]
    public void WakeTimerAndSleepGuardFollowTheScheduleAndTheSetting()
    {
        // The sleep guard's native request handle is read by reflection, so its state can be
        // queried through the stub.
        var request = TestEnvironment.Field<IntPtr>(TestEnvironment.Field<SleepGuard>(Manager, "_sleepGuard"), "_request");
        RecorderSettings.WakeEnabled = false;
        Manager.WakeSettingsDidChange();
        var later = Manager.Schedule(Request("http://127.0.0.1:9/live/a/b/1.ts", startHours: 2));
        var sooner = Manager.Schedule(Request("http://127.0.0.1:9/live/a/b/2.ts", startHours: 1));
        // With waking off, any pending recording keeps the power request active, which reads as 1.
        Assert.Equal(1, TestEnvironment.StubRequestActive(request, 1)); // awake while anything is pending

        RecorderSettings.WakeEnabled = true;
        Manager.WakeSettingsDidChange();
        // Changing the setting also writes it to settings.json under XDG_CONFIG_HOME, which
        // TestEnvironment points at a temporary folder.
        Assert.Contains("\"wakeEnabled\": true", File.ReadAllText(
            Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "VelneRia Recorder", "settings.json")));
        var timer = TestEnvironment.Field<IntPtr>(TestEnvironment.Field<WakeTimers>(Manager, "_wakeTimers"), "_timer");
        Assert.Equal(1, TestEnvironment.StubTimerState(timer, out var due));
        // The timer is due one minute before the soonest start, given as a FILETIME value. The
        // sooner recording starts an hour before the later one, so it sets the time.
        Assert.Equal(sooner.StartDate.AddMinutes(-1).ToFileTime(), due);
        Assert.Equal(0, TestEnvironment.StubRequestActive(request, 1)); // the timer wakes the PC instead

        // Stopping a pending recording moves the timer to the next pending one. Once none are
        // left, the timer reads as off (0).
        Manager.Stop(sooner.Id);
        TestEnvironment.StubTimerState(timer, out due);
        Assert.Equal(later.StartDate.AddMinutes(-1).ToFileTime(), due);
        Manager.Stop(later.Id);
        Assert.Equal(0, TestEnvironment.StubTimerState(timer, out _));
        RecorderSettings.WakeEnabled = false;
        Manager.WakeSettingsDidChange();
    }

    [Fact]
    public async Task ANewFolderLoadsItsIndexAndMarksCutOffRecordingsInterrupted()
    {
        var previous = RecorderSettings.RecordingsFolder;
        var folder = Directory.CreateTempSubdirectory("dalleria-folder-").FullName;
        // The file on disk holds 376 bytes, two 188-byte packets, while the index claims 5 bytes,
        // so loading must take the size from the file.
        File.WriteAllBytes(Path.Combine(folder, "cut.ts"), new byte[376]);
        var id = Guid.NewGuid();
        // The index holds one recording left in status recording with an end in the past, and one
        // scheduled in 2030 that sets the wake timer.
        File.WriteAllText(Path.Combine(folder, "recordings.json"), $$"""
            [{"id":"{{id}}","title":"Cut","fileName":"cut.ts","status":"recording","bytes":5,
              "programStart":"2026-01-01T20:00:00Z","programEnd":"2026-01-01T21:00:00Z",
              "startDate":"2026-01-01T19:58:00Z","endDate":"2026-01-01T21:10:00Z"},
             {"id":"{{Guid.NewGuid()}}","title":"Later","fileName":"later.ts","status":"scheduled",
              "programStart":"2030-01-01T20:00:00Z","programEnd":"2030-01-01T21:00:00Z",
              "startDate":"2030-01-01T19:58:00Z","endDate":"2030-01-01T21:10:00Z"}]
            """);
        await using var provider = await FakeProvider.StartAsync();
        var running = Manager.Schedule(Request(provider.Link("free", "hold")));
        await UntilStatus(running.Id, RecordingStatus.Recording);
        try
        {
            RecorderSettings.WakeEnabled = true;
            // The folder setting changes before Stop, but FolderDidChange runs only after the
            // recording has stopped. The finished recording must therefore be saved to the old
            // folder, which the Find after the restore confirms.
            RecorderSettings.RecordingsFolder = folder;
            // A recording that ends just as the folder changes is saved into the folder it was in.
            Manager.Stop(running.Id);
            await UntilStatus(running.Id, RecordingStatus.Stopped);
            Manager.FolderDidChange();
            var loaded = Manager.Find(id)!;
            // The cut-off entry loads as Interrupted, takes the file's 376 bytes and stays
            // playable.
            Assert.Equal((RecordingStatus.Interrupted, 376L, true), (loaded.Status, loaded.Bytes, loaded.IsPlayable));
            // The wake timer follows the new folder's schedule.
            var timer = TestEnvironment.Field<IntPtr>(TestEnvironment.Field<WakeTimers>(Manager, "_wakeTimers"), "_timer");
            Assert.Equal(1, TestEnvironment.StubTimerState(timer, out var due));
            // The scheduled start of 19:58 minus one minute gives the 19:57 due time.
            Assert.Equal(DateTimeOffset.Parse("2030-01-01T19:57:00Z").ToFileTime(), due);
        }
        finally
        {
            // The settings are restored in finally, so a failed assertion does not leave later
            // tests using the temporary folder or with waking on.
            RecorderSettings.WakeEnabled = false;
            RecorderSettings.RecordingsFolder = previous;
            Manager.FolderDidChange();
        }
        Assert.Equal(RecordingStatus.Stopped, Manager.Find(running.Id)!.Status);
        Manager.Delete(running.Id);
    }
}
