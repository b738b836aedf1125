using System;
using System.IO;
using System.Reflection;

namespace Garsato.Core;

public static class GarsatoInfo
{
    public const string ProductName = "Garsato";

    public static string EulaPath => Path.Combine(AppContext.BaseDirectory, "EULA.txt");

    public static string ThirdPartyNoticesPath => Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

    private static string ReadVersion()
    {
        var attr = typeof(GarsatoInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        var v = attr?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(v)) return "0.0.0";
        // Drops any build metadata after '+', so "1.4.2+abc" becomes "1.4.2"; a missing or blank
        // attribute yields "0.0.0".
        var plus = v.IndexOf('+', StringComparison.Ordinal);
        return plus >= 0 ? v[..plus] : v;
    }

    public static string Version { get; } = ReadVersion();

    /// <summary>
    /// Empty when the attribute is absent.
    /// </summary>
    public static string Copyright { get; } =
        typeof(GarsatoInfo).Assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
}
