using Galvaza.Shared.Notebook.Models;

namespace Galvaza.Shared.Notebook;

public interface INotebookClient : IDisposable
{
    string BaseUrl { get; }
    string? Token { get; }
    bool IsAuthenticated { get; }

    void SetToken(string? token);
    void SetCredentials(string username, string password);

    AuthResponse Login(string username, string password);
    Task<AuthResponse> LoginAsync(string username, string password, CancellationToken cancellationToken = default);
    AuthResponse Register(string username, string password);
    Task<AuthResponse> RegisterAsync(string username, string password, CancellationToken cancellationToken = default);
    NotebookCredentials EnsureUserRegisteredAndAuthenticated(string appName, string? existingPassword = null);
    Task<NotebookCredentials> EnsureUserRegisteredAndAuthenticatedAsync(string appName, string? existingPassword = null, CancellationToken cancellationToken = default);
    UserProfileResponse? GetProfile();
    Task<UserProfileResponse?> GetProfileAsync(CancellationToken cancellationToken = default);
    void Logout();
    Task LogoutAsync(CancellationToken cancellationToken = default);
    bool OverridePassword(string username, string newPassword);
    Task<bool> OverridePasswordAsync(string username, string newPassword, CancellationToken cancellationToken = default);
    (bool IsLocalNetwork, string ClientIp) GetNetworkStatus();
    Task<(bool IsLocalNetwork, string ClientIp)> GetNetworkStatusAsync(CancellationToken cancellationToken = default);

    IReadOnlyList<NoteGroupDto> GetGroups();
    Task<IReadOnlyList<NoteGroupDto>> GetGroupsAsync(CancellationToken cancellationToken = default);
    NoteGroupDto? GetGroup(Guid groupId);
    Task<NoteGroupDto?> GetGroupAsync(Guid groupId, CancellationToken cancellationToken = default);
    NoteGroupDto CreateGroup(string name, string? description = null);
    Task<NoteGroupDto> CreateGroupAsync(string name, string? description = null, CancellationToken cancellationToken = default);
    NoteGroupDto UpdateGroup(Guid groupId, string name, string? description = null);
    Task<NoteGroupDto> UpdateGroupAsync(Guid groupId, string name, string? description = null, CancellationToken cancellationToken = default);
    bool DeleteGroup(Guid groupId);
    Task<bool> DeleteGroupAsync(Guid groupId, CancellationToken cancellationToken = default);
    NoteGroupDto EnsureGroupExists(string name, string? description = null);
    Task<NoteGroupDto> EnsureGroupExistsAsync(string name, string? description = null, CancellationToken cancellationToken = default);

    IReadOnlyList<NoteDto> GetNotes(Guid? groupId = null);
    Task<IReadOnlyList<NoteDto>> GetNotesAsync(Guid? groupId = null, CancellationToken cancellationToken = default);
    NoteDto? GetNote(Guid noteId);
    Task<NoteDto?> GetNoteAsync(Guid noteId, CancellationToken cancellationToken = default);
    NoteDto CreateNote(CreateNoteRequest request);
    Task<NoteDto> CreateNoteAsync(CreateNoteRequest request, CancellationToken cancellationToken = default);
    NoteDto CreateNote(Guid groupId, string title, string? description = null, bool isMarkdown = true);
    Task<NoteDto> CreateNoteAsync(Guid groupId, string title, string? description = null, bool isMarkdown = true, CancellationToken cancellationToken = default);
    NoteDto UpdateNote(Guid noteId, UpdateNoteRequest request);
    Task<NoteDto> UpdateNoteAsync(Guid noteId, UpdateNoteRequest request, CancellationToken cancellationToken = default);
    NoteDto MoveNote(Guid noteId, double positionX, double positionY);
    Task<NoteDto> MoveNoteAsync(Guid noteId, double positionX, double positionY, CancellationToken cancellationToken = default);
    bool DeleteNote(Guid noteId);
    Task<bool> DeleteNoteAsync(Guid noteId, CancellationToken cancellationToken = default);
    NoteDto SyncPostItNote(string groupName, string title, string description, bool isMarkdown = true);
    Task<NoteDto> SyncPostItNoteAsync(string groupName, string title, string description, bool isMarkdown = true, CancellationToken cancellationToken = default);
    void ClearGroupNotes(Guid groupId);
    Task ClearGroupNotesAsync(Guid groupId, CancellationToken cancellationToken = default);
    void ClearGroupNotes(string groupName);
    Task ClearGroupNotesAsync(string groupName, CancellationToken cancellationToken = default);
    IReadOnlyList<NoteDto> SearchNotes(string query, Guid? groupId = null);
    Task<IReadOnlyList<NoteDto>> SearchNotesAsync(string query, Guid? groupId = null, CancellationToken cancellationToken = default);
}
