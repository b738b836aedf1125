#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Garsato.Core.Anonymization;
using Garsato.Core.Profiles;
using Garsato.Core.Schema;
using Garsato.Desktop;
using Garsato.Desktop.Services;
using Garsato.Desktop.ViewModels;
using Garsato.Desktop.ViewModels.Explorer;
using Garsato.Desktop.Views;
using Garsato.Engine;
using Garsato.Engine.Masking;
using Garsato.Engine.Planning;
using Garsato.Providers.Abstractions;
using Garsato.Reporting;
using Garsato.Storage;
using Garsato.Storage.Database;
using Garsato.Storage.Settings;
using Garsato.Workflow;
using Velopack;
#nullable enable

namespace Garsato.Desktop.Services
{
    public static class AlwaysEncryptedKeyCheck
    {
        public const string CertificateStoreProvider = "MSSQL_CERTIFICATE_STORE";

        public static KeyReachability Check(string? keyStore, string? keyPath)
        {
            // Only keys held in the certificate store provider can be checked locally; other key
            // stores and a null path are reported as not checked.
            if (!string.Equals(keyStore, CertificateStoreProvider, StringComparison.OrdinalIgnoreCase) || keyPath == null)
            {
                return KeyReachability.NotChecked;
            }

            // A certificate-store key path has the form location/store/thumbprint, e.g.
            // "CurrentUser/My/<thumbprint>"; either slash separates, and any other number of
            // segments is not checked.
            string[] parts = keyPath.Split(new[] { '/', '\\' });
            if (parts.Length != 3
                || !Enum.TryParse(parts[0], true, out StoreLocation location)
                || !Enum.TryParse(parts[1], true, out StoreName storeName))
            {
                return KeyReachability.NotChecked;
            }

            try
            {
                using var store = new X509Store(storeName, location);
                // OpenExistingOnly keeps the check from creating a missing store; a missing or
                // unreadable store throws and is reported as NotFound.
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, parts[2], false);
                try
                {
                    if (found.Count == 0)
                    {
                        return KeyReachability.NotFound;
                    }
                    // A match without a private key cannot decrypt column data, so it is reported
                    // apart from Found.
                    return found.Any(c => c.HasPrivateKey) ? KeyReachability.Found : KeyReachability.NoPrivateKey;
                }
                finally
                {
                    // Find returns new certificate objects each call, so every match is disposed
                    // here even on the early NotFound return.
                    foreach (X509Certificate2 certificate in found)
                    {
                        certificate.Dispose();
                    }
                }
            }
            catch (CryptographicException)
            {
                return KeyReachability.NotFound;
            }
            catch (PlatformNotSupportedException)
            {
                return KeyReachability.NotChecked;
            }
        }

        public static string Describe(KeyReachability reachability) => reachability switch
        {
            KeyReachability.Found => "✓ certificate found on this machine",
            KeyReachability.NoPrivateKey => "certificate found, but without its private key",
            KeyReachability.NotFound => "✗ certificate not found for this user",
            _ => "not checked (not a certificate-store key)",
        };
    }

    public sealed class AppUpdater
    {
        private readonly UpdateManager? _manager;
        private VelopackAsset? _pending;
        private bool _restarting;

        public AppUpdater()
        {
            string? updateUrl = typeof(AppUpdater).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "GarsatoUpdateUrl")?.Value;
            // With no update URL in the assembly metadata, _manager stays null and updates are
            // disabled.
            if (string.IsNullOrWhiteSpace(updateUrl))
            {
                return;
            }

            var manager = new UpdateManager(updateUrl);
            // Outside an installed copy the manager is dropped, so every update method becomes a
            // no-op when running from a build folder.
            _manager = manager.IsInstalled ? manager : null;
        }

        public async Task<string?> DownloadUpdateAsync(IProgress<UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            if (_manager == null)
            {
                return null;
            }

            try
            {
                UpdateInfo? update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
                if (update == null)
                {
                    return null;
                }

                string version = update.TargetFullRelease.Version.ToString();
                // Reports 0% up front so the version is shown before the first download callback
                // arrives.
                progress?.Report(new UpdateDownloadProgress(version, 0));
                await _manager.DownloadUpdatesAsync(
                    update,
                    percent => progress?.Report(new UpdateDownloadProgress(version, percent)),
                    cancellationToken).ConfigureAwait(false);
                // The release is kept only after a complete download, so a failed or cancelled
                // download leaves nothing to apply.
                _pending = update.TargetFullRelease;
                return version;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidOperationException)
            {
                Trace.TraceWarning("Update check failed: " + ex.Message);
                return null;
            }
        }

        public void RestartToUpdate()
        {
            if (_manager != null && _pending != null)
            {
                // Set before applying so that ApplyOnExit, which runs during the shutdown this
                // triggers, does not apply the same release again.
                _restarting = true;
                _manager.ApplyUpdatesAndRestart(_pending);
            }
        }

        public void ApplyOnExit()
        {
            if (_manager != null && _pending != null && !_restarting)
            {
                // Waits for this process to exit, then applies the downloaded release silently
                // without restarting.
                _manager.WaitExitThenApplyUpdates(_pending, true, false, Array.Empty<string>());
            }
        }
    }
}

namespace Garsato.Desktop.Services
{
    public sealed record UpdateDownloadProgress(string Version, int Percent)
    {
    }

