using System.Collections.Concurrent;

namespace DalleRia;

/// <summary>
/// The keyframe image of each recording, taken from the middle of its file and kept in memory once
/// found.
/// </summary>
public sealed class RecordingFrames
{
    public static RecordingFrames Shared { get; } = new();

    private const double Position = 0.5;
    private readonly ConcurrentDictionary<Guid, Keyframe> _frames = new();

    /// <summary>Null when the recording is unknown, not playable, or has no keyframe yet.</summary>
    public async Task<Keyframe?> LoadAsync(Guid id)
    {
        if (_frames.TryGetValue(id, out var kept)) return kept;
        var manager = RecordingManager.Shared;
        if (manager.Find(id) is not { IsPlayable: true } recording) return null;
        var path = manager.FilePath(recording);
        var keyframe = await Task.Run(() => KeyframeExtractor.Extract(path, Position));
        // A null is not kept: a recording still being written may have a keyframe later.
        if (keyframe is not null) _frames[id] = keyframe;
        return keyframe;
    }

    public void Remove(Guid id) => _frames.TryRemove(id, out _);
}
