namespace Galvaza.Shared.Notebook.Models;

public class MoveNoteRequest
{
    public double PositionX { get; set; }
    public double PositionY { get; set; }
}
