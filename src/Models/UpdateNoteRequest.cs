namespace Galvaza.Shared.Notebook.Models;

public class UpdateNoteRequest
{
    public Guid GroupId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime? DateStart { get; set; }
    public DateTime? DateEnd { get; set; }
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public bool IsMarkdown { get; set; }
}
