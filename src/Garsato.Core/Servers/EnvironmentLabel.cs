namespace Garsato.Core.Servers;

/// <summary>What a server is used for; production servers are guarded.</summary>
public enum EnvironmentLabel
{
    Development,
    Production,
}
