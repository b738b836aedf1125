using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Garsato.Core;
using Garsato.Desktop.ViewModels;

namespace Garsato.Desktop.Views;

public sealed partial class DatabaseDetailView : UserControl
{
    /// <summary>
    /// Layout comes from the paired XAML; behaviour lives in the view model. The item templates
    /// are the builders beside this file.
    /// </summary>
    public DatabaseDetailView()
    {
        // Must run first; named controls are null until the XAML loads.
        InitializeComponent();
        StepList.ItemsPanel = new FuncTemplate<Panel?>(BuildStepsPanel);
        StepList.ItemTemplate = new FuncDataTemplate<StepItem>((_, _) => BuildStepButton());
        TableMapList.ItemsPanel = new FuncTemplate<Panel?>(BuildTablesPanel);
        TableMapList.ItemTemplate = new FuncDataTemplate<TableMapItem>((_, _) => BuildTableBar());
        MasterKeyList.ItemTemplate = new FuncDataTemplate<AlwaysEncryptedKeyItem>((_, _) => BuildMasterKeyContent());
        TableList.ItemTemplate = new FuncDataTemplate<TableRowViewModel>((_, _) => BuildDatabaseRow());
    }
}
