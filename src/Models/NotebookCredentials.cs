namespace Galvaza.Shared.Notebook.Models;

public class NotebookCredentials
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
    public bool IsNewRegistration { get; set; }
}
