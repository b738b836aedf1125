/*
 * Keeps the main window's inspector pane in step with its view model. When the DataContext
 * changes, the window subscribes to the new MainWindowViewModel and shows or hides the inspector
 * column and its gap in the Panes grid whenever HasInspector changes. The inspector's width is
 * remembered across hide and show. Separate handlers open the About splash as a modal dialog and
 * toggle the app theme.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Garsato.Desktop.ViewModels;

namespace Garsato.Desktop.Views;

public sealed partial class MainWindow : Window
{
    private const int InspectorColumn = 4;
    private const int InspectorGapColumn = 3;
    private const double InspectorMinWidth = 240;
    private const double SectionGap = 40;
    
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// Width restored when the inspector reappears; stays 304 until a hide records a
    /// wider-than-minimum actual width.
    /// </summary>
    private double _inspectorWidth = 304;

    public MainWindow()
    {
        InitializeComponent();
        Opened += (_, _) => WindowChrome.ApplyDarkTitleBar(this);
        DataContextChanged += (_, _) => Attach(DataContext as MainWindowViewModel);
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        var splash = new SplashWindow { DataContext = SplashViewModel.ForAbout() };
        await splash.ShowDialog(this);
    }

    private void OnThemeClick(object? sender, RoutedEventArgs e)
    {
        var app = Avalonia.Application.Current;
        if (app is not null)
        {
            // Compares against the actual variant, so a Default theme currently rendering dark
            // switches to Light.
            app.RequestedThemeVariant = app.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
                ? Avalonia.Styling.ThemeVariant.Light
                : Avalonia.Styling.ThemeVariant.Dark;
        }
    }

    private void Attach(MainWindowViewModel? viewModel)
    {
        // Unsubscribing first stops a replaced view model from still driving this window's layout.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = viewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        // Runs even for a null view model, which collapses the inspector.
        UpdateInspectorColumn();
    }

    private void OnViewModelPropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.HasInspector))
        {
            UpdateInspectorColumn();
        }
    }

    private void UpdateInspectorColumn()
    {
        var inspector = Panes.ColumnDefinitions[InspectorColumn];
        var gap = Panes.ColumnDefinitions[InspectorGapColumn];
        if (_viewModel?.HasInspector is true)
        {
            gap.Width = new GridLength(SectionGap);
            inspector.MinWidth = InspectorMinWidth;
            inspector.Width = new GridLength(_inspectorWidth);
        }
        else
        {
            // A column already collapsed has ActualWidth 0, below 240, so the saved width (say
            // 304) survives repeated hides.
            if (inspector.ActualWidth >= InspectorMinWidth)
                _inspectorWidth = inspector.ActualWidth;
            // MinWidth must drop to 0 first, or the 240 minimum would stop the zero width from
            // collapsing the column.
            inspector.MinWidth = 0;
            inspector.Width = new GridLength(0);
            gap.Width = new GridLength(0);
        }
    }
}
