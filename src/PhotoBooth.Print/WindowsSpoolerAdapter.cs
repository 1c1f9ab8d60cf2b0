/*
 * Implements the printer adapter on Windows by running PowerShell scripts that use System.Drawing
 * printing through OsProcess. Printer name, paper, copies, job ID and image path travel as PB_*
 * environment variables rather than being spliced into the script text. Printers reads the
 * installed printers as JSON, DefaultPaper reads the driver's default paper name, and Submit
 * prints a single page with the image scaled to fit the named paper size.
 */
using System.Text;
using System.Text.Json;
namespace PhotoBooth.Print;

public sealed class WindowsSpoolerAdapter : IPrinterAdapter {
  public async Task<string?> DefaultPaper(string printer,CancellationToken token){
    var value=await PowerShell("Add-Type -AssemblyName System.Drawing; $p=New-Object System.Drawing.Printing.PrinterSettings; $p.PrinterName=$env:PB_PRINTER; if (!$p.IsValid) { throw 'Printer unavailable' }; $p.DefaultPageSettings.PaperSize.PaperName",token,new(){["PB_PRINTER"]=printer});
    // Blank output from the script is reported as no default paper.
    return string.IsNullOrWhiteSpace(value)?null:value;
  }
  static Task<string> PowerShell(string script,CancellationToken token,Dictionary<string,string>? env=null)
    => OsProcess.Run("powershell.exe",new[]{"-NoLogo","-NoProfile","-NonInteractive","-EncodedCommand",Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference='Stop'; "+script))},token,env);
  public async Task<IReadOnlyList<string>> Printers(CancellationToken token){
    var json=await PowerShell("Add-Type -AssemblyName System.Drawing; @([System.Drawing.Printing.PrinterSettings]::InstalledPrinters) | ConvertTo-Json -Compress",token);
    if(string.IsNullOrWhiteSpace(json))return Array.Empty<string>();
    // Output may be either a JSON array or a single bare string, so both shapes are turned into a
    // list.
    using var doc=JsonDocument.Parse(json); return doc.RootElement.ValueKind==JsonValueKind.Array?doc.RootElement.EnumerateArray().Select(x=>x.GetString()!).ToArray():new[]{doc.RootElement.GetString()!};
  }
  /// <summary>
  /// The paper name must match a driver paper name under PowerShell -eq, which ignores case.
  /// Shifting by the hard margins lets PrintableArea coordinates be used directly on the page. The
  /// image is scaled by the smaller of the two width and height ratios and then centred. For
  /// example, a 400×600 printable area and a 1200×1200 image give a scale of min(0.333, 0.5) =
  /// 0.333, a 400×400 image and a y offset of 100.
  /// </summary>
  public Task<string> Submit(PrintJob job, CancellationToken token) => PowerShell(
    "Add-Type -AssemblyName System.Drawing\n"+
    "$doc=New-Object System.Drawing.Printing.PrintDocument\n"+
    "$doc.PrinterSettings.PrinterName=$env:PB_PRINTER\n"+
    "if (!$doc.PrinterSettings.IsValid) { throw 'Assigned printer is unavailable' }\n"+
    "$paper=@($doc.PrinterSettings.PaperSizes | Where-Object {$_.PaperName -eq $env:PB_PAPER})\n"+
    "if ($paper.Count -eq 0) { throw 'Declared paper size not found in installed driver' }\n"+
    "$doc.DefaultPageSettings.PaperSize=$paper[0]\n"+
    "$doc.DefaultPageSettings.Margins=New-Object System.Drawing.Printing.Margins(0,0,0,0)\n"+
    "$doc.PrinterSettings.Copies=[short]$env:PB_COPIES\n"+
    "$doc.DocumentName='PhotoBooth '+$env:PB_JOB\n"+
    "$doc.PrintController=New-Object System.Drawing.Printing.StandardPrintController\n"+
    "$image=[System.Drawing.Image]::FromFile($env:PB_IMAGE)\n"+
    "$doc.add_PrintPage({param($sender,$e)\n"+
    "  $e.Graphics.TranslateTransform(-$e.PageSettings.HardMarginX,-$e.PageSettings.HardMarginY)\n"+
    "  $bounds=$e.PageSettings.PrintableArea\n"+
    "  $scale=[Math]::Min($bounds.Width/$image.Width,$bounds.Height/$image.Height)\n"+
    "  $w=[single]($image.Width*$scale); $h=[single]($image.Height*$scale)\n"+
    "  $x=[single]($bounds.X+($bounds.Width-$w)/2); $y=[single]($bounds.Y+($bounds.Height-$h)/2)\n"+
    "  $e.Graphics.DrawImage($image,$x,$y,$w,$h); $e.HasMorePages=$false\n"+
    "})\n"+
    "try { $doc.Print(); Write-Output 'Accepted by Windows print spooler' } finally {$image.Dispose(); $doc.Dispose()}",
    token,new(){["PB_PRINTER"]=job.Destination.Printer,["PB_PAPER"]=job.Destination.Paper,["PB_COPIES"]=job.Destination.Copies.ToString(),["PB_JOB"]=job.Id,["PB_IMAGE"]=job.ImagePath});
}
