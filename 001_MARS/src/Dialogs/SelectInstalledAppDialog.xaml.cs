/*
 * Lets the user tick installed program names for removal, using the same filter-and-tick scheme as
 * the install dialog. Each search change rebuilds the list through Fill. _checked keeps ticks
 * across filters, and _filling stops that rebuild from altering them. OK returns the ticked names
 * in the original list's order.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MARS.Dialogs;

/// <summary>Выбор установленной программы (для удаления), с той же отметкой нескольких.</summary>
public partial class SelectInstalledAppDialog : Window
{
    public string? Selected { get; private set; }
    public List<string> SelectedMany { get; } = new();

    readonly List<string> _all;
    /// <summary>
    /// Matching ignores case, so ticking "App" also counts a separate "app" entry as ticked.
    /// </summary>
    readonly HashSet<string> _checked = new(StringComparer.OrdinalIgnoreCase);
    bool _filling;

    public SelectInstalledAppDialog(string deviceName, List<string> apps)
    {
        InitializeComponent();
        _all = apps;
        HeaderText.Text = $"Программы, установленные на «{deviceName}» — отметьте, что удалить (можно несколько):";
        AppList.SelectionMode = SelectionMode.Multiple;
        AppList.ItemTemplate = (DataTemplate)FindResource("CheckItem");
        AppList.SelectionChanged += AppList_SelectionChanged;
        Fill("");
        SearchBox.Focus();
    }

    void Fill(string filter)
    {
        // With no filter, the caller's list itself is bound, not a copy.
        var shown = string.IsNullOrWhiteSpace(filter) ? _all
            : _all.Where(a => a.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        _filling = true;
        AppList.ItemsSource = shown;
        // Resetting ItemsSource drops the selection, so the visible ticked names are re-selected
        // here.
        foreach (var a in shown.Where(_checked.Contains)) AppList.SelectedItems.Add(a);
        _filling = false;
        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateCount(filter, shown.Count);
    }

    void UpdateCount(string filter, int shown)
    {
        // A filter of only whitespace counts as no filter and shows the total.
        var baseText = string.IsNullOrWhiteSpace(filter) ? $"Всего: {_all.Count}" : $"Найдено: {shown} из {_all.Count}";
        CountText.Text = $"{baseText} · отмечено: {_checked.Count}";
    }

    void AppList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        foreach (string a in e.AddedItems) _checked.Add(a);
        foreach (string a in e.RemovedItems) _checked.Remove(a);
        // The count is taken from the current ItemsSource, or 0 if it is not a collection.
        UpdateCount(SearchBox.Text, (AppList.ItemsSource as System.Collections.ICollection)?.Count ?? 0);
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Fill(SearchBox.Text);

    void AppList_DoubleClick(object sender, RoutedEventArgs e) { /* в режиме отметки двойной клик не нужен */ }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_checked.Count == 0) { UI.MarsMessage.Show("Отметьте хотя бы одну программу.", "MARS", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Names come back in _all order, and because matching ignores case, every name equal to a
        // ticked one ignoring case is included.
        SelectedMany.AddRange(_all.Where(_checked.Contains));
        Selected = SelectedMany[0];
        DialogResult = true;
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
