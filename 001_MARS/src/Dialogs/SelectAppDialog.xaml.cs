/*
 * Lets the user pick one catalog program, or in multi mode tick several, for installing on a named
 * device. Every search-box change re-runs Fill, which rebuilds the list from _all. In multi mode
 * the ticks live in _checked, because the list only ever shows a filtered subset. SelectionChanged
 * writes into _checked, but not while _filling is set. The optional template-set panel is turned
 * on by EnableSet, and only in multi mode. It can tick the set's members, or hand the current
 * ticks to a caller-supplied save callback. OK puts the result in Selected and SelectedMany, in
 * catalog order.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MARS.Services;
using MARS.UI;

namespace MARS.Dialogs;

/// <summary>Выбор программы из каталога. С AllowMultiple — отметка нескольких и набор-шаблон.</summary>
public partial class SelectAppDialog : Window
{
    /// <summary>
    /// In multi mode this is set to the first item of SelectedMany.
    /// </summary>
    public AppCatalog.Entry? Selected { get; private set; }
    /// <summary>
    /// Filled only by OK in multi mode.
    /// </summary>
    public List<AppCatalog.Entry> SelectedMany { get; } = new();

    readonly IReadOnlyList<AppCatalog.Entry> _all;
    readonly bool _multi;
    /// <summary>
    /// The source of truth for ticks in multi mode: it keeps entries that the current filter hides,
    /// which AppList.SelectedItems cannot.
    /// </summary>
    readonly HashSet<AppCatalog.Entry> _checked = new();
    /// <summary>
    /// True while Fill resets ItemsSource and re-adds ticks, so the selection changes this causes
    /// are not written back into _checked.
    /// </summary>
    bool _filling;
    string? _setTitle;
    /// <summary>
    /// URLs of the template set, matched ignoring case; empty until EnableSet.
    /// </summary>
    HashSet<string> _setUrls = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Save callback from the caller; a true result means the set was stored.
    /// </summary>
    Func<List<AppCatalog.Entry>, Task<bool>>? _saveSet;

    public SelectAppDialog(string deviceName, AppCatalog.Entry? preselect, IReadOnlyList<AppCatalog.Entry>? entries = null, bool allowMultiple = false)
    {
        InitializeComponent();
        _multi = allowMultiple;
        Title = allowMultiple ? "Установить программы" : "Установить программу";
        HeaderText.Text = allowMultiple
            ? $"Отметьте программы для установки на «{deviceName}» (можно несколько):"
            : $"Программа для установки на «{deviceName}»:";
        OkButton.Content = "Установить";
        // A null or empty entries list falls back to the whole AppCatalog.All.
        _all = entries is { Count: > 0 } ? entries : AppCatalog.All;

        if (_multi)
        {
            AppList.SelectionMode = SelectionMode.Multiple;
            AppList.ItemTemplate = (DataTemplate)FindResource("CheckItem");
            // The handler is attached only in multi mode, so single-mode selection never touches
            // _checked.
            AppList.SelectionChanged += AppList_SelectionChanged;
            // The preselected entry is ticked only if it is in the list being offered.
            if (preselect is not null && _all.Contains(preselect)) _checked.Add(preselect);
        }
        Fill("", preselect);
        SearchBox.Focus();
    }

    void Fill(string filter, AppCatalog.Entry? preselect = null)
    {
        var f = filter.Trim();
        // The filter is trimmed and matched against titles ignoring case, so "  chrome " finds
        // "Google Chrome".
        var shown = f.Length == 0 ? _all.ToList()
                                  : _all.Where(a => a.Title.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
        _filling = true;
        AppList.ItemsSource = shown;
        if (_multi)
        {
            // Re-selects only the ticked entries that are visible; ticked entries hidden by the
            // filter stay in _checked.
            foreach (var a in shown.Where(_checked.Contains)) AppList.SelectedItems.Add(a);
            _filling = false;
        }
        else
        {
            _filling = false;
            if (shown.Count > 0)
                AppList.SelectedItem = preselect is not null && shown.Contains(preselect) ? preselect : shown[0];
            if (AppList.SelectedItem is not null) AppList.ScrollIntoView(AppList.SelectedItem);
        }
        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateCount(f, shown.Count);
    }

    void AppList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        foreach (var a in e.AddedItems.Cast<AppCatalog.Entry>()) _checked.Add(a);
        foreach (var a in e.RemovedItems.Cast<AppCatalog.Entry>()) _checked.Remove(a);
        // The shown count comes from the current ItemsSource, or 0 if it is not a collection.
        UpdateCount(SearchBox.Text.Trim(), (AppList.ItemsSource as System.Collections.ICollection)?.Count ?? 0);
    }

    void UpdateCount(string trimmed, int shown)
    {
        // Filtering 40 entries down to 3 with 2 ticked gives "Найдено: 3 из 40 · отмечено: 2".
        var baseText = trimmed.Length == 0 ? $"Всего: {_all.Count}" : $"Найдено: {shown} из {_all.Count}";
        CountText.Text = _multi ? $"{baseText} · отмечено: {_checked.Count}" : baseText;
        // The button shows the count only when more than one program is ticked.
        if (_multi) OkButton.Content = _checked.Count > 1 ? $"Установить ({_checked.Count})" : "Установить";
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Fill(SearchBox.Text);
    }

    /// <summary>
    /// Double click confirms only in single mode, because in multi mode clicks toggle ticks.
    /// </summary>
    void AppList_DoubleClick(object sender, RoutedEventArgs e) { if (!_multi) Ok_Click(sender, e); }

    void Ok_Click(object? sender, RoutedEventArgs e)
    {
        if (_multi)
        {
            // The dialog stays open until at least one program is ticked.
            if (_checked.Count == 0) { MarsMessage.Show("Отметьте хотя бы одну программу.", "MARS", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Ticked entries are returned in _all order, not click order, and this includes ones
            // the filter hides.
            SelectedMany.AddRange(_all.Where(_checked.Contains));
            Selected = SelectedMany[0];
            DialogResult = true;
            return;
        }
        // With no selected item, for example when the filter matches nothing, OK does nothing.
        if (AppList.SelectedItem is AppCatalog.Entry a) { Selected = a; DialogResult = true; }
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Включить работу с набором-шаблоном: показать панель, кнопки «применить/сохранить».</summary>
    public void EnableSet(string title, IEnumerable<string> setUrls,
                          Func<List<AppCatalog.Entry>, Task<bool>> save, bool preselect)
    {
        // Ignored in single mode, so the set panel stays hidden.
        if (!_multi) return;
        _setTitle = title;
        _setUrls = new HashSet<string>(setUrls, StringComparer.OrdinalIgnoreCase);
        _saveSet = save;
        SetPanel.Visibility = Visibility.Visible;
        UpdateSetText();
        // With preselect, the set's members are ticked straight away, just as if Apply were
        // pressed.
        if (preselect && _setUrls.Count > 0) SetApply_Click(this, new RoutedEventArgs()); // стартовый набор по умолчанию
    }

    void UpdateSetText()
    {
        // Set URLs 5, of which 3 are in the catalog: inCat 3, missing 2, and the text ends with
        // "(ещё 2 нет в хранилище)".
        int inCat = _all.Count(a => _setUrls.Contains(a.Url));
        int missing = _setUrls.Count - inCat;
        SetText.Text = _setUrls.Count == 0 ? $"Набор «{_setTitle}» пуст. Отметьте программы и нажмите «Сохранить как набор»."
                                           : $"Набор «{_setTitle}»: {inCat} прогр." + (missing > 0 ? $" (ещё {missing} нет в хранилище)" : "");
        // Apply is disabled when none of the set's URLs are in the catalog.
        SetApplyButton.IsEnabled = inCat > 0;
    }

    void SetApply_Click(object sender, RoutedEventArgs e)
    {
        // Adds the set's members to the existing ticks without clearing any others, then redraws
        // with the current filter.
        foreach (var a in _all.Where(a => _setUrls.Contains(a.Url))) _checked.Add(a);
        Fill(SearchBox.Text);
    }

    async void SetSave_Click(object sender, RoutedEventArgs e)
    {
        if (_saveSet is null) return;
        // An empty ticked list means the set is cleared, after confirmation.
        var items = _all.Where(_checked.Contains).ToList();
        if (MarsMessage.Show(this,
            items.Count == 0 ? $"Очистить набор «{_setTitle}»?"
                             : $"Сохранить набор «{_setTitle}» ({items.Count}):\n\n" + string.Join("\n", items.Select(i => "• " + i.Title)) + "\n\nНабор увидят все инженеры MARS.",
            "MARS — набор программ", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Disabled while awaiting so the set cannot be saved twice; finally re-enables it on
        // success, on failure and on an exception.
        SetSaveButton.IsEnabled = false;
        try
        {
            if (await _saveSet(items))
            {
                // Only after a successful save is the local URL set replaced, so the panel text
                // matches what was stored; on false it stays unchanged.
                _setUrls = new HashSet<string>(items.Select(i => i.Url), StringComparer.OrdinalIgnoreCase);
                UpdateSetText();
                return;
            }
            MarsMessage.Show(this, "Набор не сохранился — нет связи с сервером или нет прав. Повторите позже.", "MARS — набор программ", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetSaveButton.IsEnabled = true; }
    }
}
