using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garsato.Core;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// The startup screen, also shown as the About screen.
/// </summary>
public sealed partial class SplashViewModel : ObservableObject
{
    /// <summary>Status line, e.g. "Initializing storage…" or an error.</summary>
    [ObservableProperty] public partial string Status { get; set; } = "Loading…";

    /// <summary>When true the splash is showing a startup error and can be dismissed.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanClose))] public partial bool HasError { get; set; }

    /// <summary>When created by the About button there is no startup work to show.</summary>
    public bool IsAbout { get; private init; }

    /// <summary>Startup status only makes sense before the window is ready to use.</summary>
    public bool ShowProgress => !IsAbout;

    /// <summary>The window can close when it is the About screen or reports a failed startup.</summary>
    public bool CanClose => HasError || IsAbout;

    /// <summary>The product version line.</summary>
    public string VersionText => "Version: " + GarsatoInfo.Version;

    /// <summary>The copyright line.</summary>
    public string CopyrightText => GarsatoInfo.Copyright + ". Free software, provided as is.";

    /// <summary>Opens the licence file with the user's configured text-file application.</summary>
    [RelayCommand]
    private void OpenLicense()
    {
        // Uses the shell so the operating system picks the application associated with the file
        // type.
        Open(GarsatoInfo.EulaPath);
    }

    /// <summary>Opens the third-party notices file with the user's configured text-file application.</summary>
    [RelayCommand]
    private void OpenThirdPartyNotices()
    {
        Open(GarsatoInfo.ThirdPartyNoticesPath);
    }

    private static void Open(string path)
    {
        // UseShellExecute must be true to open a document rather than start it as an executable;
        // an exception from a missing file is not caught here.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// The init-only setter means IsAbout can only be set at construction, so an About instance
    /// never turns into a startup splash.
    /// </summary>
    public static SplashViewModel ForAbout() => new() { IsAbout = true };

    /// <summary>
    /// Setting HasError also raises CanClose, so the window becomes closable once a startup failure
    /// is shown.
    /// </summary>
    public void ShowError(string message)
    {
        Status = $"Garsato could not start: {message}";
        HasError = true;
    }
}
