namespace Galvaza.Shared.Notebook.Models;

public class UpdateNoteGroupRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}
