using System.Diagnostics;
using System.Text.Json;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Garsato.Storage.Secrets;

/// <summary>
/// Thrown when the working OS secure storage is not there — the user can keep every secret in environment
/// variables instead (<see cref="EnvironmentOnlySecretStore"/>).
/// </summary>
public sealed class SecretStoreUnavailableException(string message, Exception? innerException = null)
    : Exception(message, innerException);

/// <summary>
/// The OS secure storage: Windows DPAPI, macOS Keychain and Linux Secret Service, through
/// Microsoft.Identity.Client.Extensions.Msal.
/// </summary>
/// <remarks>
/// <para>The whole key/value map lives in one JSON document inside one MSAL storage: a single
/// <c>garsato-secrets.bin</c> plus its lock file, under <see cref="AppPaths.SecretsDirectory"/>.</para>
/// <para>Every operation read-modify-writes that document under a per-process semaphore for the in-process
/// case and an exclusive lock file across processes. Where no OS storage works at all, <see cref="Verify"/>
/// reports the store unavailable, so the caller can fall back to <see cref="EnvironmentOnlySecretStore"/>.</para>
/// </remarks>
public sealed class OsSecretStore : ISecretStore
{
    private const string VaultFileName = "garsato-secrets.bin";
    private const string LockFileName = "garsato-secrets.lock";
    /// <summary>
    /// Together with LockRetryCount this bounds the wait: 100 retries × 50 ms ≈ 5 s before the
    /// IOException surfaces.
    /// </summary>
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>One attempt per <see cref="LockRetryDelay"/>, so the wait for a secret write is bounded at ~5 s — worth showing as an error beyond that.</summary>
    private const int LockRetryCount = 100;

    private readonly Microsoft.Identity.Client.Extensions.Msal.Storage _storage;
    private readonly string _lockPath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary><paramref name="directory"/> defaults to <see cref="AppPaths.SecretsDirectory"/>.</summary>
    public OsSecretStore(
        string? directory = null,
        string keychainService = "Garsato",
        string keyringSchema = "org.garsato.secrets")
    {
        var folder = directory ?? AppPaths.SecretsDirectory;
        // The folder has to exist before MSAL places the vault file and before the lock file is
        // opened in it.
        Directory.CreateDirectory(folder);
        _lockPath = Path.Combine(folder, LockFileName);

        var properties = new StorageCreationPropertiesBuilder(VaultFileName, folder)
            .WithMacKeyChain(keychainService, "secrets")
            .WithLinuxKeyring(
                keyringSchema,
                "default",
                "Garsato secrets",
                new KeyValuePair<string, string>("application", "Garsato"),
                new KeyValuePair<string, string>("vault", Path.GetFileName(Path.GetFullPath(folder))))
            .Build();
        // Tracing is switched off so the storage layer writes nothing about the vault to any trace
        // listener.
        _storage = Microsoft.Identity.Client.Extensions.Msal.Storage.Create(properties, new TraceSource("Garsato.Secrets", SourceLevels.Off));
    }

    /// <summary>
    /// Round-trips a trivial document through the OS storage; throws <see cref="SecretStoreUnavailableException"/>
    /// when the storage cannot be used at all, so startup can fall back to <see cref="EnvironmentOnlySecretStore"/>.
    /// </summary>
    public void Verify()
    {
        try
        {
            // A failure of any kind means the platform storage cannot be used, so each is
            // rewrapped into the one exception startup checks for.
            _storage.VerifyPersistence();
        }
        catch (Exception ex)
        {
            throw Unavailable(ex);
        }
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        // Reads take the lock too, so a read never lands in the middle of another process's write.
        var vault = await WithLockAsync(Read, cancellationToken).ConfigureAwait(false);
        return vault.TryGetValue(key, out var value) ? value : null;
    }

    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        ArgumentNullException.ThrowIfNull(value);
        return WithLockAsync(() =>
        {
            // The read happens inside the lock; reading outside it would let two writers each drop
            // the other's key.
            var vault = Read();
            vault[key] = value;
            Write(vault);
            return true;
        }, cancellationToken);
    }

    public Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        SecretKeys.Validate(key);
        return WithLockAsync(() =>
        {
            var vault = Read();
            // An absent key returns before Write, so a no-op delete never rewrites the vault.
            if (!vault.Remove(key))
            {
                return false;
            }

            Write(vault);
            return true;
        }, cancellationToken);
    }

    /// <summary>Reads the whole vault; empty when nothing has been stored yet (a fresh machine, a cleared store).</summary>
    private Dictionary<string, string> Read()
    {
        byte[] bytes;
        try
        {
            bytes = _storage.ReadData();
        }
        catch (Exception ex)
        {
            throw Unavailable(ex);
        }

        // A vault that was never written reads back as null or zero bytes; both are treated as
        // empty rather than as corrupt.
        if (bytes is null || bytes.Length == 0)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }

        var vault = JsonSerializer.Deserialize<Dictionary<string, string>>(bytes);
        // The deserialized dictionary is rebuilt with ordinal comparison, so key lookups stay
        // case-sensitive whatever comparer the deserializer used; a JSON "null" document becomes
        // empty.
        return vault is null ? new Dictionary<string, string>(StringComparer.Ordinal) : new Dictionary<string, string>(vault, StringComparer.Ordinal);
    }

    private void Write(Dictionary<string, string> vault)
    {
        try
        {
            _storage.WriteData(JsonSerializer.SerializeToUtf8Bytes(vault));
        }
        catch (Exception ex)
        {
            throw Unavailable(ex);
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> with exclusive access: first behind the per-process semaphore, then with an
    /// exclusive hold on the store's lock file (opened with no sharing and deleted when closed), so a second
    /// process cannot read and write back the vault while the first is mid read-modify-write. A held lock file is
    /// retried every <see cref="LockRetryDelay"/>, up to <see cref="LockRetryCount"/> times, before the
    /// <see cref="IOException"/> is let through.
    /// </summary>
    private async Task<T> WithLockAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        // The semaphore is taken first so that threads in the same process queue on it instead of
        // spinning on the lock file.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                FileStream? lockFile = null;
                try
                {
                    // FileShare.None makes the open itself the cross-process lock; DeleteOnClose
                    // removes the file when it is released, so no stale lock is left behind by a
                    // normal close.
                    lockFile = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
                }
                catch (IOException) when (attempt < LockRetryCount)
                {
                    // Another process holds it; they finish their one read-modify-write and take themselves off it.
                    await Task.Delay(LockRetryDelay, cancellationToken).ConfigureAwait(false);
                    // After LockRetryCount failed attempts the filter no longer matches and the
                    // IOException propagates to the caller.
                    continue;
                }

                using (lockFile)
                {
                    return action();
                }
            }
        }
        finally
        {
            // Release stays in the finally block so that an exception from the action or a
            // cancelled delay still frees the gate.
            _gate.Release();
        }
    }

    private static SecretStoreUnavailableException Unavailable(Exception inner) => new(
        "The OS secure storage is not available (Windows DPAPI, macOS Keychain or Linux Secret Service). " +
        "On headless machines provide secrets through GARSATO_* environment variables. " +
        $"Details: {inner.Message}",
        inner);
}
