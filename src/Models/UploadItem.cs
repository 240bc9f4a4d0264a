/*
 * Tracks the state of one file's upload: a path fixed at creation, a status text that starts as
 * Queued, a progress value, and the links or error filled in later.
 */
using System.IO;

namespace PelnoTro.Desktop.Models;

public sealed class UploadItem
{
    public string FilePath { get; init; } = "";
    /// <summary>
    /// Computed from FilePath on every read, so it cannot drift from the path.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
    public string Status { get; set; } = "Queued";
    public string? PageUrl { get; set; }
    public string? DirectUrl { get; set; }
    public string? BbCode { get; set; }
    public string? Markdown { get; set; }
    public string? Html { get; set; }
    public string? Error { get; set; }
    public double Progress { get; set; }
}
