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
    bool RelayManaged = false);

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
