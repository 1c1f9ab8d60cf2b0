/*
 * Entry point that starts PrintApplication on the detected platform in the classic desktop
 * lifetime, on an STA thread.
 */
using Avalonia;
using System.Runtime.Versioning;

namespace PhotoBooth.Print.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => AppBuilder.Configure<PrintApplication>()
        .UsePlatformDetect()
        .StartWithClassicDesktopLifetime(args);
}
