using Galvaza.Shared.Notebook;
using Microsoft.Extensions.DependencyInjection;

if (args.Length == 0)
{
    Console.WriteLine("Usage: NotebookExample <server-url> [app-name] [password]");
    return 1;
}

var services = new ServiceCollection();
services.Configure<NotebookClientOptions>(o => o.BaseUrl = args[0]);
services.AddHttpClient<INotebookClient, NotebookClient>();
using var provider = services.BuildServiceProvider();
var client = provider.GetRequiredService<INotebookClient>();

string appName = args.Length > 1 ? args[1] : "notebook-example";
string? password = args.Length > 2 ? args[2] : null;

try
{
    var credentials = await client.EnsureUserRegisteredAndAuthenticatedAsync(appName, password);
    Console.WriteLine(credentials.IsNewRegistration ? $"Registered new account '{credentials.Username}'" : $"Logged in to existing account '{credentials.Username}'");
    if (password == null)
    {
        Console.WriteLine($"  generated password, pass it next time: '{credentials.Password}'");
    }

    var profile = await client.GetProfileAsync();
    Console.WriteLine($"Profile: {profile?.Username} ({profile?.Id})");

    var (isLocal, clientIp) = await client.GetNetworkStatusAsync();
    Console.WriteLine($"Network: client IP {clientIp}, local network: {isLocal}");

    var postIt = await client.SyncPostItNoteAsync("Example board", "Shopping list", "milk and bread");
    Console.WriteLine($"Post-it created: {postIt.Id} '{postIt.Description}'");
    postIt = await client.SyncPostItNoteAsync("Example board", "Shopping list", "milk, bread and eggs");
    Console.WriteLine($"Post-it updated: {postIt.Id} '{postIt.Description}'");

    var note = await client.CreateNoteAsync(postIt.GroupId, "Call the plumber", "before Friday");
    note = await client.MoveNoteAsync(note.Id, 120, 80);
    Console.WriteLine($"Note created and moved: '{note.Title}' at ({note.PositionX}, {note.PositionY})");

    var notes = await client.GetNotesAsync(postIt.GroupId);
    Console.WriteLine($"Notes in the group: {string.Join(", ", notes.Select(n => n.Title))}");

    var found = await client.SearchNotesAsync("milk");
    Console.WriteLine($"Search 'milk': {string.Join(", ", found.Select(n => n.Title))}");

    await client.ClearGroupNotesAsync(postIt.GroupId);
    await client.DeleteGroupAsync(postIt.GroupId);
    Console.WriteLine("Group cleared and deleted");

    await client.LogoutAsync();
    Console.WriteLine($"Logged out, authenticated: {client.IsAuthenticated}");
    return 0;
}
catch (NotebookException e)
{
    Console.WriteLine($"Failed: {e.Message} (status {e.StatusCode})");
    return 1;
}
