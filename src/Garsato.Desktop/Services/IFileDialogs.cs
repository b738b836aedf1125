namespace Garsato.Desktop.Services;

using Garsato.Desktop.ViewModels;

/// <summary>File open/save pickers. Backed by the active window — not injectable into core.</summary>
public interface IFileDialogs
{
    /// <summary>
    /// fileTypeName labels the picker filter, and pattern defines which files that filter matches.
    /// </summary>
    Task<string> OpenAsync(string title, string fileTypeName, string pattern);

    Task<string> SaveAsync(string title, string suggestedName, string fileTypeName, string pattern);

    /// <summary>
    /// confirmText labels the affirmative button, and the returned bool carries the user's choice.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText);

    /// <summary>Opens the server editor; on Save the new metadata is persisted and applied immediately.</summary>
    Task EditServerAsync(ServerDetailViewModel server);

    /// <summary>Explains the anonymization process and GDPR, offers generation paths.</summary>
    Task ShowProfileHelpAsync();
}
