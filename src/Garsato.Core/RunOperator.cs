using System.Runtime.InteropServices;

namespace Garsato.Core;

/// <summary>
/// Who and where a run happened. Recorded in the manifest so that two members of a team
/// can tell results apart when they disagree.
/// </summary>
/// <param name="Account">
/// <c>DOMAIN\user</c> on Windows. The OS account, not a chosen name.
/// </param>
/// <param name="MachineName">The name of this computer.</param>
public sealed record RunOperator(string Account, string MachineName, string OperatingSystem)
{
    public static RunOperator Current() => new(
        Account: System.OperatingSystem.IsWindows()
            ? Environment.UserDomainName + "\\" + Environment.UserName
            : Environment.UserName,
        MachineName: Environment.MachineName,
        OperatingSystem: RuntimeInformation.OSDescription);
}
