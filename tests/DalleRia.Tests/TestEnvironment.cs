/*
 * Shared test plumbing. A module initializer points HOME and XDG_CONFIG_HOME at a new temporary
 * folder before any test runs. The file also holds a reflection helper for private fields, a
 * polling wait, and two stub imports used to read sleep-guard and wake-timer state. Parallel runs
 * are disabled for the whole assembly because the tests share static settings, the recording
 * server and the manager.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalleRia.Tests;

/// <summary>Points the user's folders at a temporary home, so no test touches real settings or recordings.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        var home = Directory.CreateTempSubdirectory("dalleria-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, "Videos"));
    }

    /// <summary>
    /// Only non-public instance fields declared on the object's runtime type are found; an unknown
    /// name throws.
    /// </summary>
    public static T Field<T>(object owner, string name) => (T)owner.GetType()
        .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
        .GetValue(owner)!;

    /// <summary>Waits up to 30 s for a condition.</summary>
    public static async Task<T> Until<T>(Func<Task<T?>> probe)
    {
        // The first probe runs at once, then every 100 ms; the first non-null result ends the
        // wait.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (await probe() is { } value) return value;
        throw new TimeoutException("The condition was not met in time.");
    }

    /// <summary>
    /// Wraps a synchronous probe so it uses the same 30 s polling loop.
    /// </summary>
    public static Task<T> Until<T>(Func<T?> probe) => Until(() => Task.FromResult(probe()));

    [DllImport("kernel32.dll")]
    public static extern int StubRequestActive(IntPtr request, int type);

    [DllImport("kernel32.dll")]
    public static extern int StubTimerState(IntPtr timer, out long due);
}
