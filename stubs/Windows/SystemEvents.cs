// Stand-in for Microsoft.Win32.SystemEvents, which throws PlatformNotSupportedException off Windows:
// the power-mode event the recorder listens to.
namespace Microsoft.Win32;

public enum PowerModes
{
    Resume = 1,
    StatusChange = 2,
    Suspend = 3,
}

public sealed class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}

public static class SystemEvents
{
    /// <summary>No system here sleeps, so the event never comes: handlers are not kept.</summary>
    public static event EventHandler<PowerModeChangedEventArgs>? PowerModeChanged { add { } remove { } }
}
