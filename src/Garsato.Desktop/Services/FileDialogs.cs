/*
 * Wraps Avalonia's storage pickers and the app's modal windows behind IFileDialogs, all tied to
 * the one TopLevel given at construction. The three modal methods need that TopLevel to be a
 * Window and otherwise return at once. The two file pickers work from any TopLevel's
 * StorageProvider and hand back only local file-system paths.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Garsato.Desktop.ViewModels;
using Garsato.Desktop.Views;

namespace Garsato.Desktop.Services;

public sealed class FileDialogs : IFileDialogs
{
    /// <summary>
    /// Owns every picker and dialog opened here; when it is not a Window, the three modal methods
    /// become no-ops.
    /// </summary>
    private readonly TopLevel _window;

    public FileDialogs(TopLevel window)
    {
        _window = window;
    }

    public async Task<bool> ConfirmAsync(string title, string message, string confirmText)
    {
        // Dialogs need an owning Window; any other TopLevel gets a cancelled confirm (false)
        // or a no-op.
        if (_window is not Window owner)
        {
            return false;
        }
        // ShowDialog yields null when the window closes with no result, and the ?? turns that into
        // false, so only an explicit confirm returns true.
        return await new ConfirmWindow(title, message, confirmText).ShowDialog<bool?>(owner) ?? false;
    }

    public Task EditServerAsync(ServerDetailViewModel server)
    {
        if (_window is not Window owner)
        {
            return Task.CompletedTask;
        }
        return new ServerEditorWindow(server).ShowDialog(owner);
    }

    public Task ShowProfileHelpAsync()
    {
        if (_window is not Window owner)
        {
            return Task.CompletedTask;
        }
        return new ProfileHelpWindow().ShowDialog(owner);
    }

    public async Task<string?> OpenAsync(string title, string fileTypeName, string pattern)
    {
        IReadOnlyList<IStorageFile> files = await _window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(fileTypeName) { Patterns = [pattern] }],
        });
        // Returns null when the picker is cancelled or the chosen file has no local
        // file-system path.
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    public async Task<string?> SaveAsync(string title, string suggestedName, string fileTypeName, string pattern)
    {
        IStorageFile? file = await _window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            FileTypeChoices = [new FilePickerFileType(fileTypeName) { Patterns = [pattern] }],
        });
        // Null on cancel, or when the chosen file has no local path, the same as OpenAsync.
        return file?.TryGetLocalPath();
    }
}
