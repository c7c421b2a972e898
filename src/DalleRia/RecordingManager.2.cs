using System.Text.Json;

namespace DalleRia;

/// <summary>Owns the schedule, the recordings folder and the active recorders.</summary>
public sealed class RecordingManager : IDisposable
{
    public static RecordingManager Shared { get; } = new();

    readonly object _gate = new();
    readonly List<Recording> _recordings = [];
    readonly Dictionary<Guid, StreamRecorder> _recorders = [];
    readonly HashSet<Guid> _connectionChecks = [];
    readonly Dictionary<string, List<DateTimeOffset>> _recentStarts = [];
    readonly System.Threading.Timer _scheduler;
    readonly SleepGuard _sleepGuard = new();
    readonly WakeTimers _wakeTimers = new();
    DateTime _lastProgressSave = DateTime.MinValue;

    /// <summary>A recorder that has not connected yet counts as a live stream
    /// for a little while, so back-to-back starts do not race for one slot.</summary>
    static readonly TimeSpan StartReservation = TimeSpan.FromSeconds(20);

    RecordingManager()
    {
        Load();
        _scheduler = new System.Threading.Timer(_ => StartDueRecordings(),
            null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume) StartDueRecordings();
        };
        SyncWakeTimers();
    }

    public string Folder => RecorderSettings.RecordingsFolder;
    string IndexPath => Path.Combine(Folder, "recordings.json");

    public string FilePath(Recording recording) => Path.Combine(Folder, recording.FileName);

    public List<Recording> Snapshot()
    {
        lock (_gate) return _recordings.Select(r => r.Copy()).ToList();
    }

    public Recording? Find(Guid id)
    {
        lock (_gate) return _recordings.FirstOrDefault(r => r.Id == id)?.Copy();
    }

    public int ActiveCount { get { lock (_gate) return _recorders.Count; } }
    public int ScheduledCount { get { lock (_gate) return _recordings.Count(r => r.IsPending); } }

    public event Action? Changed;

    /// <summary>Register a programme to be recorded. Idempotent per channel+programme.</summary>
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
                r.ChannelId == request.ChannelId
                && r.ProgramStart.ToUnixTimeSeconds() == request.ProgramStart.ToUnixTimeSeconds()
                && (r.IsPending || r.Status == RecordingStatus.Recording));
            if (existing is not null) return existing.Copy();

            var id = Guid.NewGuid();
            var title = string.IsNullOrWhiteSpace(request.Title) ? request.ChannelName : request.Title;
            var start = request.ProgramStart - RecorderSettings.MarginBefore;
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
                ProgramStart = request.ProgramStart,
                ProgramEnd = request.ProgramEnd,
                StartDate = start,
                EndDate = request.ProgramEnd + RecorderSettings.MarginAfter,
                FileName = FileNameFor(title, request.ProgramStart, id),
                Status = RecordingStatus.Scheduled,
            };
            _recordings.Insert(0, recording);
            SaveLocked();
        }
        StartDueRecordings();
        return Find(recording.Id) ?? recording;
    }

    /// <summary>Start recordings that are due, or check the ones over their limit.</summary>
    void StartDueRecordings()
    {
        var checks = new List<Recording>();
        lock (_gate)
        {
            var now = DateTimeOffset.Now;
            var changed = false;
            foreach (var r in _recordings.Where(r => r.IsPending && r.StartDate <= now))
            {
                if (_connectionChecks.Contains(r.Id)) continue;
                if (r.EndDate <= now)
                {
                    r.ErrorMessage = r.Status == RecordingStatus.Waiting
                        ? "No provider connection became free during the programme."
                        : "The PC was asleep or the recorder was not running at the scheduled time.";
                    r.Status = RecordingStatus.Failed;
                    changed = true;
                    continue;
                }
                _connectionChecks.Add(r.Id);
                checks.Add(r.Copy());
            }
            if (changed) SaveLocked();
            UpdateSleepGuardLocked();
        }

        foreach (var r in checks) _ = RequestStartAsync(r);
    }

    async Task RequestStartAsync(Recording recording)
    {
        (int, int)? stamp = null;
        string? accountKey = null;
        if (Uri.TryCreate(recording.StreamUrl, UriKind.Absolute, out var url)
            && ProviderConnections.AccountFor(url) is { } account)
        {
            accountKey = account.Key;
            // Start times this account has just been granted count too, even if
            // their connection has not shown up in the stats yet.
            int reserved;
            lock (_gate)
            {
                var cutoff = DateTimeOffset.Now - StartReservation;
                reserved = _recentStarts.TryGetValue(account.Key, out var times)
                    ? times.Count(s => s > cutoff)
                    : 0;
            }
            stamp = await ProviderConnections.CheckFullAsync(account,
                recording.UserAgent ?? "VLC/3.0 LibVLC/3.0", reserved);
        }

        lock (_gate)
        {
            _connectionChecks.Remove(recording.Id);
            var current = _recordings.FirstOrDefault(r => r.Id == recording.Id);
            if (current is null || !current.IsPending) return;
            if (stamp is not null)
            {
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
                if (!_recentStarts.TryGetValue(accountKey, out var times))
                    _recentStarts[accountKey] = times = [];
                times.RemoveAll(s => s <= cutoff);
                times.Add(DateTimeOffset.Now);
            }
            BeginLocked(current);
        }
    }

    void BeginLocked(Recording recording)
    {
        if (!Uri.TryCreate(recording.StreamUrl, UriKind.Absolute, out var uri)) return;
        var id = recording.Id;
        var recorder = new StreamRecorder(
            uri,
            FilePath(recording),
            recording.EndDate,
            recording.UserAgent);
        recorder.Progress += bytes => OnProgress(id, bytes);
        recorder.Finished += (outcome, bytes) => OnFinished(id, outcome, bytes);

        try
        {
            recorder.Start();
            _recorders[id] = recorder;
            recording.Status = RecordingStatus.Recording;
            recording.StartDate = DateTimeOffset.Now;
        }
        catch (Exception ex)
        {
            recording.Status = RecordingStatus.Failed;
            recording.ErrorMessage = "Could not write to the recordings folder: " + ex.Message;
        }
        SaveLocked();
        UpdateSleepGuardLocked();
    }

    void OnProgress(Guid id, long bytes)
    {
        lock (_gate)
        {
            var recording = _recordings.FirstOrDefault(r => r.Id == id);
            if (recording is null) return;
            recording.Bytes = bytes;
            if ((DateTime.UtcNow - _lastProgressSave).TotalSeconds >= 60)
            {
                _lastProgressSave = DateTime.UtcNow;
                SaveLocked(notify: false);
            }
        }
        Changed?.Invoke();
    }

    void OnFinished(Guid id, RecorderOutcome outcome, long bytes)
    {
        lock (_gate)
        {
            _recorders.Remove(id);
            var recording = _recordings.FirstOrDefault(r => r.Id == id);
            if (recording is not null)
            {
                recording.Bytes = bytes;
                switch (outcome.Kind)
                {
                    case RecorderOutcomeKind.Finished:
                        recording.Status = RecordingStatus.Finished;
                        break;
                    case RecorderOutcomeKind.Stopped:
                        recording.Status = RecordingStatus.Stopped;
                        recording.EndDate = DateTimeOffset.Now;
                        break;
                    case RecorderOutcomeKind.Failed:
                        recording.Status = RecordingStatus.Failed;
                        recording.ErrorMessage = outcome.Message;
                        if (bytes > 0) recording.EndDate = DateTimeOffset.Now;
                        break;
                }
                SaveLocked();
            }
            UpdateSleepGuardLocked();
        }
    }

    public bool Stop(Guid id)
    {
        StreamRecorder? recorder;
        lock (_gate)
        {
            var recording = _recordings.FirstOrDefault(r => r.Id == id);
            if (recording is null) return false;
            if (!_recorders.TryGetValue(id, out recorder) && recording.IsPending)
            {
                _recordings.Remove(recording);
                SaveLocked();
                return true;
            }
        }
        recorder?.Stop();
        return true;
    }

    public Recording Extend(Guid id, int minutes)
    {
        if (minutes is < 1 or > 240) throw new RecorderException("Invalid extension.");
        StreamRecorder? recorder;
        Recording result;
        lock (_gate)
        {
            var recording = _recordings.FirstOrDefault(r => r.Id == id)
                            ?? throw new RecorderException("Recording not found.");
            if (!recording.IsPending && recording.Status != RecordingStatus.Recording)
                throw new RecorderException("This recording has already ended.");
            var from = recording.EndDate > DateTimeOffset.Now ? recording.EndDate : DateTimeOffset.Now;
            recording.EndDate = from.AddMinutes(minutes);
            _recorders.TryGetValue(id, out recorder);
            SaveLocked();
            result = recording.Copy();
        }
        recorder?.Extend(result.EndDate);
        return result;
    }

    public void StopAll()
    {
        List<StreamRecorder> recorders;
        lock (_gate) recorders = _recorders.Values.ToList();
        foreach (var r in recorders) r.Stop();
    }

    /// <summary>Delete a recording from the list and the disk.</summary>
    public bool Delete(Guid id)
    {
        Recording? recording;
        StreamRecorder? recorder;
        lock (_gate)
        {
            recording = _recordings.FirstOrDefault(r => r.Id == id);
            if (recording is null) return false;
            _recorders.Remove(id, out recorder);
            _recordings.Remove(recording);
            SaveLocked();
            UpdateSleepGuardLocked();
        }
        if (recorder is not null)
        {
            recorder.Stop();
            // Fire-and-forget with bounded retries: the file can stay locked briefly.
            var path = FilePath(recording);
            _ = Task.Run(async () =>
            {
                for (var attempt = 0; attempt < 10 && File.Exists(path); attempt++)
                {
                    await Task.Delay(500);
                    try { File.Delete(path); } catch { }
                }
            });
        }
        else
        {
            try { File.Delete(FilePath(recording)); } catch { }
        }
        return true;
    }

    /// <summary>Hold the PC awake only while there is something worth doing;
    /// the wake timers cover the gap before that.</summary>
    void UpdateSleepGuardLocked()
    {
        var soon = DateTimeOffset.Now.AddMinutes(3);
        bool active;
        if (RecorderSettings.WakeEnabled)
        {
            // The PC sleeps between recordings; anything that cannot be covered
            // by a wake timer needs a live program.
            active = _recorders.Count > 0 || _recordings.Any(r =>
                r.Status == RecordingStatus.Waiting
                || (r.Status == RecordingStatus.Scheduled && r.StartDate <= soon));
        }
        else
        {
            active = _recorders.Count > 0 || _recordings.Any(r => r.IsPending);
        }
        _sleepGuard.SetActive(active);
    }

    /// <summary>Called when the user changes the keep-awake or wake settings.</summary>
    public void WakeSettingsDidChange()
    {
        lock (_gate)
        {
            SyncWakeTimersLocked();
            UpdateSleepGuardLocked();
        }
        Changed?.Invoke();
    }

    void SyncWakeTimers()
    {
        lock (_gate) SyncWakeTimersLocked();
    }

    void SyncWakeTimersLocked()
    {
        _wakeTimers.Sync(_recordings
            .Where(r => r.Status == RecordingStatus.Scheduled)
            .Select(r => r.StartDate)
            .ToList(), RecorderSettings.WakeEnabled);
    }

    /// <summary>Called when the user picks a different recordings folder.</summary>
    public void FolderDidChange()
    {
        StopAll();
        lock (_gate)
        {
            _recorders.Clear();
            Load();
            UpdateSleepGuardLocked();
        }
        Changed?.Invoke();
    }

    void Load()
    {
        lock (_gate)
        {
            _recordings.Clear();
            try
            {
                if (File.Exists(IndexPath))
                {
                    var loaded = JsonSerializer.Deserialize<List<Recording>>(File.ReadAllText(IndexPath), Json.FileOptions);
                    if (loaded is not null) _recordings.AddRange(loaded);
                }
            }
            catch { }

            // Anything that was recording when we quit: reconcile against the file.
            foreach (var r in _recordings.Where(r => !r.IsPending))
            {
                if (r.Status == RecordingStatus.Recording) r.Status = RecordingStatus.Interrupted;
                try
                {
                    var info = new FileInfo(FilePath(r));
                    r.Bytes = info.Exists ? info.Length : 0;
                }
                catch { r.Bytes = 0; }
            }
        }
    }

    void SaveLocked(bool notify = true)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = IndexPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_recordings, Json.FileOptions));
            File.Move(tmp, IndexPath, overwrite: true);
        }
        catch (Exception)
        {
            // Losing the index is not fatal - the .ts files remain playable.
        }
        SyncWakeTimersLocked();
        if (notify) Changed?.Invoke();
    }

    static string FileNameFor(string title, DateTimeOffset start, Guid id)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(title.Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim();
        if (safe.Length > 80) safe = safe[..80].Trim();
        var stamp = start.LocalDateTime.ToString("yyyy-MM-dd HH.mm");
        var shortId = id.ToString("N")[..6].ToUpperInvariant();
        return $"{safe} {stamp} {shortId}.ts";
    }

    public void Dispose()
    {
        _scheduler.Dispose();
        _wakeTimers.Dispose();
        _sleepGuard.Dispose();
    }
}
