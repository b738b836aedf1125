namespace Garsato.Core.Servers;

/// <summary>How Garsato signs in to a server.</summary>
public enum AuthenticationType
{
    /// <summary>A user name with a password from the secret store.</summary>
    SqlLogin,

    /// <summary>The operating system account.</summary>
    Integrated,
}
