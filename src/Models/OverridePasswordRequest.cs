namespace Galvaza.Shared.Notebook.Models;

public class OverridePasswordRequest
{
    public string Username { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}
