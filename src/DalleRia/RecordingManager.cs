using System.Text.Json;

namespace DalleRia;

/// <summary>
/// Holds the recordings, loads and saves the index, and holds back starts while the provider's connections are full.
/// All access to the state goes through <see cref="_gate"/>; recorder callbacks arrive on background threads.
/// </summary>
public sealed class RecordingManager : IDisposable
{
    /// <summary>
    /// The one instance the app uses; its constructor loads the index and starts the scheduler
    /// timer.
    /// </summary>
    public static RecordingManager Shared { get; } = new();

    /// <summary>How long a recent start counts against the provider's connections before the API shows it.</summary>
    private static readonly TimeSpan StartReservation = TimeSpan.FromSeconds(20);

    private readonly object _gate = new();
    private readonly List<Recording> _recordings = [];
    private readonly Dictionary<Guid, StreamRecorder> _recorders = []; // active recordings only
    private readonly Dictionary<Guid, StreamRecorder> _liveIndexes = [];

    /// <summary>Recordings that are due but still waiting for the provider's connection check.</summary>
    private readonly HashSet<Guid> _connectionChecks = [];

    /// <summary>
    /// When recent starts began, per provider connection, to keep connections not yet visible to the API free.
    /// </summary>
    private readonly Dictionary<string, List<DateTimeOffset>> _recentStarts = [];

    private readonly System.Threading.Timer _scheduler;
    private readonly SleepGuard _sleepGuard = new();
    private readonly WakeTimers _wakeTimers = new();
    private DateTime _lastProgressSave = DateTime.MinValue;

    /// <summary>Called after the state changes. Always on a background thread.</summary>
    public event Action? Changed;

    private RecordingManager()
    {
        Load();
        // Load runs first so the first tick, due at once and then every 5 seconds, sees the saved
        // recordings.
        _scheduler = new System.Threading.Timer(_ => StartDueRecordings(), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));

