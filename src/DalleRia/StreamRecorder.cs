namespace DalleRia;

public enum RecorderOutcomeKind
{
    Finished,
    Stopped,
    Failed,
}

/// <summary>How a recording ended; Message says why when it failed.</summary>
public sealed record RecorderOutcome(RecorderOutcomeKind Kind, string? Message = null);

/// <summary>
/// Records one live stream into its file until its end time. While writing, it follows the MPEG-TS it
/// receives and cuts it into HLS segments over that one file, for the live playlist.
/// </summary>
public sealed class StreamRecorder
{
    /// <summary>How long a live segment may last where the stream's keyframes allow.</summary>
    public static TimeSpan LiveSegmentMaxLength { get; } = TimeSpan.FromSeconds(6);

    /// <summary>A stream that sends nothing for this long has broken off.</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    private static readonly HttpClient Http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) })
        { Timeout = Timeout.InfiniteTimeSpan };

    private readonly Uri _url;
    private readonly string _path;
    private readonly string? _userAgent;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cancel = new();
    private readonly LiveSegmenter _segmenter = new();
    private DateTimeOffset _end;
    private DateTime _lastData;
    private long _bytes, _reportedBytes;
    private RecorderOutcome? _cancelledFor;
    private FileStream? _file;

    /// <summary>The total bytes written, about once a second while data arrives.</summary>
    public event Action<long>? Progress;

    /// <summary>Raised once, after the file is closed, with the total bytes written.</summary>
    public event Action<RecorderOutcome, long>? Finished;

    public StreamRecorder(Uri url, string path, DateTimeOffset end, string? userAgent)
    {
        _url = url;
        _path = path;
        _end = end;
        _userAgent = userAgent;
    }

