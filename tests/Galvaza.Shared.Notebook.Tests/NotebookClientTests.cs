using System.Net;
using System.Reflection;
using Galvaza.Shared.Notebook.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Galvaza.Shared.Notebook.Tests;

public class NotebookClientTests(NotebookServerFixture server) : IClassFixture<NotebookServerFixture>
{
    private const string Password = "Secret-123";

    private static string NewName() => "user-" + Guid.NewGuid().ToString("N");

    private async Task<NotebookClient> SignedInAsync()
    {
        var client = new NotebookClient(server.BaseUrl);
        await client.RegisterAsync(NewName(), Password);
        return client;
    }

    [Fact]
    public async Task EnsureUserRegisteredRegistersOnceThenLogsIn()
    {
        using var client = new NotebookClient(server.BaseUrl);
        var name = NewName();

        var first = await client.EnsureUserRegisteredAndAuthenticatedAsync(name);
        Assert.True(first.IsNewRegistration);
        Assert.Equal(32, first.Password.Length);

        var second = await client.EnsureUserRegisteredAndAuthenticatedAsync(name, first.Password);
        Assert.False(second.IsNewRegistration);
        Assert.Equal(second.Token, client.Token);

        await Assert.ThrowsAsync<NotebookException>(() => client.EnsureUserRegisteredAndAuthenticatedAsync(name, "wrong"));
    }

    [Fact]
    public async Task LoginProfileAndLogout()
    {
        using var client = new NotebookClient(server.BaseUrl);
        var name = NewName();
        await client.RegisterAsync(name, Password);
        await client.LoginAsync(name, Password);
        Assert.Equal(name, (await client.GetProfileAsync())!.Username);

        var token = client.Token;
        await client.LogoutAsync();
        Assert.False(client.IsAuthenticated);
        var error = await Assert.ThrowsAsync<NotebookException>(() => client.GetProfileAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);

        // The server ended the session too.
        client.SetToken(token);
        await Assert.ThrowsAsync<NotebookException>(() => client.GetProfileAsync());
    }

