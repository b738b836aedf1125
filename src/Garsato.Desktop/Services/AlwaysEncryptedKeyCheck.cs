/*
 * Checks whether the certificate behind an Always Encrypted column master key can be opened from
 * the current user's certificate store, and turns the outcome into a short status text. Check only
 * looks at keys whose store provider is the certificate-store name and whose path splits into
 * exactly three parts: store location, store name and thumbprint. Anything else is reported as not
 * checked, and Describe maps each result to the text shown.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garsato.Desktop.Services;

public static class AlwaysEncryptedKeyCheck
{
    public const string CertificateStoreProvider = "MSSQL_CERTIFICATE_STORE";

    public static KeyReachability Check(string? keyStore, string? keyPath)
    {
        if (!string.Equals(keyStore, CertificateStoreProvider, StringComparison.OrdinalIgnoreCase) || keyPath == null)
        {
            return KeyReachability.NotChecked;
        }

        // A path such as CurrentUser/My/thumbprint may use either slash, and the location and
        // store names are parsed ignoring case.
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
            // OpenExistingOnly makes a missing store throw CryptographicException instead of
            // creating it, so a missing store is reported as not found.
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, parts[2], false);
            try
            {
                if (found.Count == 0)
                {
                    return KeyReachability.NotFound;
                }
                return found.Any(c => c.HasPrivateKey) ? KeyReachability.Found : KeyReachability.NoPrivateKey;
            }
            finally
            {
                // Each certificate that Find returned is disposed here, including when a result
                // was already returned above.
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
            // Where the platform does not support these certificate stores, the key counts as not
            // checked.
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
