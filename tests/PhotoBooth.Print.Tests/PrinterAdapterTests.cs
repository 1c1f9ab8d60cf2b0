/*
 * Runs the printer adapters against installed queues. The tests read printers, the default paper
 * and driver options, submit a job built by Job, and check that options or paper the driver does
 * not list are refused with a clear message before printing.
 */
namespace PhotoBooth.Print.Tests;

/// <summary>
/// The printer adapters against real CUPS with its cups-pdf queues: CupsAdapter (the macOS path)
/// and WindowsSpoolerAdapter (every other system) through the PowerShell stand-in.
/// </summary>
public sealed class PrinterAdapterTests
{
    /// <summary>
    /// Each job gets a unique id ("cups" plus a GUID). Its destination is the Standard row on
    /// BoothPhotos, with the given driver options replacing the row's own.
    /// </summary>
    static PrintJob Job(Dictionary<string, string>? options, string image) =>
        new("cups" + Guid.NewGuid().ToString("N"), "key-00000", "", "Standard", image, Support.Row("Standard", "BoothPhotos") with { DriverOptions = options }, DateTimeOffset.UtcNow, JobState.Queued);

    [Fact]
    public async Task Reads_driver_paper_and_options_and_prints_a_listed_option()
    {
        var adapter = new CupsAdapter();
        Assert.Contains("BoothPhotos", await adapter.Printers(default));
        Assert.Equal("A4", await adapter.DefaultPaper("BoothPhotos", default));
        var options = await adapter.Options("BoothPhotos", default);
        var resolution = Assert.Single(options, o => o.Key == "Resolution");
        Assert.Equal(("Output Resolution", "300dpi"), (resolution.Label, resolution.Default));
        Assert.Contains("150dpi", resolution.Choices);
        // PageSize and Cutter are kept out of the listed options, while the driver's other options
        // such as Resolution are listed.
        Assert.DoesNotContain(options, o => o.Key is "PageSize" or "Cutter");

        var image = Path.Combine(Support.NewRoot(), "photo.jpg");
        File.WriteAllBytes(image, Support.Jpeg(600, 400));
        var job = Job(new() { ["Resolution"] = "150dpi" }, image);
        var detail = await adapter.Submit(job, default);
        // Submit returns a detail string, and PrintedPdf is given the job with that detail to
        // locate its output.
        Assert.True(File.Exists(await Support.PrintedPdf(job with { Detail = detail })));
    }

    [Theory]
    [InlineData("Staple", "on")]
    [InlineData("Resolution", "9999dpi")]
    public async Task Refuses_a_selection_the_driver_does_not_list_before_lp_runs(string key, string value)
    {
        // The image path does not exist, yet the error is about the option. This shows the check
        // runs before lp reads the file.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => new CupsAdapter().Submit(Job(new() { [key] = value }, "/nonexistent.jpg"), default));
        Assert.StartsWith("Driver does not offer", error.Message);
    }

    [Fact]
    public void Refuses_a_value_that_would_pass_as_more_than_one_lp_option()
    {
        // BuildArguments is called directly, without printing. The value "150dpi Duplex=on" holds
        // a space and "=", so it could be read by lp as a second option.
        var error = Assert.Throws<ArgumentException>(() => CupsAdapter.BuildArguments(Job(new() { ["Resolution"] = "150dpi Duplex=on" }, "/nonexistent.jpg")));
        Assert.Equal("Invalid driver option", error.Message);
    }

    [Fact]
    public async Task The_windows_spooler_adapter_prints_only_on_a_paper_the_driver_lists()
    {
        var image = Path.Combine(Support.NewRoot(), "photo.jpg");
        File.WriteAllBytes(image, Support.Jpeg(600, 400));
        var adapter = new WindowsSpoolerAdapter();
        // A listed paper prints, and the adapter's detail text is what the queue would record.
        Assert.Equal("Accepted by Windows print spooler", await adapter.Submit(Job(null, image), default));
        var job = Job(null, image);
        // The with expressions keep the job and change only the destination's paper, to one the
        // driver does not list.
        var error = await Assert.ThrowsAsync<IOException>(() => adapter.Submit(job with { Destination = job.Destination with { Paper = "Postcard9" } }, default));
        Assert.Contains("Declared paper size not found in installed driver", error.Message);
    }
}
