/*
 * Two workspace key modes. PerRun is zero, so an unassigned KeyMode is PerRun.
 */
namespace Garsato.Core.Workspaces;

public enum KeyMode
{
    PerRun  = 0,
    Stored  = 1
}
