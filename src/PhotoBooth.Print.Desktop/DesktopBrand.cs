/*
 * Picks the display name: the Mac name on macOS, otherwise Windows.
 */
namespace PhotoBooth.Print.Desktop;

internal static class DesktopBrand
{
    public static string DisplayName =>
        OperatingSystem.IsMacOS() ? "Pilot Booth Server Mac" : "Pilot Booth Server Windows";
}
