using Avalonia;
using Avalonia.Headless;
using Garsato.Desktop;

[assembly: AvaloniaTestApplication(typeof(Garsato.Tests.Desktop.TestApp))]

namespace Garsato.Tests.Desktop;

/// <summary>The program's own <see cref="App"/> on Avalonia's headless platform, for tests that open views.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
