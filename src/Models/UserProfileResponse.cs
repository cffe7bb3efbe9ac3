namespace Galvaza.Shared.Notebook.Models;

public class UserProfileResponse
{
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
}