    [Fact]
    public async Task LogsInAgainOnUnauthorizedAndAfterIdleTimeout()
    {
        using var client = await SignedInAsync();
        client.SetToken("stale");
        await client.GetGroupsAsync();
        Assert.NotEqual("stale", client.Token);

        // The server's session is still valid, so only the client's idle check renews the token.
        var token = client.Token;
        typeof(NotebookClient).GetField("_lastActivityTime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(client, DateTimeOffset.UtcNow - NotebookClient.SessionTimeout);
        await client.GetGroupsAsync();
        Assert.NotEqual(token, client.Token);

        client.SetCredentials(NewName(), Password);
        client.SetToken("stale");
        var failedRetry = await Assert.ThrowsAsync<NotebookException>(() => client.GetGroupsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, failedRetry.StatusCode);

        using var anonymous = new NotebookClient(server.BaseUrl);
        anonymous.SetToken("stale");
        var error = await Assert.ThrowsAsync<NotebookException>(() => anonymous.GetGroupsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task OverridePasswordReplacesTheOldOne()
    {
        using var client = new NotebookClient(server.BaseUrl);
        var name = NewName();
        await client.RegisterAsync(name, Password);

        Assert.True(await client.OverridePasswordAsync(name, "Changed-456"));
        await client.LoginAsync(name, "Changed-456");
        await Assert.ThrowsAsync<NotebookException>(() => client.LoginAsync(name, Password));
    }

    [Fact]
    public async Task NetworkStatusIsLocalOverLoopback()
    {
        using var client = new NotebookClient(server.BaseUrl);
        Assert.Equal((true, "127.0.0.1"), await client.GetNetworkStatusAsync());
    }

    [Fact]
    public async Task GroupsAreCreatedFoundUpdatedAndDeleted()
    {
        using var client = await SignedInAsync();
        var created = await client.CreateGroupAsync(" Work ", "tasks");
        Assert.Equal("Work", (await client.GetGroupAsync(created.Id))!.Name);

        var updated = await client.UpdateGroupAsync(created.Id, "Office", "meetings");
        Assert.Equal(("Office", "meetings"), (updated.Name, updated.Description));
        Assert.Equal(created.Id, (await client.EnsureGroupExistsAsync("OFFICE")).Id);
        Assert.Single(await client.GetGroupsAsync());

        Assert.True(await client.DeleteGroupAsync(created.Id));
        var error = await Assert.ThrowsAsync<NotebookException>(() => client.GetGroupAsync(created.Id));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public async Task NotesAreCreatedUpdatedMovedListedAndDeleted()
    {
        using var client = await SignedInAsync();
        var first = await client.CreateGroupAsync("First");
        var second = await client.CreateGroupAsync("Second");
        var note = await client.CreateNoteAsync(first.Id, "Plan", "draft", isMarkdown: false);
        await client.CreateNoteAsync(new CreateNoteRequest { GroupId = second.Id, Title = "Other" });
        Assert.Equal("draft", (await client.GetNoteAsync(note.Id))!.Description);

        var start = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
        var updated = await client.UpdateNoteAsync(note.Id, new UpdateNoteRequest { GroupId = first.Id, Title = "Plan", Description = "final", DateStart = start, IsMarkdown = true });
        Assert.Equal(("final", start, true), (updated.Description, updated.DateStart, updated.IsMarkdown));

        var moved = await client.MoveNoteAsync(note.Id, 10.5, 20);
        Assert.Equal((10.5, 20.0, "final"), (moved.PositionX, moved.PositionY, moved.Description));

        Assert.Equal(note.Id, Assert.Single(await client.GetNotesAsync(first.Id)).Id);
        Assert.Equal(2, (await client.GetNotesAsync()).Count);

        Assert.True(await client.DeleteNoteAsync(note.Id));
        Assert.Empty(await client.GetNotesAsync(first.Id));
    }

    [Fact]
    public async Task SyncPostItNoteCreatesThenUpdatesByTitle()
    {
        using var client = await SignedInAsync();
        var created = await client.SyncPostItNoteAsync("Board", "Shopping", "milk");
        await client.MoveNoteAsync(created.Id, 3, 4);

        var updated = await client.SyncPostItNoteAsync("board", "SHOPPING", "milk, eggs");
        Assert.Equal(created.Id, updated.Id);
        Assert.Equal(("SHOPPING", "milk, eggs", 3.0, 4.0), (updated.Title, updated.Description, updated.PositionX, updated.PositionY));
        Assert.Single(await client.GetGroupsAsync());
    }

    [Fact]
    public async Task ClearGroupNotesEmptiesTheGroupByNameAndById()
    {
        using var client = await SignedInAsync();
        var group = await client.CreateGroupAsync("Inbox");
        await client.CreateNoteAsync(group.Id, "One");
        await client.CreateNoteAsync(group.Id, "Two");
        await client.ClearGroupNotesAsync("inbox");
        Assert.Empty(await client.GetNotesAsync(group.Id));

        await client.CreateNoteAsync(group.Id, "Three");
        await client.ClearGroupNotesAsync(group.Id);
        Assert.Empty(await client.GetNotesAsync(group.Id));
    }

    [Fact]
    public async Task SearchNotesMatchesTitleOrDescriptionInScope()
    {
        using var client = await SignedInAsync();
        var home = await client.CreateGroupAsync("Home");
        var work = await client.CreateGroupAsync("Work");
        await client.CreateNoteAsync(home.Id, "Garden", "plant TULIPS");
        await client.CreateNoteAsync(work.Id, "Tulip order", null);
        await client.CreateNoteAsync(work.Id, "Budget", "numbers");

        Assert.Equal(2, (await client.SearchNotesAsync("tulip")).Count);
        Assert.Equal("Tulip order", Assert.Single(await client.SearchNotesAsync("tulip", work.Id)).Title);
    }

    [Fact]
    public async Task DependencyInjectionResolvesAWorkingClient()
    {
        var services = new ServiceCollection();
        services.Configure<NotebookClientOptions>(o => o.BaseUrl = server.BaseUrl);
        services.AddHttpClient<INotebookClient, NotebookClient>();
        using var provider = services.BuildServiceProvider();

        var client = provider.GetRequiredService<INotebookClient>();
        await client.EnsureUserRegisteredAndAuthenticatedAsync(NewName());
        Assert.Equal("Notes", (await client.CreateGroupAsync("Notes")).Name);
    }
}
