/*
 * Backs the add/edit server form. The constructor seeds the fields from an existing definition or
 * from defaults. Host and environment-label changes recompute the production-guard warning in the
 * background. TryBuild checks and converts the text fields into a ServerDefinition that both the
 * test and save commands use. Save checks the guard again, registers or updates the server and its
 * password, and clears the password field. It then reloads the shell's server list and raises
 * CloseRequested.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core.Servers;
using Garsato.Providers.Abstractions;
using Garsato.Storage.Servers;
using Garsato.Workflow;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The add/edit server form: plain fields, a test-connection button and the
/// production guard applied as a warning. Secrets go out through the server
/// registry only and are never echoed back.
/// </summary>
public sealed partial class ServerDetailViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly MainWindowViewModel _shell;
    /// <summary>
    /// Null means the form adds a new server; otherwise it switches the title, the password hint,
    /// the test's password fallback and Save's update path.
    /// </summary>
    private readonly RegisteredServer? _existing;

    [ObservableProperty] public partial string Name { get; set; }

    [ObservableProperty] public partial ProviderKind Provider { get; set; }

    [ObservableProperty]
    public partial string Host { get; set; }

    /// <summary>
    /// Kept as text so an empty field can mean no port; TryBuild parses and range-checks it.
    /// </summary>
    [ObservableProperty] public partial string Port { get; set; }

    [ObservableProperty] public partial string DefaultDatabase { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesPassword))]
    public partial AuthenticationType AuthType { get; set; }

    [ObservableProperty] public partial string UserName { get; set; }

    /// <summary>
    /// Never seeded from the stored server, so it stays empty unless the user types a new password.
    /// </summary>
    [ObservableProperty] public partial string Password { get; set; } = "";

    [ObservableProperty] public partial EnvironmentLabel EnvironmentLabel { get; set; }

    [ObservableProperty] public partial bool TrustServerCertificate { get; set; }

    /// <summary>
    /// The production guard warning for the current fields; null when clear.
    /// </summary>
    [ObservableProperty] public partial string? GuardWarning { get; set; }

    [ObservableProperty] public partial string StatusText { get; set; }

    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>Raised when the form closes (saved or cancelled).</summary>
    public event System.EventHandler? CloseRequested;

    /// <summary>The provider choices the picker offers.</summary>
    public IReadOnlyList<ProviderKind> Providers { get; } = System.Enum.GetValues<ProviderKind>();

    /// <summary>The authentication choices the picker offers.</summary>
    public IReadOnlyList<AuthenticationType> AuthTypes { get; } = System.Enum.GetValues<AuthenticationType>();

    /// <summary>The environment label choices the picker offers.</summary>
    public IReadOnlyList<EnvironmentLabel> EnvironmentLabels { get; } = System.Enum.GetValues<EnvironmentLabel>();

    /// <summary>Whether the authentication type takes a password at all.</summary>
    public bool UsesPassword => AuthType == AuthenticationType.SqlLogin;

    /// <summary>The form title, naming the server when editing.</summary>
    public string Title => _existing == null ? "Add server" : "Edit server " + _existing.Name;

    /// <summary>The hint shown by the password field.</summary>
    public string PasswordHint => _existing?.Definition.SecretRef == null
        ? "Stored in OS secure storage, never in files."
        : "A password is stored in secure storage. Leave empty to keep it.";

    public ServerDetailViewModel(AppServices services, MainWindowViewModel shell, RegisteredServer? existing)
    {
        _services = services;
        _shell = shell;
        _existing = existing;

        // When adding, def is null and each field falls back to its default, e.g. Host "localhost"
        // and an empty Port.
        var def = existing?.Definition;
        Name = def?.Name ?? "";
        Provider = def?.Provider ?? ProviderKind.SqlServer;
        Host = def?.Host ?? "localhost";
        Port = def?.Port?.ToString(CultureInfo.InvariantCulture) ?? "";
        DefaultDatabase = def?.DefaultDatabase ?? "";
        AuthType = def?.AuthType ?? AuthenticationType.SqlLogin;
        UserName = def?.UserName ?? "";
        EnvironmentLabel = def?.EnvironmentLabel ?? EnvironmentLabel.Development;
        TrustServerCertificate = def?.TrustServerCertificate ?? false;

        // Not awaited, so GuardWarning appears once the guard loads; the property setters above
        // may already have started checks before every field was seeded.
        _ = UpdateGuardAsync();
    }

    /// <summary>
    /// Name and Provider also go into the guard probe, but the warning only refreshes when Host or
    /// EnvironmentLabel changes.
    /// </summary>
    partial void OnHostChanged(string value)
    {
        _ = UpdateGuardAsync();
    }

    partial void OnEnvironmentLabelChanged(EnvironmentLabel value)
    {
        _ = UpdateGuardAsync();
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        // An invalid form reports the TryBuild message and returns before IsBusy is set.
        if (!TryBuild(out ServerDefinition? definition, out string? error))
        {
            StatusText = error!;
            return;
        }

        IsBusy = true;
        StatusText = "Connecting…";
        try
        {
            // A test uses the password in the field, or the stored one when editing.
            string? password = Password.Length > 0
                ? Password
                : _existing == null ? null : (await _services.Servers.ResolveAsync(_existing.Name))?.Password;
            // The password may be null here: adding with an empty field, or no stored secret to
            // resolve.
            var connection = new ServerConnection { Server = definition!, Password = password };

            // Resolve picks the provider implementation for this definition, which performs the
            // actual connection test.
            ConnectionTestResult result = await _services.Providers
                .Resolve(definition!)
                .TestServerConnectionAsync(connection);

            // For example, success shows "Connected: " plus the reported server version, and
            // failure shows the provider's error message.
            StatusText = result.Success ? "Connected: " + result.ServerVersion : "Connection failed: " + result.ErrorMessage;
        }
        finally
        {
            // Runs even when the test throws, so the form never stays busy.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!TryBuild(out ServerDefinition? definition, out string? error))
        {
            StatusText = error!;
            return;
        }

        // A blocked server must stop here rather than be saved and fail later.
        var guard = await _services.GetProductionGuardAsync();
        // Returns null when the guard allows the server, otherwise the reason it is blocked.
        string? why = AppServices.WhyServerBlocked(definition!, guard);
        if (why != null)
        {
            StatusText = "Not saved: " + why;
            return;
        }

        try
        {
            // Password is empty when editing means "keep what is stored".
            RegisteredServer saved;
            if (_existing == null)
            {
                // A new server gets a password only for SQL login with a non-empty field;
                // otherwise no secret is stored.
                saved = await _services.Servers.RegisterAsync(definition!, UsesPassword && Password.Length > 0 ? Password : null);
            }
            else
            {
                // The definition is updated first, and its returned record supplies the Id used
                // for the password changes below.
                saved = await _services.Servers.UpdateAsync(_existing.Id, definition!);
                if (!UsesPassword)
                {
                    // Switching away from SQL login removes any stored password.
                    await _services.Servers.SetPasswordAsync(saved.Id, null);
                }
                else if (Password.Length > 0)
                {
                    await _services.Servers.SetPasswordAsync(saved.Id, Password);
                }
            }

            // Cleared before reloading and closing so the typed secret does not stay in the form.
            Password = "";
            // Passes the saved Id so the shell can select this server after reloading.
            await _shell.ReloadServersAsync(saved.Id);
            CloseRequested?.Invoke(this, System.EventArgs.Empty);
        }
        catch (System.Exception ex) when (ex is Garsato.Storage.Servers.ServerAlreadyExistsException or System.ArgumentException
            or Garsato.Storage.Secrets.SecretStoreUnavailableException)
        {
            StatusText = ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(this, System.EventArgs.Empty);
    }

    private async Task UpdateGuardAsync()
    {
        // The guard only needs identity, provider, host and label, so the other fields are left
        // out of the probe.
        var probe = new ServerDefinition
        {
            Name = Name,
            Provider = Provider,
            Host = Host ?? "",
            EnvironmentLabel = EnvironmentLabel,
        };
        var guard = await _services.GetProductionGuardAsync();
        GuardWarning = AppServices.WhyServerBlocked(probe, guard);
    }

    private bool TryBuild(out ServerDefinition? definition, out string? error)
    {
        definition = null;
        int? port = null;
        // A blank Port means no port at all.
        if (!string.IsNullOrWhiteSpace(Port))
        {
            // NumberStyles.None accepts digits only, so "1433" passes while "+1433", " 1433" or
            // "1,433" fail; "0" and "70000" parse but fall outside the range.
            if (!int.TryParse(Port, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                || parsed is < 1 or > 65535)
            {
                error = "Port must be a number between 1 and 65535.";
                return false;
            }

            port = parsed;
        }

        // Port is checked first, so a bad port is reported even when the name or host is also
        // missing.
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Host))
        {
            error = "Name and host are required.";
            return false;
        }

        if (UsesPassword && string.IsNullOrWhiteSpace(UserName))
        {
            error = "A user name is required for user/password authentication.";
            return false;
        }

        // Values are trimmed, a blank database becomes null, and the user name is kept only for
        // SQL login.
        definition = new ServerDefinition
        {
            Name = Name.Trim(),
            Provider = Provider,
            Host = Host.Trim(),
            Port = port,
            DefaultDatabase = string.IsNullOrWhiteSpace(DefaultDatabase) ? null : DefaultDatabase.Trim(),
            AuthType = AuthType,
            UserName = UsesPassword ? UserName.Trim() : null,
            EnvironmentLabel = EnvironmentLabel,
            TrustServerCertificate = TrustServerCertificate,
        };
        error = null;
        return true;
    }
}