    public sealed class FileDialogs : IFileDialogs
    {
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
            return file?.TryGetLocalPath();
        }
    }

    public sealed record PreviewColumn(string Title, string Error, IReadOnlyList<PreviewValue> Values)
    {
    }

    public sealed record PreviewValue(string? Before, string? After, bool Allowlisted)
    {
        public string BeforeText => Before ?? "NULL";
        public string AfterText => (After ?? "NULL") + (Allowlisted ? "  (allowlisted)" : "");
    }

    public static class PreviewService
    {
        public const int Rows = 10;

        public static async Task<IReadOnlyList<PreviewColumn>> PreviewAsync(TableNodeViewModel table, TableProfile tableProfile, string? onlyColumn)
        {
            ArgumentNullException.ThrowIfNull(table);
            ArgumentNullException.ThrowIfNull(tableProfile);

            // With onlyColumn set, only that column (case-insensitive) is previewed, and only if
            // its rule changed; columns missing from the table or without a rule are dropped.
            List<ColumnPlan> columns = tableProfile.Columns
                .Where(c => onlyColumn == null
                    ? c.IsChanged
                    : string.Equals(c.Column, onlyColumn, StringComparison.OrdinalIgnoreCase) && c.IsChanged)
                .Select(c => (Rule: c.Rule, Encryption: c.Encryption, Info: table.Table.FindColumn(c.Column)))
                .Where(c => c.Info != null && c.Rule != null)
                .Select(c => new ColumnPlan(c.Info!, c.Rule!, c.Encryption))
                .ToList();
            if (columns.Count == 0)
            {
                return Array.Empty<PreviewColumn>();
            }

            AppServices services = table.DatabaseNode.Services;

            // Collects every setting the masker may ask for: rule values, encryption keys, IV
            // settings and salt settings; nulls are filtered out below.
            IEnumerable<string?> settingNames = columns.Select(c => c.Rule.ValueFromSetting)
                .Concat(columns.Select(c => c.Encryption?.Key))
                .Concat(columns.Select(c =>
                {
                    ColumnEncryption? encryption = c.Encryption;
                    // ECB uses no IV, so an IV setting is only read for other modes with the IV
                    // kept in a setting.
                    if (encryption == null || encryption.Iv != IvPlacement.Fixed || encryption.Mode == AesMode.Ecb)
                    {
                        return null;
                    }
                    return encryption.IvSetting;
                }))
                .Concat(columns.Select(c =>
                {
                    ColumnEncryption? encryption = c.Encryption;
                    if (encryption == null || !encryption.Salted)
                    {
                        return null;
                    }
                    return encryption.SaltSetting;
                }));

            var settings = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // Names are de-duplicated case-insensitively so each setting is read once, matching
            // the dictionary's comparer.
            foreach (string name in settingNames.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                settings[name] = await services.Settings.GetAsync(KnownSettings.Resolve(name), CancellationToken.None);
            }

            var step = new AnonymizeStep(table.Table, tableProfile, columns, null);
            // A fresh random key per preview, so previewed values are not the values a real run
            // with its own key would produce.
            MaskingKey key = MaskingKey.Generate();
            string? locale = await services.Settings.GetAsync(KnownSettings.DefaultLocale, CancellationToken.None);
            // Settings not loaded above resolve to null through GetValueOrDefault.
            var masker = new StepMasker(step, key, NameDictionary.ForLocale(locale), null, null, n => settings.GetValueOrDefault(n));

            ServerConnection connection = await services.ConnectAsync(table.DatabaseNode.ServerNode.Name, CancellationToken.None)
                ?? throw new InvalidOperationException("Server not registered.");

            var rows = new List<object[]>();
            // Reads at most Rows rows, only the columns and ordering the masker needs.
            await foreach (object[] row in services.Providers.Resolve(connection.Server).ReadRowsAsync(
                connection, table.DatabaseNode.Name, table.Table.Name, masker.ReadColumns, masker.OrderBy, Rows, CancellationToken.None))
            {
                rows.Add(row);
            }

            MaskedRows masked = masker.Mask(rows);
            var result = new List<PreviewColumn>();
            for (int c = 0; c < columns.Count; c++)
            {
                ColumnPlan plan = columns[c];
                // Source values are located by name in the read row, while masked values, errors
                // and descriptions use the plan position c.
                int index = masker.IndexOf(plan.Column.Name);
                // Copied so the row lambda captures this iteration's position rather than the loop
                // variable.
                int column = c;
                result.Add(new PreviewColumn(
                    $"{plan.Column.Name} · {plan.Rule.Type}{(plan.Encryption == null ? "" : " · encrypted")}",
                    masked.Errors[c].Item2,
                    [.. rows.Select((r, i) => new PreviewValue(
                        Describe(masker, column, r[index]),
                        Describe(masker, column, masked.NewValues[i][column]),
                        masked.Allowlisted[i]))]));
            }
            return result;
        }

        private static string? Describe(StepMasker masker, int column, object? value)
        {
            // Encrypted values that cannot be decrypted with the available settings show as a
            // marker instead of failing the whole preview.
            try
            {
                return masker.Describe(column, value);
            }
            catch (InvalidOperationException)
            {
                return "(cannot decrypt)";
            }
        }
    }
}

namespace Garsato.Desktop.ViewModels.Explorer
{
    public sealed class PlaceholderNodeViewModel : TreeNodeViewModel
    {
        public PlaceholderNodeViewModel(string text) : base(text, false)
        {
        }

        protected override Task<IReadOnlyList<TreeNodeViewModel>> LoadChildrenAsync()
            => Task.FromResult<IReadOnlyList<TreeNodeViewModel>>(Array.Empty<TreeNodeViewModel>());
    }
}
