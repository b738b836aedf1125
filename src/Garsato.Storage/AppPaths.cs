using System;
using System.IO;

namespace Garsato.Storage;

/// <summary>
/// Paths are recomputed on every read; nothing is cached, so a changed environment or profile is
/// picked up.
/// </summary>
public static class AppPaths
{
    public const string AppFolderName = "Garsato";
    public const string DatabaseFileName = "garsato.db";

    // private state lives under %LOCALAPPDATA%\Nukleus\<Tool>; documents (reports, profiles)
    // stay visible under Documents\Garsato.
    public const string CompanyFolderName = "Meltaza";

    // per-user local application data folder.
    private static string LocalAppData => Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>
    /// Private state nests under the company folder; LegacyDataMigration moves data here from
    /// LegacyAppDataDirectory.
    /// </summary>
    public static string AppDataDirectory => Path.Combine(LocalAppData, CompanyFolderName, AppFolderName);

    // the pre-consolidation location; LegacyDataMigration moves data out of it.
    public static string LegacyAppDataDirectory => Path.Combine(LocalAppData, AppFolderName);

    /// <summary>
    /// The database sits beside secrets in local app data, not under Documents with reports and
    /// profiles.
    /// </summary>
    public static string DefaultDatabasePath => Path.Combine(AppDataDirectory, DatabaseFileName);

    /// <summary>
    /// SpecialFolderOption.Create makes Documents exist if missing; the Garsato\Reports subfolder
    /// itself is not created here.
    /// </summary>
    public static string DefaultReportsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
        AppFolderName, "Reports");

    public static string DefaultProfilesDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create),
        AppFolderName, "Profiles");

    // per-user secret files.
    public static string SecretsDirectory => Path.Combine(AppDataDirectory, "secrets");
}
