namespace Galvaza.Shared.Notebook.Tests;

public class ArgumentRulesTests
{
    // Nothing listens on this port, so any request that is sent fails.
    private static NotebookClient ClosedPortClient() => new("http://127.0.0.1:9");

    [Fact]
    public async Task BlankArgumentsThrowBeforeAnyRequest()
    {
        using var client = ClosedPortClient();
        await Assert.ThrowsAsync<ArgumentException>(() => client.LoginAsync(" ", "password"));
        await Assert.ThrowsAsync<ArgumentException>(() => client.CreateGroupAsync(""));
        await Assert.ThrowsAsync<ArgumentException>(() => client.SyncPostItNoteAsync("group", " ", "text"));
    }

    [Fact]
    public async Task BlankSearchAndFailedLogoutSendNothingThatMatters()
    {
        using var client = ClosedPortClient();
        Assert.Empty(await client.SearchNotesAsync("  "));

        client.SetToken("token");
        await client.LogoutAsync();
        Assert.False(client.IsAuthenticated);
    }
}
