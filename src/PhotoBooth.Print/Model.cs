namespace PhotoBooth.Print;

public sealed record PrintJob(string Id,
    string IdempotencyKey,
    string Fingerprint,
    string Config,
    string ImagePath,
    PrinterConfig Destination,
    DateTimeOffset Created,
    JobState State,
    string Detail = "",
    bool RelayManaged = false,
    DateTimeOffset? Updated = null);

public interface IPrinterAdapter
{
    Task<IReadOnlyList<string>> Printers(CancellationToken token);
    /// <summary>
    /// Adapters that don't override these two members report no driver options and no default
    /// paper, so callers must handle an empty list and null.
    /// </summary>
    Task<IReadOnlyList<DriverOption>> Options(string printer, CancellationToken token)
        => Task.FromResult<IReadOnlyList<DriverOption>>([]);
    Task<string?> DefaultPaper(string printer, CancellationToken token)
        => Task.FromResult<string?>(null);
    Task<string> Submit(PrintJob job, CancellationToken token);
}

/// <summary>
/// One output row: the printer and driver paper it prints on, the cutter and copies, and the event
/// setup (output spec, size, label) that booth jobs for it must match. DriverOptions may be null.
/// </summary>
public sealed record PrinterConfig(string Name,
    string Printer,
    string Paper,
    string Cutter,
    int Copies,
    string OutputSpec,
    int Width,
    int Height,
    string Label,
    Dictionary<string, string>? DriverOptions = null);

public sealed record ServerSettings(string Name, int Port, string PairingToken, List<PrinterConfig> Configs)
{
    /// <summary>
    /// HTTP on 47800 and HTTPS on 47801, this computer's name, a fresh 64-hex-character token from
    /// 32 random bytes, and the two rows "Standard" and "Strip" with 1 copy each and nothing else.
    /// </summary>
    public static ServerSettings Default => new(Environment.MachineName, 47800,
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)),
        [new("Standard", "", "", "", 1, "", 0, 0, ""), new("Strip", "", "", "", 1, "", 0, 0, "")]);
}

/// <summary>
/// One driver option as the driver lists it: its key, label, default choice (null when none is
/// marked) and every choice.
/// </summary>
public sealed record DriverOption(string Key, string Label, string? Default, IReadOnlyList<string> Choices);

public static class DriverOptions
{
    /// <summary>
    /// Reads `lpoptions -p P -l` output, one option a line as "Key/Label: choice *default choice".
    /// PageSize and Cutter are left out, since the row sets them in fields of their own.
    /// </summary>
    public static IReadOnlyList<DriverOption> ParseCups(string text)
    {
        var options = new List<DriverOption>();
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(':', 2);
            if (parts.Length != 2) continue;
            var names = parts[0].Split('/', 2);
            var key = names[0].Trim();
            if (key.Length == 0 || key is "PageSize" or "Cutter") continue;
            var values = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            options.Add(new(key, names.Length == 2 ? names[1].Trim() : key,
                values.FirstOrDefault(v => v.StartsWith('*'))?.TrimStart('*'),
                values.Select(v => v.TrimStart('*')).ToArray()));
        }
        return options;
    }

    /// <summary>
    /// Every key and value must pass as one `-o key=value` argument of lp: 1–64 and 1–128 ASCII
    /// letters, digits, '-', '_' or '.', so no space, '=', quote or comma can split or join options.
    /// </summary>
    public static void ValidateSelections(IReadOnlyDictionary<string, string>? selections)
    {
        if (selections is null) return;
        foreach (var pair in selections)
            if (!Safe(pair.Key, 64) || !Safe(pair.Value, 128))
                throw new ArgumentException("Invalid driver option");
    }

    /// <summary>
    /// Each key must be one the driver lists, and each value one of that option's choices.
    /// </summary>
    public static void ValidateAgainstDriver(IReadOnlyDictionary<string, string> selections, IReadOnlyList<DriverOption> options)
    {
        foreach (var pair in selections)
            if (options.FirstOrDefault(o => o.Key == pair.Key) is not { } option || !option.Choices.Contains(pair.Value))
                throw new ArgumentException("Driver does not offer option " + pair.Key + "=" + pair.Value);
    }

    private static bool Safe(string? value, int max) =>
        !string.IsNullOrEmpty(value) && value.Length <= max && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.');
}
