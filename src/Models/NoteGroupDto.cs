namespace Galvaza.Shared.Notebook.Models;

public class NoteGroupDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}
