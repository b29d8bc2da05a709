namespace MitaRix.DesktopPos.Models;

/// <summary>
/// Till settings, kept as settings.json beside the offline database. The defaults let a new till
/// run against the server on this machine.
/// </summary>
public class PosSettings
{
    public string ServerUrl { get; set; } = "http://localhost:5080";
    public string SchoolSubdomain { get; set; } = string.Empty;
    public string TerminalName { get; set; } = Environment.MachineName;
    /// <summary>
    /// 0 keeps an inquiry result on screen until it is cleared.
    /// </summary>
    public int AutoResetInquirySeconds { get; set; } = 15;
    public bool AutoPrintReceipt { get; set; } = true;
    public bool ShowReceiptModal { get; set; } = true;
}

public class AppVersionInfo
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}
