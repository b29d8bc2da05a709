/*
 * Report answer with its item list, and the outcome of a report action.
 */
using MitaRix.DesktopPos.Services;

namespace MitaRix.DesktopPos.Models;

public class PosReportResponseModel
{
    public List<PosReportItemModel> Items { get; set; } = new();
}

public class PosReportActionResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
