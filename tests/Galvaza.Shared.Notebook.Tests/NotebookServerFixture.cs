using Microsoft.AspNetCore.Builder;
using NotebookServer;

namespace Galvaza.Shared.Notebook.Tests;

/// <summary>
/// Starts the stand-in notes server in-process on a free loopback port, once for the test class.
/// </summary>
public sealed class NotebookServerFixture : IAsyncLifetime
{
    private readonly WebApplication _app = NotebookServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public string BaseUrl => _app.Urls.First();

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
