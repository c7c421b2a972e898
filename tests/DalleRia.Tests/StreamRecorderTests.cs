/*
 * Runs StreamRecorder against the fake provider and checks three things: the file it writes, the
 * outcome it reports and the live index it builds over the file. RecordAsync subscribes to
 * Finished before calling Start, can then move the end with Extend, and waits at most 30 s for the
 * outcome. Each test instance writes into its own temporary folder.
 */
using Xunit;

namespace DalleRia.Tests;

public sealed class StreamRecorderTests : IAsyncLifetime
{
    private FakeProvider _provider = null!;
    private readonly string _folder = Directory.CreateTempSubdirectory("dalleria-recorder-").FullName;

    public async Task InitializeAsync() => _provider = await FakeProvider.StartAsync();

    public async Task DisposeAsync() => await _provider.DisposeAsync();

    private async Task<(RecorderOutcome Outcome, long Bytes, StreamRecorder Recorder)> RecordAsync(
        string stream, TimeSpan length, TimeSpan? extendTo = null)
    {
        // TrySetResult ignores any later Finished call instead of throwing.
        var finished = new TaskCompletionSource<(RecorderOutcome, long)>();
        var start = DateTimeOffset.Now;
        var recorder = new StreamRecorder(new Uri(_provider.Link("recorder", stream)),
            Path.Combine(_folder, stream + ".ts"), start + length, "TestAgent/1.0");
        recorder.Finished += (outcome, bytes) => finished.TrySetResult((outcome, bytes));
        recorder.Start();
        if (extendTo is { } later) recorder.Extend(start + later);
        var (o, b) = await finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return (o, b, recorder);
    }

    [Fact]
    public async Task RecordsUntilTheEndAndIndexesTheWholeFileAtKeyframes()
    {
        var started = DateTime.UtcNow;
        // The recording is planned for 1 s and then extended to 2 s; finishing only after about
        // 1.9 s shows that Extend moved the end.
        var (outcome, bytes, recorder) = await RecordAsync("hold", TimeSpan.FromSeconds(1), extendTo: TimeSpan.FromSeconds(2));

        Assert.Equal(RecorderOutcomeKind.Finished, outcome.Kind);
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1.9), "Extend moves the end");
        Assert.Equal(FakeProvider.Sample.Length, bytes);
        Assert.Equal(FakeProvider.Sample, File.ReadAllBytes(Path.Combine(_folder, "hold.ts")));

        // Once finished, the index is marked ended and splits the file into at least two segments.
        var (segments, ended) = recorder.LiveIndex();
        Assert.True(ended);
        Assert.True(segments.Count >= 2);
        // Contiguous from the first keyframe to the end of the file, each starting at a keyframe: a
        // packet whose adaptation field has the random-access flag and that starts a video PES (the
        // sample's audio packets carry the flag too).
        Assert.Equal(FakeProvider.Sample.Length, segments[^1].Offset + segments[^1].Length);
        for (var i = 0; i < segments.Count; i++)
        {
            var at = (int)segments[i].Offset;
            // Byte 4 holds the adaptation field's length, so the PES header starts after the
            // 4-byte packet header, that length byte and the field. 0x47 is the transport-stream
            // sync byte, and a stream id in the 0xE0 range marks video.
            var pes = at + 5 + FakeProvider.Sample[at + 4];
            Assert.True(FakeProvider.Sample[at] == 0x47 && (FakeProvider.Sample[at + 3] & 0x20) != 0
                        && (FakeProvider.Sample[at + 5] & 0x40) != 0 && (FakeProvider.Sample[pes + 3] & 0xF0) == 0xE0,
                        $"segment {i} starts at a keyframe");
            if (i > 0) Assert.Equal(segments[i - 1].Offset + segments[i - 1].Length, segments[i].Offset);
            // Every segment lasts at least half a second and at most the recorder's longest
            // allowed live segment.
            Assert.InRange(segments[i].Duration, 0.5, StreamRecorder.LiveSegmentMaxLength.TotalSeconds);
        }
        // The sample holds 12 s of pictures from its first keyframe on, sent in a burst: the stream's
        // clock, not the wall clock, times it.
        Assert.InRange(segments.Sum(s => s.Duration), 10, 12);
    }

    [Fact]
    public async Task FailsWithAMessageWhenTheStreamIsRefusedOrEndsEarly()
    {
        // The provider refuses the missing stream with 404; the message must carry that code, and
        // no bytes are counted.
        var (refused, refusedBytes, _) = await RecordAsync("missing", TimeSpan.FromMinutes(5));
        Assert.Equal(RecorderOutcomeKind.Failed, refused.Kind);
        Assert.Contains("404", refused.Message);
        Assert.Equal(0, refusedBytes);

        // The short stream ends after the sample while five minutes remain, which counts as a
        // failure even though the whole sample was saved.
        var (cut, cutBytes, _) = await RecordAsync("short", TimeSpan.FromMinutes(5));
        Assert.Equal(RecorderOutcomeKind.Failed, cut.Kind);
        Assert.Equal("The stream ended before the programme did.", cut.Message);
        Assert.Equal(FakeProvider.Sample.Length, cutBytes);
    }

    [Fact]
    public void StartThrowsWhenTheFolderCannotBeWritten()
    {
        var recorder = new StreamRecorder(new Uri(_provider.Link("recorder", "hold")),
            Path.Combine(_folder, "missing", "a.ts"), DateTimeOffset.Now.AddMinutes(1), null);
        // The missing subfolder is never created, so Start throws an IOException directly instead
        // of reporting the problem through Finished.
        Assert.ThrowsAny<IOException>(recorder.Start);
    }
}
