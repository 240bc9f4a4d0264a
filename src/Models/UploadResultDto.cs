/*
 * Carries the outcome of one upload call: Success with links and a title, or Success false with
 * Error set.
 */
namespace PelnoTro.Desktop.Models;

public sealed class UploadResultDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? PageUrl { get; set; }
    public string? DirectUrl { get; set; }
    public string? BbCode { get; set; }
    public string? Markdown { get; set; }
    public string? Html { get; set; }
    public string? Title { get; set; }
}
