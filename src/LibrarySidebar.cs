/*
 * The list of library views beside the library page. Show fills it with the views a tab offers and
 * keeps the selected view selected when it is still offered; a click on a view hands it to
 * Activate, which the shell sets to browse that view.
 */
using Microsoft.UI.Xaml.Controls;

namespace Norrevel.Windows.Dev;

internal sealed class LibrarySidebar : LeanListView
{
    internal Func<LibraryRow, Task>? Activate;

    internal LibrarySidebar()
    {
        SelectionMode = ListViewSelectionMode.Single;
        IsItemClickEnabled = true;
        DisplayMemberPath = nameof(LibraryRow.Name);
        ItemClick += async (_, e) => { if (e.ClickedItem is LibraryRow row && Activate is not null) await Activate(row); };
    }

    internal void Show(string tab, LibraryRow[] rows)
    {
        var selected = SelectedItem as LibraryRow;
        ItemsSource = rows;
        SelectedItem = rows.FirstOrDefault(row => row.Key == selected?.Key);
    }

    internal void Clear() => ItemsSource = null;
}
