/*
 * Bundles the Avalonia input widgets and state for one named print configuration: the printer
 * choice, paper name, cut mode, and copy count (1 to 20). It also keeps per-option combo boxes in
 * an ordinal, case-sensitive dictionary, next to the saved option values.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace PhotoBooth.Print.Desktop;

internal sealed class ConfigControls
{
    public required string Name;
    public ComboBox Printer = new() { MinWidth = 200, PlaceholderText = "Choose installed printer" };
    public TextBox Paper = new() { Watermark = "Paper name from printer driver", MinWidth = 210 };
    public ComboBox Cut = new() { ItemsSource = new[] { "Driver default", "Normal", "2Inch", "NoWaste" }, MinWidth = 90 };
    public NumericUpDown Copies = new() { Minimum = 1, Maximum = 20, Width = 140 };
    public TextBlock Description = new() { TextWrapping = TextWrapping.Wrap };
    public PrintSetup? Setup;
    public int SelectionRevision;
    public bool ReadingDefaults;
    public StackPanel DriverOptions = new() { Spacing = 8 };
    public Dictionary<string, ComboBox> OptionInputs = new(StringComparer.Ordinal);
    public Dictionary<string, string?> SavedOptions = new(StringComparer.Ordinal);

    public void ShowSetup()
    {
        // Without a Setup it shows a prompt; otherwise the label and pixel size, such as "Card ·
        // 1200 × 1800 pixels".
        Description.Text = Setup is null
            ? "Not configured · load this event's print setup to get started."
            : $"{Setup.Label} · {Setup.Width} × {Setup.Height} pixels";
    }
}
