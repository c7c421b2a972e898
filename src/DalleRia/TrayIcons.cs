using System.Drawing;

namespace DalleRia;

/// <summary>Icons for the window and the tray. There is no art of the program's own: a system icon stands in.</summary>
internal static class TrayIcons
{
    public static Icon WindowIcon => SystemIcons.Application;
}
