namespace Galvaza.Shared.Notebook;

public class NotebookClientOptions
{
    public string? BaseUrl { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Token { get; set; }
}
