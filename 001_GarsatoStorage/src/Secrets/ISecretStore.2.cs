using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Garsato.Storage.Secrets;

/// <summary>
/// Contract for storing secrets by key; Get yields null when absent, Delete reports whether
/// something was removed.
/// </summary>
public interface ISecretStore
{
  Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
  Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
  Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default);
}
