/*
 * Wraps a notebook web API over HttpClient, covering login and registration, note groups and
 * notes, with a blocking wrapper beside each async call. Every API call goes through GetJsonAsync,
 * PostJsonAsync, PutJsonAsync or the raw Get, Post and Delete helpers into
 * ExecuteHttpRequestAsync, which returns successful responses and turns any other status into
 * NotebookException. The instance keeps state across calls: the bearer token in the HttpClient's
 * default headers, the stored username and password, and the time of the last successful request.
 * For endpoints outside /api/auth/, the stored credentials are used to log in again when that time
 * is at least 15 minutes old, or once after a 401.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Galvaza.Shared.Json;
using Galvaza.Shared.Notebook.Helpers;
using Galvaza.Shared.Notebook.Models;

namespace Galvaza.Shared.Notebook;

/// <summary>
/// Session state lives on the instance, so one instance stands for one signed-in identity. The
/// token set here goes onto the HttpClient's default headers and so applies to every request sent
/// through that HttpClient.
/// </summary>
public class NotebookClient : INotebookClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when one of the convenience constructors created the HttpClient itself, which is
    /// the only case where Dispose disposes it.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Stored credentials are read by ReAuthenticateAsync and by the retry checks. A null value,
    /// which SetCredentials stores for blank input, turns automatic re-login off.
    /// </summary>
    private string? _password;
    private string? _username;

    /// <summary>
    /// Idle limit measured from _lastActivityTime. For example, if the last success was 16 minutes
    /// ago, then 16 is at least 15, so a re-login runs before the next request to an endpoint
    /// outside /api/auth/.
    /// </summary>
    public static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// MinValue means nothing has succeeded yet, and the proactive session check is skipped while
    /// it holds. It is refreshed after a successful response, login, registration or re-login.
    /// </summary>
    private DateTimeOffset _lastActivityTime = DateTimeOffset.MinValue;

    [ActivatorUtilitiesConstructor]
    public NotebookClient(HttpClient httpClient, IOptions<NotebookClientOptions> options)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(options);

        // A null Value falls back to default options: the default base URL, with no credentials
        // and no token.
        NotebookClientOptions opts = options.Value ?? new NotebookClientOptions();
        // Trailing slashes are trimmed, so a configured value ending in two slashes loses both of
        // them.
        BaseUrl = string.IsNullOrWhiteSpace(opts.BaseUrl) ? "https://notebook.example" : opts.BaseUrl.TrimEnd('/');
        _httpClient = httpClient;

        // An HttpClient that already has a BaseAddress keeps it, and relative endpoints such as
        // "/api/notes" then resolve against that address rather than BaseUrl.
        if (_httpClient.BaseAddress == null)
        {
            _httpClient.BaseAddress = new Uri(BaseUrl);
        }

        // DI-managed HttpClient, let DI manage the lifecycle.
        _ownsHttpClient = false;

        // Credentials are stored only when both are non-blank. Storing them sends no request, so
        // the client has no token until SetToken or a login supplies one.
        if (!string.IsNullOrWhiteSpace(opts.Username) && !string.IsNullOrWhiteSpace(opts.Password))
        {
            SetCredentials(opts.Username, opts.Password);
        }

        // The configured token is applied after the credentials, so the client can start with a
        // token and still log in again later with the stored credentials.
        if (!string.IsNullOrWhiteSpace(opts.Token))
        {
            SetToken(opts.Token);
        }
    }

    /// <summary>
    /// The DI constructor runs first and sets _ownsHttpClient to false. The flag is switched on
    /// here only when this call created the HttpClient.
    /// </summary>
    public NotebookClient(NotebookClientOptions options, HttpClient? httpClient = null)
        : this(httpClient ?? new HttpClient(), Options.Create(options ?? new NotebookClientOptions()))
    {
        // If HttpClient is not provided, we own and must dispose it.
        if (httpClient == null)
        {
            _ownsHttpClient = true;
        }
    }

    /// <summary>
    /// Follows the same ownership rule as the options constructor, with BaseUrl as the only option
    /// set.
    /// </summary>
    public NotebookClient(string baseUrl = "https://notebook.example", HttpClient? httpClient = null)
        : this(httpClient ?? new HttpClient(), Options.Create(new NotebookClientOptions { BaseUrl = baseUrl }))
    {
        // If HttpClient is not provided, we own and must dispose it.
        if (httpClient == null)
        {
            _ownsHttpClient = true;
        }
    }

    public string BaseUrl { get; }
    public string? Token { get; private set; }
    /// <summary>
    /// True whenever a non-empty token is held, whether or not the server still accepts it.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(Token);

    /// <summary>
    /// Keeps Token and the Authorization header in step: a null or empty token removes the header,
    /// which is what LogoutAsync relies on when it passes an empty string.
    /// </summary>
    public void SetToken(string? token)
    {
        Token = token;
        if (!string.IsNullOrEmpty(Token))
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        else
        {
            _httpClient.DefaultRequestHeaders.Authorization = null;
        }
    }

    /// <summary>
    /// Blank input stores null, which disables re-login. The username is trimmed, but the password
    /// is kept exactly as given.
    /// </summary>
    public void SetCredentials(string username, string password)
    {
        _username = string.IsNullOrWhiteSpace(username) ? null : username.Trim();
        _password = string.IsNullOrWhiteSpace(password) ? null : password;
    }

    /// <summary>
    /// Blocks the calling thread until LoginAsync completes. Every synchronous wrapper below
    /// follows the same pattern.
    /// </summary>
    public AuthResponse Login(string username, string password)
        => LoginAsync(username, password).GetAwaiter().GetResult();

    /// <summary>
    /// With allowAutoRetry false and an /api/auth/ endpoint, a refused login is never retried. A
    /// 4xx response surfaces as NotebookException carrying the status, and
    /// EnsureUserRegisteredAndAuthenticatedAsync depends on that status.
    /// </summary>
    public async Task<AuthResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        var request = new LoginRequest
        {
            Username = username.Trim(),
            Password = password
        };

        var response = await PostJsonAsync<LoginRequest, AuthResponse>("/api/auth/login", request, cancellationToken, allowAutoRetry: false);
        // A successful status without a token still throws below. On success the credentials are
        // stored, so later calls can log in again after a timeout or a 401.
        if (response != null && !string.IsNullOrEmpty(response.Token))
        {
            SetToken(response.Token);
            SetCredentials(username, password);
            _lastActivityTime = DateTimeOffset.UtcNow;
            return response;
        }

        throw new NotebookException("Failed to obtain token from login response.");
    }

    public AuthResponse Register(string username, string password)
        => RegisterAsync(username, password).GetAwaiter().GetResult();

    /// <summary>
    /// Mirrors LoginAsync against the register endpoint, so a successful registration also leaves
    /// the client signed in with stored credentials.
    /// </summary>
    public async Task<AuthResponse> RegisterAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        var request = new RegisterRequest
        {
            Username = username.Trim(),
            Password = password
        };

        var response = await PostJsonAsync<RegisterRequest, AuthResponse>("/api/auth/register", request, cancellationToken, allowAutoRetry: false);
        if (response != null && !string.IsNullOrEmpty(response.Token))
        {
            SetToken(response.Token);
            SetCredentials(username, password);
            _lastActivityTime = DateTimeOffset.UtcNow;
            return response;
        }

        throw new NotebookException("Failed to obtain token from registration response.");
    }

    public NotebookCredentials EnsureUserRegisteredAndAuthenticated(string appName, string? existingPassword = null)
        => EnsureUserRegisteredAndAuthenticatedAsync(appName, existingPassword).GetAwaiter().GetResult();

    /// <summary>
    /// The login is tried first and registration runs only if the server refuses it with a 4xx
    /// status. A network or server error, or a cancellation, is thrown as it is. Example: with no
    /// existingPassword, a new 32-character password is generated, so an account that already
    /// exists with another password fails the login and then attempts to register again.
    /// </summary>
    public async Task<NotebookCredentials> EnsureUserRegisteredAndAuthenticatedAsync(
        string appName, 
        string? existingPassword = null, 
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);

        // The trimmed app name serves as the username for both the login attempt and the
        // registration.
        string username = appName.Trim();
        // A blank existingPassword gives a freshly generated password on each call.
        string passwordToTry = !string.IsNullOrWhiteSpace(existingPassword) 
            ? existingPassword 
            : NotebookPasswordGenerator.GenerateStrongPassword(32);

        // 1. Try logging in using existing/generated credentials
        try
        {
            AuthResponse loginResponse = await LoginAsync(username, passwordToTry, cancellationToken);
            // Returns the password that worked, so a caller can save a generated one and pass it
            // back as existingPassword next time.
            return new NotebookCredentials
            {
                Username = username,
                Password = passwordToTry,
                Token = loginResponse.Token,
                ExpiresAt = loginResponse.ExpiresAt,
                IsNewRegistration = false
            };
        }
        catch (NotebookException ex) when (ex.StatusCode is >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError)
        {
            // 2. Login refused, register a new user
            AuthResponse registerResponse = await RegisterAsync(username, passwordToTry, cancellationToken);
            return new NotebookCredentials
            {
                Username = username,
                Password = passwordToTry,
                Token = registerResponse.Token,
                ExpiresAt = registerResponse.ExpiresAt,
                IsNewRegistration = true
            };
        }
    }

    public UserProfileResponse? GetProfile()
        => GetProfileAsync().GetAwaiter().GetResult();

    public async Task<UserProfileResponse?> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        // The endpoint is under /api/auth/, so ExecuteHttpRequestAsync never logs in again for it
        // even though allowAutoRetry is true; a 401 simply throws.
        return await GetJsonAsync<UserProfileResponse>("/api/auth/me", cancellationToken, allowAutoRetry: true);
    }

    public void Logout()
        => LogoutAsync().GetAwaiter().GetResult();

    /// <summary>
    /// The token is cleared in finally, so the local client is signed out whatever the server
    /// answers. The stored username and password are kept.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await PostAsync("/api/auth/logout", cancellationToken, allowAutoRetry: true);
        }
        catch
        {
            // Ignore network or server errors on logout to allow fast, frictionless logout
        }
        finally
        {
            SetToken(string.Empty);
        }
    }

    public bool OverridePassword(string username, string newPassword)
        => OverridePasswordAsync(username, newPassword).GetAwaiter().GetResult();

    /// <summary>
    /// Any non-success status throws from the shared request path, so true is returned only after a
    /// success. The response body is read as object and discarded.
    /// </summary>
    public async Task<bool> OverridePasswordAsync(string username, string newPassword, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(username);
        ArgumentException.ThrowIfNullOrWhiteSpace(newPassword);

        var request = new OverridePasswordRequest
        {
            Username = username.Trim(),
            NewPassword = newPassword
        };

        await PostJsonAsync<OverridePasswordRequest, object>("/api/auth/override-password", request, cancellationToken, allowAutoRetry: true);
        return true;
    }

    public (bool IsLocalNetwork, string ClientIp) GetNetworkStatus()
        => GetNetworkStatusAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Parses the body directly: a missing isLocalNetwork gives false, and a missing or null
    /// clientIp gives an empty string. A non-boolean isLocalNetwork makes GetBoolean throw.
    /// </summary>
    public async Task<(bool IsLocalNetwork, string ClientIp)> GetNetworkStatusAsync(CancellationToken cancellationToken = default)
    {
        using var response = await GetAsync("/api/auth/network-status", cancellationToken, allowAutoRetry: true);
        string content = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = System.Text.Json.JsonDocument.Parse(content);
        
        bool isLocal = doc.RootElement.TryGetProperty("isLocalNetwork", out var isLocalProp) && isLocalProp.GetBoolean();
        string clientIp = doc.RootElement.TryGetProperty("clientIp", out var ipProp) ? (ipProp.GetString() ?? "") : "";
        
        return (isLocal, clientIp);
    }

    public IReadOnlyList<NoteGroupDto> GetGroups()
        => GetGroupsAsync().GetAwaiter().GetResult();

    /// <summary>
    /// A body that deserializes to null becomes an empty list, so callers never receive null.
    /// </summary>
    public async Task<IReadOnlyList<NoteGroupDto>> GetGroupsAsync(CancellationToken cancellationToken = default)
    {
        var result = await GetJsonAsync<List<NoteGroupDto>>("/api/groups", cancellationToken, allowAutoRetry: true);
        return result ?? new List<NoteGroupDto>();
    }

    public NoteGroupDto? GetGroup(Guid groupId)
        => GetGroupAsync(groupId).GetAwaiter().GetResult();

    public async Task<NoteGroupDto?> GetGroupAsync(Guid groupId, CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync<NoteGroupDto>($"/api/groups/{groupId}", cancellationToken, allowAutoRetry: true);
    }

    public NoteGroupDto CreateGroup(string name, string? description = null)
        => CreateGroupAsync(name, description).GetAwaiter().GetResult();

    /// <summary>
    /// Name and description are trimmed before sending. A null response body throws rather than
    /// returning null.
    /// </summary>
    public async Task<NoteGroupDto> CreateGroupAsync(string name, string? description = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var request = new CreateNoteGroupRequest
        {
            Name = name.Trim(),
            Description = description?.Trim()
        };

        return await PostJsonAsync<CreateNoteGroupRequest, NoteGroupDto>("/api/groups", request, cancellationToken, allowAutoRetry: true)
               ?? throw new NotebookException("Failed to create note group.");
    }

    public NoteGroupDto UpdateGroup(Guid groupId, string name, string? description = null)
        => UpdateGroupAsync(groupId, name, description).GetAwaiter().GetResult();

    /// <summary>
    /// Uses the same trimming and null handling as CreateGroupAsync, sent as a PUT to the group's
    /// URL.
    /// </summary>
    public async Task<NoteGroupDto> UpdateGroupAsync(Guid groupId, string name, string? description = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var request = new UpdateNoteGroupRequest
        {
            Name = name.Trim(),
            Description = description?.Trim()
        };

        return await PutJsonAsync<UpdateNoteGroupRequest, NoteGroupDto>($"/api/groups/{groupId}", request, cancellationToken, allowAutoRetry: true)
               ?? throw new NotebookException($"Failed to update group {groupId}.");
    }

    public bool DeleteGroup(Guid groupId)
        => DeleteGroupAsync(groupId).GetAwaiter().GetResult();

    public async Task<bool> DeleteGroupAsync(Guid groupId, CancellationToken cancellationToken = default)
    {
        using var response = await DeleteAsync($"/api/groups/{groupId}", cancellationToken, allowAutoRetry: true);
        return response.IsSuccessStatusCode;
    }

    public NoteGroupDto EnsureGroupExists(string name, string? description = null)
        => EnsureGroupExistsAsync(name, description).GetAwaiter().GetResult();

    /// <summary>
    /// Lists every group and compares names ignoring case, so "inbox" finds "Inbox". The first
    /// match wins, and a group is created only when none matches.
    /// </summary>
    public async Task<NoteGroupDto> EnsureGroupExistsAsync(string name, string? description = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var allGroups = await GetGroupsAsync(cancellationToken);
        var existing = allGroups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            return existing;
        }

        return await CreateGroupAsync(name, description, cancellationToken);
    }

    public IReadOnlyList<NoteDto> GetNotes(Guid? groupId = null)
        => GetNotesAsync(groupId).GetAwaiter().GetResult();

    public async Task<IReadOnlyList<NoteDto>> GetNotesAsync(Guid? groupId = null, CancellationToken cancellationToken = default)
    {
        // Guid.Empty is treated like null, so GetNotesAsync(Guid.Empty) fetches every note instead
        // of filtering by group.
        string url = groupId.HasValue && groupId.Value != Guid.Empty
            ? $"/api/notes?groupId={groupId.Value}"
            : "/api/notes";

        var result = await GetJsonAsync<List<NoteDto>>(url, cancellationToken, allowAutoRetry: true);
        return result ?? new List<NoteDto>();
    }

    public NoteDto? GetNote(Guid noteId)
        => GetNoteAsync(noteId).GetAwaiter().GetResult();

    public async Task<NoteDto?> GetNoteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync<NoteDto>($"/api/notes/{noteId}", cancellationToken, allowAutoRetry: true);
    }

    public NoteDto CreateNote(CreateNoteRequest request)
        => CreateNoteAsync(request).GetAwaiter().GetResult();

    /// <summary>
    /// The request is sent as given; unlike the group methods, nothing is trimmed here.
    /// </summary>
    public async Task<NoteDto> CreateNoteAsync(CreateNoteRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return await PostJsonAsync<CreateNoteRequest, NoteDto>("/api/notes", request, cancellationToken, allowAutoRetry: true)
               ?? throw new NotebookException("Failed to create note.");
    }

    public NoteDto CreateNote(Guid groupId, string title, string? description = null, bool isMarkdown = true)
        => CreateNoteAsync(groupId, title, description, isMarkdown).GetAwaiter().GetResult();

    /// <summary>
    /// Builds a CreateNoteRequest and delegates to the request overload, passing the title on
    /// without a blank check.
    /// </summary>
    public async Task<NoteDto> CreateNoteAsync(Guid groupId, string title, string? description = null, bool isMarkdown = true, CancellationToken cancellationToken = default)
    {
        var request = new CreateNoteRequest
        {
            GroupId = groupId,
            Title = title,
            Description = description,
            IsMarkdown = isMarkdown
        };
        return await CreateNoteAsync(request, cancellationToken);
    }

    public NoteDto UpdateNote(Guid noteId, UpdateNoteRequest request)
        => UpdateNoteAsync(noteId, request).GetAwaiter().GetResult();

    public async Task<NoteDto> UpdateNoteAsync(Guid noteId, UpdateNoteRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Sends the whole UpdateNoteRequest as a PUT. A null response body throws.
        return await PutJsonAsync<UpdateNoteRequest, NoteDto>($"/api/notes/{noteId}", request, cancellationToken, allowAutoRetry: true)
               ?? throw new NotebookException($"Failed to update note {noteId}.");
    }

    public NoteDto MoveNote(Guid noteId, double positionX, double positionY)
        => MoveNoteAsync(noteId, positionX, positionY).GetAwaiter().GetResult();

    public async Task<NoteDto> MoveNoteAsync(Guid noteId, double positionX, double positionY, CancellationToken cancellationToken = default)
    {
        var request = new MoveNoteRequest
        {
            PositionX = positionX,
            PositionY = positionY
        };
        // Only the two coordinates are sent, to the note's separate move endpoint.
        return await PutJsonAsync<MoveNoteRequest, NoteDto>($"/api/notes/{noteId}/move", request, cancellationToken, allowAutoRetry: true)
               ?? throw new NotebookException($"Failed to move note {noteId}.");
    }

    public bool DeleteNote(Guid noteId)
        => DeleteNoteAsync(noteId).GetAwaiter().GetResult();

    public async Task<bool> DeleteNoteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        using var response = await DeleteAsync($"/api/notes/{noteId}", cancellationToken, allowAutoRetry: true);
        return response.IsSuccessStatusCode;
    }

    public NoteDto SyncPostItNote(string groupName, string title, string description, bool isMarkdown = true)
        => SyncPostItNoteAsync(groupName, title, description, isMarkdown).GetAwaiter().GetResult();

    public async Task<NoteDto> SyncPostItNoteAsync(string groupName, string title, string description, bool isMarkdown = true, CancellationToken cancellationToken = default)
    {
        // Works as an upsert by title inside a named group: the group is found or created, then
        // that group's notes are searched for the title.
        ArgumentException.ThrowIfNullOrWhiteSpace(groupName);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        // 1. Ensure group exists
        var group = await EnsureGroupExistsAsync(groupName, cancellationToken: cancellationToken);

        // 2. Fetch notes in target group to check for title collisions
        var existingNotes = await GetNotesAsync(group.Id, cancellationToken);
        var existingNote = existingNotes.FirstOrDefault(n => string.Equals(n.Title, title, StringComparison.OrdinalIgnoreCase));

        if (existingNote != null)
        {
            // 3. Update instead
            var updateRequest = new UpdateNoteRequest
            {
                GroupId = group.Id,
                Title = title,
                Description = description,
                DateStart = existingNote.DateStart,
                DateEnd = existingNote.DateEnd,
                PositionX = existingNote.PositionX,
                PositionY = existingNote.PositionY,
                IsMarkdown = isMarkdown
            };
            // The update copies the existing note's dates and position so they are kept, while
            // title, description and markdown flag come from this call.
            return await UpdateNoteAsync(existingNote.Id, updateRequest, cancellationToken);
        }
        else
        {
            // 4. Create
            var createRequest = new CreateNoteRequest
            {
                GroupId = group.Id,
                Title = title,
                Description = description,
                IsMarkdown = isMarkdown
            };
            // A new note is created with only the group, title, description and markdown flag set.
            return await CreateNoteAsync(createRequest, cancellationToken);
        }
    }

    public void ClearGroupNotes(Guid groupId)
        => ClearGroupNotesAsync(groupId).GetAwaiter().GetResult();

    /// <summary>
    /// Deletes notes one at a time in list order. A failure throws partway through, leaving earlier
    /// notes deleted and the rest still in place.
    /// </summary>
    public async Task ClearGroupNotesAsync(Guid groupId, CancellationToken cancellationToken = default)
    {
        var notes = await GetNotesAsync(groupId, cancellationToken);
        foreach (var note in notes)
        {
            await DeleteNoteAsync(note.Id, cancellationToken);
        }
    }

    public void ClearGroupNotes(string groupName)
        => ClearGroupNotesAsync(groupName).GetAwaiter().GetResult();

    public async Task ClearGroupNotesAsync(string groupName, CancellationToken cancellationToken = default)
    {
        // Going through EnsureGroupExistsAsync means a missing group is created first and then
        // cleared, although it holds no notes.
        var group = await EnsureGroupExistsAsync(groupName, cancellationToken: cancellationToken);
        await ClearGroupNotesAsync(group.Id, cancellationToken);
    }

    public IReadOnlyList<NoteDto> SearchNotes(string query, Guid? groupId = null)
        => SearchNotesAsync(query, groupId).GetAwaiter().GetResult();

    /// <summary>
    /// Filtering happens on the client: all notes, or the group's notes, are fetched and kept when
    /// the title or description contains the query, ignoring case. A blank query returns an empty
    /// array without sending any request.
    /// </summary>
    public async Task<IReadOnlyList<NoteDto>> SearchNotesAsync(string query, Guid? groupId = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return Array.Empty<NoteDto>();
        }

        var notes = await GetNotesAsync(groupId, cancellationToken);
        return notes.Where(n => 
            n.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            (n.Description != null && n.Description.Contains(query, StringComparison.OrdinalIgnoreCase))
        ).ToList();
    }

    /// <summary>
    /// Disposes the HttpClient only when this instance created it; a supplied or DI-managed client
    /// is left to its owner.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Posts straight through _httpClient rather than ExecuteHttpRequestAsync, so it cannot trigger
    /// its own retry. A failure status or a missing token leaves the old token in place without
    /// throwing; network errors and cancellation propagate to the caller.
    /// </summary>
    private async Task ReAuthenticateAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))
        {
            return;
        }

        var loginRequest = new LoginRequest
        {
            Username = _username,
            Password = _password
        };

        string jsonPayload = JSonHelper.SaveAsJson(loginRequest, JSonHelper.Compact);
        using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        using var response = await _httpClient.PostAsync("/api/auth/login", content, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            string jsonResult = await response.Content.ReadAsStringAsync(cancellationToken);
            var authResponse = JSonHelper.LoadFromJson<AuthResponse>(jsonResult);
            if (authResponse != null && !string.IsNullOrEmpty(authResponse.Token))
            {
                SetToken(authResponse.Token);
                _lastActivityTime = DateTimeOffset.UtcNow;
            }
        }
    }

    /// <summary>
    /// Takes a factory instead of a request so the same call can be sent twice, and each helper's
    /// lambda builds new content on every invocation. Only successful responses are returned, and
    /// the caller must dispose them.
    /// </summary>
    private async Task<HttpResponseMessage> ExecuteHttpRequestAsync(
        Func<Task<HttpResponseMessage>> sendRequestAsync,
        string endpoint,
        bool allowAutoRetry = true,
        CancellationToken cancellationToken = default)
    {
        // 1. Proactive session check (if allowed)
        if (allowAutoRetry && 
            !endpoint.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase) && 
            _lastActivityTime != DateTimeOffset.MinValue && 
            (DateTimeOffset.UtcNow - _lastActivityTime) >= SessionTimeout && 
            !string.IsNullOrEmpty(_username) && 
            !string.IsNullOrEmpty(_password))
        {
            // Reached only with allowAutoRetry set, an endpoint outside /api/auth/, a previous
            // success at least SessionTimeout old, and stored credentials.
            try
            {
                await ReAuthenticateAsync(cancellationToken);
            }
            catch
            {
                // Ignore re-authentication exceptions. We will issue the original request and catch the 401 Unauthorized.
            }
        }

        // 2. Issue the request
        HttpResponseMessage response = await sendRequestAsync();

        if (response.IsSuccessStatusCode)
        {
            // Only successes refresh the activity time, so a run of failures still counts as idle
            // time.
            _lastActivityTime = DateTimeOffset.UtcNow;
            return response;
        }

        // 3. Reactive 401 Unauthorized retry
        if (response.StatusCode == HttpStatusCode.Unauthorized && 
            allowAutoRetry && 
            !endpoint.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase) && 
            !string.IsNullOrEmpty(_username) && 
            !string.IsNullOrEmpty(_password))
        {
            // The retry happens once, for a 401 on an endpoint outside /api/auth/ with stored
            // credentials. The first response is disposed without its body being read.
            response.Dispose(); // Dispose the failed response
            try
            {
                await ReAuthenticateAsync(cancellationToken);
                // If ReAuthenticateAsync obtained no new token, this resend carries the old
                // header, and a second failure is thrown below with its own status.
                HttpResponseMessage retriedResponse = await sendRequestAsync();
                if (retriedResponse.IsSuccessStatusCode)
                {
                    _lastActivityTime = DateTimeOffset.UtcNow;
                    return retriedResponse;
                }
                
                // If retry failed, throw meaningful NotebookException
                using (retriedResponse)
                {
                    string errorContentRetry = await retriedResponse.Content.ReadAsStringAsync(cancellationToken);
                    throw new NotebookException($"Request {endpoint} failed after auto-reauthentication attempt", retriedResponse.StatusCode, errorContentRetry);
                }
            }
            catch (NotebookException)
            {
                // A NotebookException from the failed retry passes through unchanged. Any other
                // error, including cancellation, is wrapped with the endpoint name in its message.
                throw;
            }
            catch (Exception ex)
            {
                throw new NotebookException($"Request {endpoint} failed upon re-authenticating expired session: {ex.Message}", ex);
            }
        }

        // 4. Throw standard exception if request failed and no retry occurred
        using (response)
        {
            // The exception carries the status and error body, so callers such as
            // EnsureUserRegisteredAndAuthenticatedAsync can branch on the status.
            string errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new NotebookException($"Request {endpoint} failed", response.StatusCode, errorContent);
        }
    }

    private async Task<T?> GetJsonAsync<T>(string endpoint, CancellationToken cancellationToken, bool allowAutoRetry = true) where T : class, new()
    {
        // Reads the whole body as text and hands it to JSonHelper. Callers treat a null result
        // either as an empty list or as a failure.
        using var response = await GetAsync(endpoint, cancellationToken, allowAutoRetry);
        string jsonResult = await response.Content.ReadAsStringAsync(cancellationToken);
        return JSonHelper.LoadFromJson<T>(jsonResult);
    }

    private async Task<TResponse?> PostJsonAsync<TRequest, TResponse>(string endpoint, TRequest payload, CancellationToken cancellationToken, bool allowAutoRetry = true) 
        where TResponse : class, new()
    {
        // The payload is serialized once, outside the lambda, so a retry sends the same JSON in a
        // new StringContent.
        string jsonPayload = JSonHelper.SaveAsJson(payload, JSonHelper.Compact);
        using var response = await ExecuteHttpRequestAsync(
            () => _httpClient.PostAsync(endpoint, new StringContent(jsonPayload, Encoding.UTF8, "application/json"), cancellationToken),
            endpoint, allowAutoRetry, cancellationToken);

        string jsonResult = await response.Content.ReadAsStringAsync(cancellationToken);
        return JSonHelper.LoadFromJson<TResponse>(jsonResult);
    }

    private async Task<TResponse?> PutJsonAsync<TRequest, TResponse>(string endpoint, TRequest payload, CancellationToken cancellationToken, bool allowAutoRetry = true) 
        where TResponse : class, new()
    {
        // Follows the same flow as PostJsonAsync, using PUT.
        string jsonPayload = JSonHelper.SaveAsJson(payload, JSonHelper.Compact);
        using var response = await ExecuteHttpRequestAsync(
            () => _httpClient.PutAsync(endpoint, new StringContent(jsonPayload, Encoding.UTF8, "application/json"), cancellationToken),
            endpoint, allowAutoRetry, cancellationToken);

        string jsonResult = await response.Content.ReadAsStringAsync(cancellationToken);
        return JSonHelper.LoadFromJson<TResponse>(jsonResult);
    }

    /// <summary>
    /// Returns the raw successful response, which the caller must dispose.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(string endpoint, CancellationToken cancellationToken, bool allowAutoRetry = true)
    {
        return await ExecuteHttpRequestAsync(
            () => _httpClient.GetAsync(endpoint, cancellationToken),
            endpoint, allowAutoRetry, cancellationToken);
    }

    /// <summary>
    /// Posts with no body. In the code shown, only LogoutAsync calls it.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync(string endpoint, CancellationToken cancellationToken, bool allowAutoRetry = true)
    {
        return await ExecuteHttpRequestAsync(
            () => _httpClient.PostAsync(endpoint, content: null, cancellationToken),
            endpoint, allowAutoRetry, cancellationToken);
    }

    /// <summary>
    /// Returns the raw successful response for the caller to dispose, as GetAsync does.
    /// </summary>
    private async Task<HttpResponseMessage> DeleteAsync(string endpoint, CancellationToken cancellationToken, bool allowAutoRetry = true)
    {
        return await ExecuteHttpRequestAsync(
            () => _httpClient.DeleteAsync(endpoint, cancellationToken),
            endpoint, allowAutoRetry, cancellationToken);
    }
}
