/*
 * Holds setting definitions, each a name, a sensitivity flag and an optional default kept as text.
 * KnownSettings lists the fixed definitions, and Resolve maps any name to one of them or else
 * builds a custom one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsato.Storage.Settings;

// the named keys and their defaults. any other name resolves to a custom definition without
// a default.
public sealed record SettingDefinition(string Name, bool IsSensitive, string? DefaultValue = null)
{
    /// <summary>
    /// A custom definition is always marked sensitive, so an unrecognized name is handled as
    /// sensitive.
    /// </summary>
    public static SettingDefinition Custom(string name) => new(name, true);
}

public static class KnownSettings
{
    /// <summary>
    /// Defaults are strings, so "5000" stays text and callers parse it.
    /// </summary>
    public static readonly SettingDefinition BatchSize = new("batchSize", false, "5000");
    public static readonly SettingDefinition DefaultLocale = new("defaultLocale", false, "bs");
    public static readonly SettingDefinition Theme = new("theme", false, "System");
    public static readonly SettingDefinition ReportsFolder = new("reportsFolder", false);

    // the production blocklists default to an empty JSON list.
    public static readonly SettingDefinition BlockedServers = new("productionBlocklist.servers", false, "[]");
    public static readonly SettingDefinition BlockedDatabases = new("productionBlocklist.databases", false, "[]");
    public static readonly SettingDefinition AllowProdDatabaseNames = new("productionGuard.allowProdNames", false, "false");

    /// <summary>
    /// Sensitive, and has no default to fall back on.
    /// </summary>
    public static readonly SettingDefinition TestPasswordHash = new("testPasswordHash", true);

    public static readonly SettingDefinition RuleDefaults = new("rules.defaults", false);

    /// <summary>
    /// Resolve searches only this list, so a definition left out of it resolves as custom and
    /// sensitive.
    /// </summary>
    public static IReadOnlyList<SettingDefinition> All { get; } =
    [
        BatchSize,
        DefaultLocale,
        Theme,
        ReportsFolder,
        BlockedServers,
        BlockedDatabases,
        AllowProdDatabaseNames,
        TestPasswordHash,
        RuleDefaults
    ];

    /// <summary>
    /// Matching ignores case, so "BATCHSIZE" returns BatchSize; with no match, the custom
    /// definition keeps the caller's spelling.
    /// </summary>
    public static SettingDefinition Resolve(string name) =>
        All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) ?? SettingDefinition.Custom(name);
}
