/*
 * Drives the desktop MainWindow headlessly against its own data folder, finding controls by
 * walking the logical tree. The test picks a printer, waits for the driver's default paper, sets
 * copies and saves, then checks settings.json. It then replaces the pairing token, closes the
 * window and opens a new PrintServer on the same folder.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace PhotoBooth.Print.Tests;

/// <summary>
/// The desktop window on a fresh data folder; its printers come through the Windows print adapter
/// and the PowerShell stand-in from CUPS.
/// </summary>
public sealed class WindowTests
{
    static T[] All<T>(Window window) => window.GetLogicalDescendants().OfType<T>().ToArray();
    static bool Shows(Window window, string text) => All<TextBlock>(window).Any(t => t.Text == text);
    /// <summary>
    /// Raises the click event directly on the first button whose string content matches; First
    /// throws if no button matches.
    /// </summary>
    static void Click(Window window, string content) => All<Button>(window).First(b => b.Content as string == content).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Starts_lists_printers_saves_a_chosen_printer_and_shuts_down_on_close()
    {
        var data = Support.NewRoot();
        // Points the app's data folder at the temporary root, so the settings land under root
        // below.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var root = Path.Combine(data, "Garmenex", "PhotoBoothPrintServer");
        var window = new Desktop.MainWindow();
        window.Show();
        await Support.Until(() => Shows(window, "Printer server ready"), "server ready");
        Assert.True(Shows(window, "Choose a printer to get started"));

        var standard = All<ComboBox>(window).First(c => c.PlaceholderText == "Choose installed printer");
        Assert.Equal(["BoothPhotos", "BoothStrips"], standard.ItemsSource!.Cast<string>());
        standard.SelectedItem = "BoothPhotos";
        // The paper box is filled only after a printer is selected, so the test polls for it.
        await Support.Until(() => All<TextBox>(window).First(t => t.Watermark == "Paper name from printer driver").Text == "A4", "driver default paper");
        // The first NumericUpDown is the copies field; the saved row is checked for 2 below.
        All<NumericUpDown>(window).First().Value = 2;
        Click(window, "Use this printer");
        Assert.True(Shows(window, "Register this printer with Pilot to connect your booth"));

        using (var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "settings.json"))))
        {
            var row = saved.RootElement.GetProperty("Configs")[0];
            Assert.Equal(("BoothPhotos", "A4", 2), (row.GetProperty("Printer").GetString(), row.GetProperty("Paper").GetString(), row.GetProperty("Copies").GetInt32()));
        }

        var token = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "settings.json"))).RootElement.GetProperty("PairingToken").GetString();
        Click(window, "Replace token & disconnect local booths");
        // Replacing the token must write a different PairingToken to settings.json at once.
        Assert.NotEqual(token, JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "settings.json"))).RootElement.GetProperty("PairingToken").GetString());

        window.Close();
        await Support.Until(() => !window.IsVisible, "window closed");
        // Opening the same folder after the window has closed checks that a new server can take it
        // over; await using disposes that server when the test ends.
        await using var after = new PrintServer(root, new CupsAdapter());
    }
}
