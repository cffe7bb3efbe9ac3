namespace Galvaza.Shared.Notebook.Models;

public class CreateNoteRequest
{
    public Guid GroupId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsMarkdown { get; set; }
}