        // After sleep, check at once whether a recording is due (the clock jumps after waking).
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume) StartDueRecordings();
        };
        SyncWakeTimers();
    }

    /// <summary>The folder whose index is loaded; it follows the setting at each load.</summary>
    public string Folder { get; private set; } = "";
    private string IndexPath => Path.Combine(Folder, "recordings.json");
    public string FilePath(Recording recording) => Path.Combine(Folder, recording.FileName);

    public List<Recording> Snapshot()
    {
        // Copies are handed out so callers never change the shared state outside the lock.
        lock (_gate) return _recordings.Select(r => r.Copy()).ToList();
    }

    public Recording? Find(Guid id)
    {
        lock (_gate) return _recordings.FirstOrDefault(r => r.Id == id)?.Copy();
    }

    public int ActiveCount { get { lock (_gate) return _recorders.Count; } }
    public int ScheduledCount { get { lock (_gate) return _recordings.Count(r => r.IsPending); } }

    // ── Scheduling ──
    public Recording Schedule(RecordingRequest request)
    {
        if (!Uri.TryCreate(request.StreamUrl, UriKind.Absolute, out _))
            throw new RecorderException("The channel has no valid stream link.");
        if (request.ProgramEnd <= DateTimeOffset.Now)
            throw new RecorderException("This programme has already ended.");

        Recording recording;
        lock (_gate)
        {
            var existing = _recordings.FirstOrDefault(r =>
                r.ChannelId == request.ChannelId &&
                r.ProgramStart.ToUnixTimeSeconds() == request.ProgramStart.ToUnixTimeSeconds() &&
                (r.IsPending || r.Status == RecordingStatus.Recording));
            // Scheduling the same programme twice returns the existing pending or running
            // recording rather than adding a second one.
            if (existing is not null) return existing.Copy();

            var id = Guid.NewGuid();
            var title = string.IsNullOrWhiteSpace(request.Title) ? request.ChannelName : request.Title;
            var start = request.ProgramStart - RecorderSettings.MarginBefore;
            // A programme already under way, or inside the early margin, is clamped to start now.
            if (start < DateTimeOffset.Now) start = DateTimeOffset.Now;

            recording = new Recording
            {
                Id = id,
                Title = title,
                ChannelName = request.ChannelName,
                ChannelId = request.ChannelId,
                AccountId = request.AccountId,
                StreamUrl = request.StreamUrl,
                UserAgent = request.UserAgent,
                ProgramStart = request.ProgramStart, ProgramEnd = request.ProgramEnd,
                StartDate = start, EndDate = request.ProgramEnd + RecorderSettings.MarginAfter,
                FileName = FileNameFor(title, request.ProgramStart, id),
                Status = RecordingStatus.Scheduled,
            };
            _recordings.Insert(0, recording);
            SaveLocked();
        }
        // Runs outside the lock because it takes the lock itself; the start is asynchronous, so
        // the returned copy may still read Scheduled.
        StartDueRecordings();
        return Find(recording.Id) ?? recording;
    }

    /// <summary>Starts every recording whose time has come. Called by the timer and whenever something changes.</summary>
    private void StartDueRecordings()
    {
        List<Recording> checking = [];
        lock (_gate)
        {
            var now = DateTimeOffset.Now;
            var changed = false;

            foreach (var due in _recordings.Where(r => r.IsPending && r.StartDate <= now))
            {
                if (_connectionChecks.Contains(due.Id)) continue; // already asking the provider
                // The recording's whole window passed before it could start. Waiting means the
                // provider stayed full; any other pending status means no check happened in time.
                if (due.EndDate <= now)
                {
                    due.ErrorMessage = due.Status == RecordingStatus.Waiting
                        ? "No provider connection became free during the programme."
                        : "The PC was asleep or the recorder was not running at the scheduled time.";
                    due.Status = RecordingStatus.Failed;
                    changed = true;
                    continue;
                }
                // Marked before the asynchronous check so the next 5-second tick skips it instead
                // of asking the provider again; removed again when the check returns.
                _connectionChecks.Add(due.Id); // hold the connection straight away
                checking.Add(due.Copy());
            }
            if (changed) SaveLocked();
            UpdateSleepGuardLocked();
        }

        // Started outside the lock because the check awaits the network; not awaited, so one slow
        // provider does not hold up the others.
        foreach (var snapshot in checking) _ = RequestStartAsync(snapshot);
    }

    /// <summary>Asks the provider first and starts the recording only if a connection is free.</summary>
    private async Task RequestStartAsync(Recording recording)
    {
        (int active, int max)? full = null;
        string? accountKey = null;

        if (Uri.TryCreate(recording.StreamUrl, UriKind.Absolute, out var url) &&
            ProviderConnections.AccountFor(url) is { } account)
        {
            accountKey = account.Key;
            int recentCount;
            lock (_gate)
            {
                var cutoff = DateTimeOffset.Now - StartReservation;
                // Only starts within the last 20 seconds count. For example, two starts 5 and 25
                // seconds ago give a count of 1.
                recentCount = _recentStarts.TryGetValue(account.Key, out var recent) ? recent.Count(s => s > cutoff) : 0;
            }

            // Ask the provider first, counting recent starts the API may not show yet.
            full = await ProviderConnections.CheckFullAsync(
                account, recording.UserAgent ?? "VLC/3.0 LibVLC/3.0", recentCount);
        }

        lock (_gate)
        {
            _connectionChecks.Remove(recording.Id);
            var current = _recordings.FirstOrDefault(r => r.Id == recording.Id);
            // The recording may have been stopped or deleted while the provider was being asked.
            if (current is null || !current.IsPending) return;

            // A result here means the provider reported no free connection. It stays null when no
            // account matched the stream link.
            if (full is not null)
            {
                // Wait rather than fail; the next scheduler tick asks again.
                if (current.Status != RecordingStatus.Waiting)
                {
                    current.Status = RecordingStatus.Waiting;
                    SaveLocked();
                }
                return;
            }

            if (accountKey is not null)
            {
                var cutoff = DateTimeOffset.Now - StartReservation;
                if (!_recentStarts.TryGetValue(accountKey, out var recent))
                    _recentStarts[accountKey] = recent = [];
                // Expired entries are pruned here so the list per account stays short.
                recent.RemoveAll(s => s <= cutoff);
                recent.Add(DateTimeOffset.Now); // covers connections not yet in the API's own count
            }
            BeginLocked(current);
        }
    }

    private void BeginLocked(Recording recording)
    {
        if (!Uri.TryCreate(recording.StreamUrl, UriKind.Absolute, out var url)) return;
        var id = recording.Id;
        var rec = new StreamRecorder(url, FilePath(recording), recording.EndDate, recording.UserAgent);
        rec.Progress += bytes => OnProgress(id, bytes);
        rec.Finished += (outcome, bytes) => OnFinished(id, outcome, bytes);

        try
        {
            rec.Start();
            // Added only after Start succeeds, so a failed start leaves no recorder behind.
            _recorders[id] = rec;
            // Unlike _recorders, this entry survives OnFinished, so the playlist can still be
            // served after the recording ends; only Delete and FolderDidChange remove it.
            _liveIndexes[id] = rec;
            recording.Status = RecordingStatus.Recording;
            recording.StartDate = DateTimeOffset.Now; // started now rather than at the planned time
        }
        catch (Exception ex)
        {
            recording.Status = RecordingStatus.Failed;
            recording.ErrorMessage = "Could not write to the recordings folder: " + ex.Message;
        }
        SaveLocked();
        UpdateSleepGuardLocked();
    }

    private void OnProgress(Guid id, long bytes)
    {
        lock (_gate)
        {
            var item = _recordings.FirstOrDefault(r => r.Id == id);
            if (item is null) return;
            item.Bytes = bytes;
            // A single timestamp throttles saves for all recordings together to at most one a
            // minute; other changes still save at once.
            if ((DateTime.UtcNow - _lastProgressSave).TotalSeconds >= 60)
            {
                _lastProgressSave = DateTime.UtcNow;
                SaveLocked(notify: false); // Changed is raised below anyway
            }
        }
        // Raised outside the lock so handlers can call back into the manager.
        Changed?.Invoke();
    }

    private void OnFinished(Guid id, RecorderOutcome outcome, long bytes)
    {
        lock (_gate)
        {
            _recorders.Remove(id);
            var item = _recordings.FirstOrDefault(r => r.Id == id);
            if (item is not null)
            {
                item.Bytes = bytes;
                switch (outcome.Kind)
                {
                    case RecorderOutcomeKind.Finished:
                        item.Status = RecordingStatus.Finished;
                        break;
                    case RecorderOutcomeKind.Stopped:
                        item.Status = RecordingStatus.Stopped;
                        item.EndDate = DateTimeOffset.Now; // only the part recorded counts
                        break;
                    case RecorderOutcomeKind.Failed:
                        item.Status = RecordingStatus.Failed;
                        item.ErrorMessage = outcome.Message;
                        // A stream that dies part-way through still has the part before it: trim it there
                        // rather than keeping the planned length, so a cut recording does not play past the end.
                        if (bytes > 0) item.EndDate = DateTimeOffset.Now;
                        break;
                }
                SaveLocked();
            }
            UpdateSleepGuardLocked();
        }
    }

    /// <summary>Ends a recording early, keeping what has been recorded so far.</summary>
    public bool Stop(Guid id)
    {
        StreamRecorder? rec;
        lock (_gate)
        {
            var item = _recordings.FirstOrDefault(r => r.Id == id);
            if (item is null) return false;
            // A recording with no recorder that has not started is simply dropped. One that has
            // already ended is left as it is, and true is still returned.
            if (!_recorders.TryGetValue(id, out rec) && item.IsPending)
            {
                _recordings.Remove(item);
                SaveLocked();
                return true;
            }
        }
        // Called outside the lock, because the Finished handler it may lead to takes the lock
        // itself.
        rec?.Stop();
        return true;
    }

    /// <summary>
    /// Adds time to a recording. This is what keeps delayed programme availability from cutting it short.
    /// </summary>
    public Recording Extend(Guid id, int minutes)
    {
        // The range is 1 to 240 minutes per call.
        if (minutes is < 1 or > 240) throw new RecorderException("Invalid extension.");
        StreamRecorder? rec;
        Recording snapshot;
        lock (_gate)
        {
            var item = _recordings.FirstOrDefault(r => r.Id == id)
                       ?? throw new RecorderException("Recording not found.");
            if (!item.IsPending && item.Status != RecordingStatus.Recording)
                throw new RecorderException("This recording has already ended.");
            // Counted from whichever is later, the current end or now. For example, an end 10
            // minutes past plus 30 minutes gives an end 30 minutes from now, not 20.
            var basePoint = item.EndDate > DateTimeOffset.Now ? item.EndDate : DateTimeOffset.Now;
            item.EndDate = basePoint.AddMinutes(minutes);
            _recorders.TryGetValue(id, out rec);
            SaveLocked();
            snapshot = item.Copy();
        }
        // The running recorder learns the new end outside the lock.
        rec?.Extend(snapshot.EndDate);
        return snapshot;
    }

    /// <summary>Stops everything, on quit. Recordings already started keep what they have got.</summary>
    public void StopAll()
    {
        List<StreamRecorder> all;
        // The recorders are copied under the lock and stopped outside it, since their Finished
        // handlers take the lock.
        lock (_gate) all = _recorders.Values.ToList();
        foreach (var rec in all) rec.Stop();
    }

    /// <summary>The path of the live playlist for a recording that is still running, else null.</summary>
    public string? LivePath(Recording recording)
    {
        StreamRecorder? rec;
        lock (_gate)
        {
            if (recording.Status != RecordingStatus.Recording || !_liveIndexes.TryGetValue(recording.Id, out rec))
                return null;
        }
        // A path is offered only once a segment exists. The upper-case "D" id matches the route
        // that LivePlaylist serves.
        return rec.LiveIndex().Segments.Count > 0 ? "/recordings/" + recording.Id.ToString("D").ToUpperInvariant() + ".m3u8" : null;
    }

    /// <summary>HLS over the single recording file: byte-ranges into it, so nothing extra is written to disk.</summary>
    public string? LivePlaylist(Guid id)
    {
        StreamRecorder? rec;
        lock (_gate)
        {
            if (!_liveIndexes.TryGetValue(id, out rec)) return null;
        }

        var (segments, ended) = rec.LiveIndex();
        if (segments.Count == 0) return null;

        // Generous, since a segment dragging on only lengthens the starting pause, not the stream.
        var target = Math.Max((int)StreamRecorder.LiveSegmentMaxLength.TotalSeconds,
            (int)Math.Ceiling(segments.Max(s => s.Duration)));
        var file = id.ToString("D").ToUpperInvariant() + ".ts";

        var content = new System.Text.StringBuilder();
        // EVENT playlists only grow, so the media sequence stays 0 and every segment remains
        // listed.
        content.Append("#EXTM3U\n#EXT-X-VERSION:4\n#EXT-X-PLAYLIST-TYPE:EVENT\n");
        content.Append($"#EXT-X-TARGETDURATION:{target}\n#EXT-X-MEDIA-SEQUENCE:0\n");
        // From the start, so refreshing the player plays on rather than leaping to a few moments behind.
        content.Append("#EXT-X-START:TIME-OFFSET=0,PRECISE=YES\n");
        foreach (var part in segments)
        {
            // Invariant culture keeps the decimal point a dot whatever the PC's locale.
            content.Append("#EXTINF:").Append(part.Duration.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)).Append(",\n");
            content.Append($"#EXT-X-BYTERANGE:{part.Length}@{part.Offset}\n");
            content.Append(file).Append('\n');
        }
        // Until the recorder reports the end, players keep reloading the playlist for new
        // segments.
        if (ended) content.Append("#EXT-X-ENDLIST\n");
        return content.ToString();
    }

    /// <summary>
    /// Removes a recording, including its file.
    /// A recording in progress is stopped first, and its file is deleted once that has let go.
    /// </summary>
    public bool Delete(Guid id)
    {
        Recording? item;
        StreamRecorder? rec;
        lock (_gate)
        {
            item = _recordings.FirstOrDefault(r => r.Id == id);
            if (item is null) return false;
            // Removed under the lock, so the Finished handler that follows finds no item and saves
            // nothing.
            _recorders.Remove(id, out rec);
            _liveIndexes.Remove(id);
            _recordings.Remove(item);
            SaveLocked();
            UpdateSleepGuardLocked();
        }
        RecordingFrames.Shared.Remove(id);
        if (rec is not null)
        {
            rec.Stop();
            var path = FilePath(item);
            _ = Task.Run(async () =>
            {
                // Windows may hold the file a moment after the recorder lets go, so the delete is retried.
                for (var attempt = 0; attempt < 10 && File.Exists(path); attempt++)
                {
                    await Task.Delay(500);
                    try { File.Delete(path); } catch { /* still in use, try again */ }
                }
            });
        }
        else
        {
            // With no recorder the file is free; a missing or locked file is ignored.
            try { File.Delete(FilePath(item)); } catch { }
        }
        return true;
    }

    private void UpdateSleepGuardLocked()
    {
        // With wake timers on, only running, waiting and soon-starting recordings keep the PC awake;
        // otherwise any pending recording does.
        var soon = DateTimeOffset.Now.AddMinutes(3);
        // With wake timers on, later recordings rely on a timer to wake the PC, so sleep is
        // allowed until then.
        var prevent = RecorderSettings.WakeEnabled
            ? (_recorders.Count > 0 || _recordings.Any(r => r.Status == RecordingStatus.Waiting || (r.Status == RecordingStatus.Scheduled && r.StartDate <= soon)))
            : (_recorders.Count > 0 || _recordings.Any(r => r.IsPending));
        _sleepGuard.SetActive(prevent);
    }

    /// <summary>Called when startup or the settings window changes the wake behaviour.</summary>
    public void WakeSettingsDidChange()
    {
        lock (_gate) { SyncWakeTimersLocked(); UpdateSleepGuardLocked(); }
        Changed?.Invoke(); // so the display follows the new setting
    }

    private void SyncWakeTimers()
    {
        lock (_gate) SyncWakeTimersLocked();
    }

    private void SyncWakeTimersLocked()
    {
        // Only Scheduled recordings get wake timers. Waiting ones are covered by the sleep guard
        // instead.
        _wakeTimers.Sync(_recordings
            .Where(r => r.Status == RecordingStatus.Scheduled)
            .Select(r => r.StartDate).ToList(), RecorderSettings.WakeEnabled);
    }

    /// <summary>Called when the recordings folder is changed. Stops everything; loads the new index.</summary>
    public void FolderDidChange()
    {
        // Stopped before the lock is taken, because stopping can raise Finished, which takes the
        // lock.
        StopAll();
        lock (_gate)
        {
            _recorders.Clear();
            _liveIndexes.Clear();
            Load();
            SyncWakeTimersLocked();
            UpdateSleepGuardLocked();
        }
        Changed?.Invoke();
    }

    // ── Persistence ──
    private void Load()
    {
        lock (_gate)
        {
            // Cleared first, so an unreadable index leaves an empty list.
            _recordings.Clear();
            Folder = RecorderSettings.RecordingsFolder;
            try
            {
                if (File.Exists(IndexPath))
                {
                    var list = JsonSerializer.Deserialize<List<Recording>>(File.ReadAllText(IndexPath), Json.FileOptions);
                    if (list is not null) _recordings.AddRange(list);
                }
            }
            catch { /* a broken index is better started fresh than refused */ }

            // A recording that was still running when the app last stopped can be kept, cut at how far it had got.
            foreach (var item in _recordings.Where(r => !r.IsPending))
            {
                // A recording still marked Recording at load was cut off when the app stopped.
                if (item.Status == RecordingStatus.Recording) item.Status = RecordingStatus.Interrupted;
                try
                {
                    var file = new FileInfo(FilePath(item));
                    // Sizes come from the files on disk, with 0 when a file is missing or
                    // unreadable.
                    item.Bytes = file.Exists ? file.Length : 0;
                }
                catch { item.Bytes = 0; }
            }
        }
    }

    private void SaveLocked(bool notify = true)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The index is written to a temporary file and then moved over the real one, so an
            // interrupted write leaves the previous index intact. Failures are ignored and the
            // state stays in memory.
            var path = IndexPath + ".tmp";
            File.WriteAllText(path, JsonSerializer.Serialize(_recordings, Json.FileOptions));
            File.Move(path, IndexPath, overwrite: true);
        }
        catch (Exception) { }
        // Every save resyncs the wake timers, so any change to a status or start time reaches
        // them.
        SyncWakeTimersLocked();
        if (notify) Changed?.Invoke();
    }

    /// <summary>
    /// Friendly, with an id on the end to keep names unique. No path part: the file always goes in the chosen folder.
    /// </summary>
    private static string FileNameFor(string title, DateTimeOffset start, Guid id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters, including path separators, become spaces, so the name cannot point
        // outside the folder.
        var name = new string(title.Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim();
        if (name.Length > 80) name = name[..80].Trim();
        var tag = id.ToString("N")[..6].ToUpperInvariant();
        // The time uses dots because a colon is not allowed in Windows file names.
        return $"{name} {start.LocalDateTime:yyyy-MM-dd HH.mm} {tag}.ts";
    }

    public void Dispose()
    {
        _scheduler.Dispose();
        _wakeTimers.Dispose();
        _sleepGuard.Dispose();
    }
}
