/*
 * A tree node that only shows text; loading its children always gives an empty list.
 */
namespace Garsato.Desktop.ViewModels.Explorer;

public sealed class PlaceholderNodeViewModel : TreeNodeViewModel
{
    public PlaceholderNodeViewModel(string text) : base(text, false)
    {
    }

    protected override Task<IReadOnlyList<TreeNodeViewModel>> LoadChildrenAsync()
        => Task.FromResult<IReadOnlyList<TreeNodeViewModel>>(Array.Empty<TreeNodeViewModel>());
}
