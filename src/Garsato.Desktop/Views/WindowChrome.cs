using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Styling;

namespace Garsato.Desktop.Views;

/// <summary>Matches the native title bar to the theme where the platform lets a program choose.</summary>
public static class WindowChrome
{
    private const int DwmUseImmersiveDarkMode = 20;

    /// <summary>On Windows, a dark title bar while the dark theme is in effect; elsewhere nothing.</summary>
    public static void ApplyDarkTitleBar(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (!OperatingSystem.IsWindows() || window.TryGetPlatformHandle()?.Handle is not { } handle)
        {
            return;
        }

        int dark = window.ActualThemeVariant == ThemeVariant.Dark ? 1 : 0;
        _ = DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
