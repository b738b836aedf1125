using CommunityToolkit.Mvvm.ComponentModel;

namespace Garsato.Desktop.ViewModels;

/// <summary>
/// One text reference being edited: the tables it scopes (<c>*</c> for every table), the text
/// columns and the <c>schema.table.column</c> whose masked values they follow.
/// </summary>
public sealed partial class TextReferenceRow : ObservableObject
{
    [ObservableProperty] public partial string Table { get; set; } = "*";

    /// <summary>The text columns, separated by commas.</summary>
    [ObservableProperty] public partial string Columns { get; set; } = "";

    [ObservableProperty] public partial string MapsFrom { get; set; } = "";
}