    /// <summary>Creates the file at once, so a folder that can't be written throws here; recording goes on in the background.</summary>
    public void Start()
    {
        _file = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, bufferSize: 0);
        _lastData = DateTime.UtcNow;
        _ = Task.Run(RecordAsync);
        _ = Task.Run(WatchAsync);
    }

    public void Stop() => Cancel(new RecorderOutcome(RecorderOutcomeKind.Stopped));

    public void Extend(DateTimeOffset end)
    {
        lock (_gate) _end = end;
    }

    /// <summary>The complete segments so far, and whether recording has ended. Safe from any thread.</summary>
    public (List<LiveSegment> Segments, bool Ended) LiveIndex()
    {
        lock (_gate) return (_segmenter.Segments.ToList(), _segmenter.Ended);
    }

    private void Cancel(RecorderOutcome reason)
    {
        lock (_gate) _cancelledFor ??= reason;
        _cancel.Cancel();
    }

    /// <summary>
    /// Reports progress at most once a second, and ends the recording when its end time passes or
    /// the stream stalls.
    /// </summary>
    private async Task WatchAsync()
    {
        while (!_cancel.IsCancellationRequested)
        {
            DateTimeOffset end;
            DateTime lastData;
            long bytes;
            lock (_gate) (end, lastData, bytes) = (_end, _lastData, _bytes);
            if (bytes != _reportedBytes) Progress?.Invoke(_reportedBytes = bytes);
            if (DateTimeOffset.Now >= end) Cancel(new RecorderOutcome(RecorderOutcomeKind.Finished));
            else if (DateTime.UtcNow - lastData >= StallTimeout)
                Cancel(new RecorderOutcome(RecorderOutcomeKind.Failed, "The stream stopped sending data."));
            else
            {
                var wait = Math.Clamp((end - DateTimeOffset.Now).TotalMilliseconds, 1, 1000);
                try { await Task.Delay(TimeSpan.FromMilliseconds(wait), _cancel.Token); }
                catch (OperationCanceledException) { }
            }
        }
    }

    private async Task RecordAsync()
    {
        RecorderOutcome outcome;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _url);
            if (!string.IsNullOrEmpty(_userAgent)) request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
            if (!response.IsSuccessStatusCode)
            {
                outcome = new RecorderOutcome(RecorderOutcomeKind.Failed,
                    $"The provider refused the stream ({(int)response.StatusCode} {response.ReasonPhrase}).");
            }
            else
            {
                await using var body = await response.Content.ReadAsStreamAsync(_cancel.Token);
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await body.ReadAsync(buffer, _cancel.Token)) > 0)
                {
                    await _file!.WriteAsync(buffer.AsMemory(0, read));
                    // Segments are cut only after their bytes are in the file.
                    lock (_gate)
                    {
                        _lastData = DateTime.UtcNow;
                        _bytes += read;
                        _segmenter.Feed(buffer.AsSpan(0, read));
                    }
                }
                DateTimeOffset end;
                lock (_gate) end = _end;
                outcome = DateTimeOffset.Now >= end
                    ? new RecorderOutcome(RecorderOutcomeKind.Finished)
                    : new RecorderOutcome(RecorderOutcomeKind.Failed, "The stream ended before the programme did.");
            }
        }
        catch (Exception ex)
        {
            // A cancellation says why it came; anything else is the stream or the disk failing.
            lock (_gate) outcome = _cancelledFor ?? new RecorderOutcome(RecorderOutcomeKind.Failed,
                "The stream could not be recorded: " + ex.Message);
        }

        Cancel(outcome); // ends the watch
        await _file!.DisposeAsync();
        long bytes;
        lock (_gate)
        {
            _segmenter.Finish();
            bytes = _bytes;
        }
        Finished?.Invoke(outcome, bytes);
    }

    /// <summary>
    /// Cuts the MPEG-TS, as it is written, into segments of whole 188-byte packets that each start at
    /// a video keyframe, timed by the stream's own clock (PCR) rather than by the wall clock.
    /// </summary>
    private sealed class LiveSegmenter
    {
        private const int PacketSize = 188;
        private const double ClockWrap = (1L << 33) / 90000.0; // the 33-bit PCR base wraps at this
        private const double MaxClockStep = 2; // a bigger jump is a discontinuity, not time passing

        private readonly byte[] _partial = new byte[PacketSize];
        private int _partialLength;
        private long _offset;             // where the next whole packet starts in the file
        private int _clockPid = -1, _videoPid = -1;
        private double? _lastPcr;
        private double _time;             // stream time so far, in seconds
        private long _segmentStart = -1;
        private double _segmentTime;
        private double? _lastKeyframeTime;
        private double _keyframeInterval;

        public List<LiveSegment> Segments { get; } = [];
        public bool Ended { get; private set; }

        public void Feed(ReadOnlySpan<byte> data)
        {
            while (data.Length > 0)
            {
                if (_partialLength == 0 && data.Length >= PacketSize)
                {
                    Packet(data[..PacketSize]);
                    data = data[PacketSize..];
                    continue;
                }
                var take = Math.Min(PacketSize - _partialLength, data.Length);
                data[..take].CopyTo(_partial.AsSpan(_partialLength));
                _partialLength += take;
                data = data[take..];
                if (_partialLength < PacketSize) return;
                _partialLength = 0;
                Packet(_partial);
            }
        }

        /// <summary>The rest of the file, up to its last whole packet, becomes the last segment.</summary>
        public void Finish()
        {
            if (_segmentStart >= 0 && _offset > _segmentStart)
                Segments.Add(new LiveSegment(_segmentStart, _offset - _segmentStart, _time - _segmentTime));
            Ended = true;
        }

        private void Packet(ReadOnlySpan<byte> packet)
        {
            var offset = _offset;
            _offset += PacketSize;
            if (packet[0] != 0x47) return;
            int pid = ((packet[1] & 0x1F) << 8) | packet[2];
            int control = (packet[3] >> 4) & 3;
            int payload = 4;
            bool randomAccess = false;
            if ((control & 2) != 0 && packet[4] > 0)
            {
                payload += 1 + packet[4];
                randomAccess = (packet[5] & 0x40) != 0;
                // The first PID that carries a PCR is the clock.
                if ((packet[5] & 0x10) != 0 && packet[4] >= 7 && (_clockPid < 0 || _clockPid == pid))
                {
                    _clockPid = pid;
                    long pcrBase = ((long)packet[6] << 25) | ((long)packet[7] << 17) | ((long)packet[8] << 9)
                                   | ((long)packet[9] << 1) | ((long)packet[10] >> 7);
                    var pcr = pcrBase / 90000.0;
                    if (_lastPcr is { } last && (pcr - last + ClockWrap) % ClockWrap is var step && step < MaxClockStep)
                        _time += step;
                    _lastPcr = pcr;
                }
            }
            // A keyframe: the random-access flag on a packet that starts a video PES (stream ids
            // 0xE0 to 0xEF), so audio frames flagged the same way are passed over.
            bool startsVideo = (packet[1] & 0x40) != 0 && (control & 1) != 0 && payload + 4 <= PacketSize
                               && packet[payload] == 0 && packet[payload + 1] == 0 && packet[payload + 2] == 1
                               && (packet[payload + 3] & 0xF0) == 0xE0;
            if (randomAccess && startsVideo && (_videoPid < 0 || _videoPid == pid))
            {
                _videoPid = pid;
                Keyframe(offset);
            }
        }

        /// <summary>
        /// Cuts at this keyframe when waiting for the next one, a keyframe interval away, would take
        /// the segment past LiveSegmentMaxLength.
        /// </summary>
        private void Keyframe(long offset)
        {
            if (_lastKeyframeTime is { } last && _time > last) _keyframeInterval = _time - last;
            _lastKeyframeTime = _time;
            if (_segmentStart < 0)
            {
                (_segmentStart, _segmentTime) = (offset, _time);
                return;
            }
            var duration = _time - _segmentTime;
            // The slack keeps clock jitter from deciding between two cuts when a keyframe lands on the limit.
            if (duration <= 0 || duration + _keyframeInterval < LiveSegmentMaxLength.TotalSeconds - 0.05) return;
            Segments.Add(new LiveSegment(_segmentStart, offset - _segmentStart, duration));
            (_segmentStart, _segmentTime) = (offset, _time);
        }
    }
}
