/*
 * Backs a settings panel for one registered server. Edit opens the detail form in the shell's
 * dialog. Remove needs two clicks: the first only arms it, and the second deletes the server,
 * reloads the list and returns to the start view.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Storage.Servers;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The server settings panel: edit or remove one registered server. Removing
/// takes a second click to confirm.
/// </summary>
public sealed partial class ServerSettingsViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly MainWindowViewModel _shell;
    private readonly RegisteredServer _server;
    /// <summary>
    /// Set by the first Remove click and never reset, so every later click removes the server.
    /// </summary>
    private bool _confirmRemove;

    public string Name => _server.Name;

    [ObservableProperty] public partial string RemoveText { get; set; }

    public ServerSettingsViewModel(AppServices services, MainWindowViewModel shell, RegisteredServer server)
    {
        _services = services;
        _shell = shell;
        _server = server;
        RemoveText = "Remove";
    }

    [RelayCommand]
    private Task EditAsync()
    {
        // Passing the server puts the form into edit mode, with the stored definition seeded into
        // its fields.
        return _shell.Dialogs.EditServerAsync(new ServerDetailViewModel(_services, _shell, _server));
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        if (!_confirmRemove)
        {
            _confirmRemove = true;
            RemoveText = "Click again to remove";
            return;
        }

        await _services.Servers.RemoveAsync(_server.Id);
        // Null leaves no server to select, since this one was just removed.
        await _shell.ReloadServersAsync(null);
        _shell.ShowStart();
    }
}
