/*
 * Avalonia application that applies a light Fluent theme and the platform display name, then opens
 * MainWindow in the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace PhotoBooth.Print.Desktop;

public sealed class PrintApplication : Application
{
    public override void Initialize()
    {
        Name = DesktopBrand.DisplayName;
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
