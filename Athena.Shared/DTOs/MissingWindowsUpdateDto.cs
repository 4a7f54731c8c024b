namespace Athena.Shared.DTOs;

/// <summary>A Windows update that an offline scan found missing on the agent host.</summary>
public class MissingWindowsUpdateDto
{
    public string? UpdateId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsDownloaded { get; set; }
    public string KbArticle { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string? Category { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public long SizeBytes { get; set; }
    public string? MoreInfoUrl { get; set; }
}
