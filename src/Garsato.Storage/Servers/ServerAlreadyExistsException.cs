namespace Garsato.Storage.Servers;

/// <summary>Raised when a server is registered under a name that is already in use.</summary>
public sealed class ServerAlreadyExistsException : Exception
{
    /// <summary>
    /// The name is placed in the message verbatim, in single quotes.
    /// </summary>
    public ServerAlreadyExistsException(string name)
        : base($"A server named '{name}' is already registered.")
    {
    }
}
