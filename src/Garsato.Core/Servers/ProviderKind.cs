/*
 * Lists two database provider kinds, each fixed to an explicit integer value.
 */
namespace Garsato.Core.Servers;

public enum ProviderKind
{
    SqlServer  = 0,
    PostgreSql = 1
}
