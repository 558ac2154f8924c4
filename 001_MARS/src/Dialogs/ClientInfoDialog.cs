/*
 * Shows a client card with two views: an overview of the site's external IP, devices and tickets,
 * and an editable site passport. The constructor fills the overview and builds one DataTable,
 * DataGrid and card per entry of SitePassport.Sections; ExcelGrid adds undo history and status
 * messages to each grid. The passport loads only the first time its tab is opened, from
 * CachedPassport or from MarsSheetsSync, and a network template replaces it when every section
 * comes back empty. Edits made after loading raise the _dirty flag, which drives the leave and
 * close prompts; saving collects trimmed, non-empty rows. DetachForEmbedding lets a site card host
 * the content instead of this window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MARS.Models;
using MARS.Services;
using MARS.UI;

namespace MARS.Dialogs;

/// <summary>
/// Клиентская карточка: вкладка «Обзор» (внешний IP, устройства, заявки) и вкладка
/// «Паспорт» — документ точки, совместимый с Excel-шаблоном и хранящийся в Baserow.
/// </summary>
public partial class ClientInfoDialog : Window
{
    /// <summary>
    /// One row of the device list; the Count(IsOnline) in the constructor reads IsOnline.
    /// </summary>
    public sealed record DeviceLine(string Name, string TypeLabel, string Machine, string DorvilorId, string? Rnm, bool IsOnline);
    public sealed record TicketLine(string Title, string Status, string CreatedAt);
    /// <summary>
    /// Item in the section navigation; Count is the number of non-blank rows that RefreshNav
    /// computes for the section.
    /// </summary>
    public sealed record NavItem(string Key, string Title, int Count);

    private readonly MarsSheetsSync _sync;
    private readonly Guid _siteId;
    /// <summary>
    /// Section key → its table, the grid bound to the table's DefaultView, and the outer card.
    /// PassportNav_Click uses the card to scroll to the section.
    /// </summary>
    private readonly Dictionary<string, (DataTable Table, DataGrid Grid, FrameworkElement Card)> _sections = new();
    /// <summary>
    /// One ExcelGrid per section key, providing undo history, batched changes and status text.
    /// </summary>
    private readonly Dictionary<string, ExcelGrid> _excel = new();
    /// <summary>
    /// Set once a passport has been filled. Until then MarkDirty, the section buttons, paste and
    /// save all do nothing, so filling the tables programmatically never counts as an edit.
    /// </summary>
    private bool _passportLoaded;
    /// <summary>
    /// Stops a second load from starting while one is still awaiting the server.
    /// </summary>
    private bool _passportLoading;
    /// <summary>
    /// Unsaved edits exist; the leave and close prompts read it and save resets it.
    /// </summary>
    private bool _dirty;

    /// <summary>Шаблон объекта сети — подставляется, когда у точки пустой паспорт.</summary>
    public Func<SitePassport>? TemplateForEmpty { get; init; }

    /// <summary>Снимок паспорта, уже известный экрану объекта, — показывается сразу,
    /// пока сервер не ответит свежими данными.</summary>
    public SitePassport? CachedPassport { get; init; }

    /// <summary>
    /// The passport tables are built here, so they already exist before the first tab switch
    /// triggers a load.
    /// </summary>
    public ClientInfoDialog(MarsSheetsSync sync, Guid siteId,
        string clientName, string siteName, string? city, string? externalIp,
        string brandLabel, IReadOnlyList<DeviceLine> devices, IReadOnlyList<TicketLine> tickets)
    {
        InitializeComponent();

        _sync = sync;
        _siteId = siteId;

        BrandText.Text = brandLabel.ToUpperInvariant();
        ClientText.Text = clientName;

        var siteLine = "Объект: " + siteName;
        if (!string.IsNullOrWhiteSpace(city)) siteLine += "  ·  " + city;
        SiteText.Text = siteLine;

        var hasIp = !string.IsNullOrWhiteSpace(externalIp);
        IpText.Text = hasIp ? externalIp!.Trim() : "Нет";
        // The brush comes from the Success or Danger resource, so a missing IP is shown as "Нет"
        // in the danger colour.
        IpText.Foreground = (Brush)FindResource(hasIp ? "Success" : "Danger");

        // For example, 3 devices with 2 online gives "2 / 3 на связи".
        DevicesCount.Text = $"{devices.Count(d => d.IsOnline)} / {devices.Count} на связи";
        DevicesList.ItemsSource = devices;

        TicketsList.ItemsSource = tickets;
        NoTicketsText.Visibility = tickets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        Title = "Информация о клиенте — " + clientName;

        BuildPassportSections();
    }

    #region Встраивание в карточку объекта

    /// <summary>Открыта как вкладка внутри карточки объекта, а не отдельное окно.</summary>
    public bool IsEmbedded { get; private set; }

    /// <summary>Во встроенном режиме «Закрыть» просит карточку объекта закрыть вкладку.</summary>
    public event Action? EmbeddedCloseRequested;

    /// <summary>
    /// Карточка объекта забирает содержимое себе: заголовок, шапка и кнопка закрытия
    /// скрываются, переключатели вкладок вынимаются, а окно клиента остаётся пустым контейнером.
    /// </summary>
    public FrameworkElement DetachForEmbedding()
    {
        // Close_Click and OnClosing read this flag to choose between closing the window and asking
        // the host to close the tab.
        IsEmbedded = true;
        DlgTitleBar.Visibility = Visibility.Collapsed;
        HeaderCard.Visibility = Visibility.Collapsed;

        // TabSwitch is taken out of the grid so the host can place it through EmbeddedTabSwitch; a
        // WPF element can have only one parent.
        ContentGrid.Children.Remove(TabSwitch);
        TabSwitch.Margin = new Thickness(0);
        TabSwitch.Padding = new Thickness(3);
        ExcelHint.Visibility = Visibility.Collapsed;

        CloseButton.Visibility = Visibility.Collapsed;
        StatusText.Margin = new Thickness(2, 0, 0, 0);
        BottomRow.Margin = new Thickness(0, 6, 0, 0);
        ContentGrid.Margin = new Thickness(10, 10, 10, 6);

        // Content is cleared so the root can be parented by the host, leaving the window as an
        // empty shell.
        var root = (FrameworkElement)Content;
        Content = null;
        return root;
    }

    /// <summary>Открыть вкладку паспорта.</summary>
    public void ShowPassportTab() { PassportTab.IsChecked = true; }

    /// <summary>Переключатели обзор/паспорт и подсказка про Excel — для встраивания в карточку объекта.</summary>
    public FrameworkElement EmbeddedTabSwitch => TabSwitch;
    /// <summary>
    /// Text of the Excel hint, which is collapsed here when embedded, so the host can show it
    /// itself.
    /// </summary>
    public string ExcelHintText => ExcelHint.Text;

    /// <summary>Сводка одной строкой: бренд, внешний IP и устройства на связи.</summary>
    public string SummaryLine => $"{BrandText.Text}  ·  внешний IP: {IpText.Text}  ·  устройства {DevicesCount.Text}";

    #endregion

    #region Паспорт точки: разделы и кнопки

    /// <summary>
    /// The Visibility of the full navigation decides the direction. Collapsed gives a 58-wide rail
    /// with smaller padding; expanded gives a 245-wide column.
    /// </summary>
    private void PassportNavToggle_Click(object sender, RoutedEventArgs e)
    {
        // Навигация по разделам паспорта сворачивается в узкую полоску с кнопками и разворачивается обратно.
        var collapse = PassportNavFull.Visibility == Visibility.Visible;
        PassportNavFull.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
        PassportNavRail.Visibility = collapse ? Visibility.Visible : Visibility.Collapsed;
        PassportNavColumn.Width = new GridLength(collapse ? 58 : 245);
        PassportNavCard.Padding = new Thickness(collapse ? 6 : 10);
        PassportNavCard.Margin = new Thickness(0, 0, collapse ? 10 : 14, 0);
    }

    /// <summary>Свернуть навигацию в полоску, если она развёрнута.</summary>
    public void CollapsePassportNav()
    {
        // Reuses the toggle only when the full list is showing, so repeated calls keep the
        // navigation collapsed instead of flipping it.
        if (PassportNavFull.Visibility == Visibility.Visible)
            PassportNavToggle_Click(this, new RoutedEventArgs());
    }

    /// <summary>Несохранённый паспорт: уточняем, прежде чем увести экран объекта.</summary>
    public bool ConfirmLeave()
    {
        // Used by the host before leaving; with no unsaved edits, leaving is allowed without
        // asking.
        if (!_dirty) return true;

        // The application's main window owns the prompt, because in embedded mode this window
        // holds no visible content.
        var answer = MarsMessage.Show(Application.Current.MainWindow,
            "Паспорт объекта изменён и не сохранён. Закрыть без сохранения?",
            "MARS", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None);
        return answer == MessageBoxResult.Yes;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // As a standalone window, Close() goes through OnClosing, which asks about unsaved changes
        // itself.
        if (!IsEmbedded)
        {
            Close();
            return;
        }

        if (ConfirmLeave())
            EmbeddedCloseRequested?.Invoke();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The base call runs first so other Closing handlers can cancel. The prompt is skipped
        // when embedded (ConfirmLeave covers that case), when nothing is dirty, or when the close
        // is already cancelled.
        base.OnClosing(e);
        if (IsEmbedded || !_dirty || e.Cancel) return;

        var answer = MarsMessage.Show(this,
            "Паспорт объекта изменён и не сохранён. Закрыть без сохранения?",
            "MARS", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None);
        if (answer != MessageBoxResult.Yes) e.Cancel = true;
    }

    /// <summary>
    /// async void, because this is an event handler; it loads the passport only on the first switch
    /// to that tab.
    /// </summary>
    private async void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the tree, before these
        // fields are set.
        if (OverviewPanel is null || PassportPanel is null) return;

        var passport = PassportTab.IsChecked == true;
        OverviewPanel.Visibility = passport ? Visibility.Collapsed : Visibility.Visible;
        PassportPanel.Visibility = passport ? Visibility.Visible : Visibility.Collapsed;

        // After a failed load _passportLoaded stays false, so choosing the tab again retries the
        // load.
        if (passport && !_passportLoaded) await LoadPassportAsync();
    }

    /// <summary>
    /// Первый показ паспорта: если снимок уже известен — показываем его сразу
    /// и сверяем с сервером, иначе загружаем с сервера.
    /// </summary>
    private async Task LoadPassportAsync()
    {
        if (_passportLoading) return;
        // A cached snapshot is used only if at least one section has rows; an empty snapshot falls
        // through to a normal server load.
        if (CachedPassport is { } cached && cached.Data.Values.Any(rows => rows.Count > 0))
        {
            await ShowCachedThenRefreshAsync(cached);
            return;
        }

        // The spinner text is shown and the scroll area hidden, so nothing is edited until the
        // data arrives.
        _passportLoading = true;
        PassportLoading.Text = "Загружаю паспорт объекта…";
        PassportLoading.Visibility = Visibility.Visible;
        PassportScroll.Visibility = Visibility.Hidden;

        try
        {
            var passport = await _sync.LoadSitePassportAsync(_siteId);

            // Паспорта у точки ещё не было — подставляем шаблон сети;
            // он считается несохранённой правкой.
            var created = false;
            // All() is also true for a passport with no sections at all, so that case gets the
            // template as well.
            if (TemplateForEmpty is not null && passport.Data.Values.All(rows => rows.Count == 0))
            {
                passport = TemplateForEmpty();
                created = true;
            }

            // _passportLoaded is still false here, so filling raises no MarkDirty. The dirty state
            // is set explicitly on the next line: true only when the template was used.
            FillPassport(passport);
            _dirty = created;
            _passportLoaded = true;

            PassportLoading.Visibility = Visibility.Collapsed;
            PassportScroll.Visibility = Visibility.Visible;
            StatusText.Text = created
                ? "Паспорта у точки ещё не было — заполнен по шаблону сети. Проверьте и нажмите «Сохранить»."
                : "";
        }
        catch (Exception ex)
        {
            PassportLoading.Text = "Паспорт не загрузился: " + (_sync.LastError ?? ex.Message)
                + "\nПереключите вкладку, чтобы попробовать снова.";
            // Switching back to the overview makes Tab_Checked hide the passport panel. The
            // loading text stays in place with the retry hint.
            OverviewTab.IsChecked = true;
            PassportTab.IsChecked = false;
            StatusText.Text = "Паспорт объекта не загрузился — проверьте связь с Baserow.";
        }
        finally
        {
            _passportLoading = false;
        }
    }

    /// <summary>
    /// Открываем уже известный паспорт точки сразу, без ожидания сети. После —
    /// берём свежую версию с сервера: пока над паспортом не поработали, таблица
    /// переписывается молча; есть правки — только предупреждение.
    /// </summary>
    private async Task ShowCachedThenRefreshAsync(SitePassport cached)
    {
        // Loading stays true until the server check ends, so Tab_Checked cannot start a second
        // load in parallel.
        _passportLoading = true;
        // Fills before _passportLoaded is set, so the cached rows do not count as edits. Right
        // after, the user can edit, which can raise _dirty during the await below.
        FillPassport(cached);
        _dirty = false;
        _passportLoaded = true;
        PassportLoading.Visibility = Visibility.Collapsed;
        PassportScroll.Visibility = Visibility.Visible;
        // Save is blocked until the server version has been compared, so it cannot write over data
        // not yet checked.
        PassportSaveButton.IsEnabled = false;
        StatusText.Text = "Сверяю паспорт с сервером…";

        try
        {
            var fresh = await _sync.LoadSitePassportAsync(_siteId);
            // Versions are compared by their serialized JSON; identical text means no difference.
            if (fresh.ToJson() == cached.ToJson())
            {
                StatusText.Text = _dirty ? "Есть несохранённые изменения паспорта" : "";
                return;
            }

            // If the user has not edited anything while the request was running, the fresh data
            // silently replaces the table. Otherwise the user's edits are kept and only a warning
            // is shown.
            if (!_dirty)
            {
                // Without this, refilling would fire ColumnChanged and the other table events into
                // MarkDirty and falsely flag the passport as changed.
                _passportLoaded = false; // чтобы заполнение не пометило паспорт изменённым
                FillPassport(fresh);
                _passportLoaded = true;
                _dirty = false;
                StatusText.Text = "";
                return;
            }

            StatusText.Text = "На сервере паспорт новее, чем был при открытии. Сохранение запишет вашу версию поверх — закройте окно без сохранения, чтобы увидеть свежую.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Показан паспорт из последней загрузки — сверить с сервером не удалось: "
                + (_sync.LastError ?? ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns, so save always becomes available
            // again.
            PassportSaveButton.IsEnabled = true;
            _passportLoading = false;
        }
    }

    /// <summary>Карточки разделов паспорта: шапка с кнопками и таблица раздела.</summary>
    private void BuildPassportSections()
    {
        foreach (var def in SitePassport.Sections)
        {
            var table = new DataTable(def.Key);
            // Every column is a string named c0, c1, …; the column bindings below and the
            // positional access by index both rely on this.
            for (var c = 0; c < def.Columns.Length; c++) table.Columns.Add("c" + c, typeof(string));
            // Sections with fixed rows keep a set list of labelled rows: the user cannot add or
            // delete rows, and the first column is a read-only label.
            var fixedRows = def.FixedRows is not null;

            var grid = new DataGrid
            {
                Style = (Style)FindResource("PassportGrid"),
                ItemsSource = table.DefaultView,
                CanUserAddRows = !fixedRows,
                CanUserDeleteRows = !fixedRows
            };
            // Колесо прокручивает всю карточку; выделение держится только в одном разделе.
            grid.PreviewMouseWheel += Grid_PreviewMouseWheel;
            // When a grid gains focus, selections in the other sections are cleared, so only one
            // section shows a selection at a time.
            grid.GotKeyboardFocus += (_, _) =>
            {
                foreach (var other in _sections.Values)
                    if (!ReferenceEquals(other.Grid, grid) && other.Grid.SelectedCells.Count > 0)
                        other.Grid.UnselectAllCells();
            };

            for (var c = 0; c < def.Columns.Length; c++)
            {
                // Only the first column of a fixed-row section is locked; it is 190 wide and
                // styled as a label, while the other columns share the remaining width.
                var fixedCol = fixedRows && c == 0;
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = def.Columns[c],
                    Binding = new System.Windows.Data.Binding("c" + c) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
                    IsReadOnly = fixedCol,
                    ElementStyle = (Style)FindResource(fixedCol ? "CellLabel" : "CellText"),
                    EditingElementStyle = (Style)FindResource("CellEdit"),
                    Width = fixedCol ? new DataGridLength(190) : new DataGridLength(1, DataGridLengthUnitType.Star),
                    MinWidth = fixedCol ? 190 : 120
                });
            }

            // Every cell change, deletion or new row marks the passport dirty, but MarkDirty
            // ignores these until a passport has loaded.
            table.ColumnChanged += (_, _) => MarkDirty();
            table.RowDeleted += (_, _) => MarkDirty();
            table.TableNewRow += (_, _) => MarkDirty();

            // Правка таблицы в духе Excel: история изменений и сообщения в строке статуса.
            _excel[def.Key] = new ExcelGrid(grid, table, this)
            {
                Status = text => StatusText.Text = _dirty ? text + " · не сохранено" : text
            };

            var hint = fixedRows ? "Выделите ячейку и печатайте" : "Выделите ячейку и печатайте, пустая строка внизу — новая запись";

            // Шапка раздела: название слева — действия строки и раздела справа.
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Each action is wrapped by SectionButton, so a click does nothing until the passport
            // has loaded.
            actions.Children.Add(SectionButton("✎  Изменить", "Btn3D.Chip", () => EditSection(grid)));
            if (!fixedRows)
                actions.Children.Add(SectionButton("+  Строка", "Btn3D.Chip", () => AddRow(table, grid)));
            // Fixed-row sections get "clear row" instead of "delete row"; RemoveSelectedRows
            // branches on the same FixedRows check.
            actions.Children.Add(SectionButton(fixedRows ? "Очистить строку" : "Удалить строку", "ChipDanger", () => RemoveSelectedRows(def, table, grid)));
            actions.Children.Add(SectionButton("Очистить раздел", "ChipDanger", () => ClearSection(def)));

            DockPanel.SetDock(actions, Dock.Right);
            header.Children.Add(actions);

            var titles = new StackPanel();
            titles.Children.Add(new TextBlock { Text = def.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Text") });
            titles.Children.Add(new TextBlock { Text = hint, FontSize = 11, Margin = new Thickness(0, 2, 0, 0), Foreground = (Brush)FindResource("Muted") });
            header.Children.Add(titles);

            var panel = new StackPanel();
            panel.Children.Add(header);
            panel.Children.Add(grid);

            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12), Child = panel };
            PassportSections.Children.Add(card);
            // The tuple is stored only after the card is added, so the lambdas above read
            // _sections only later, when events fire.
            _sections[def.Key] = (table, grid, card);
        }

        // Fills the tables from a new SitePassport so each section shows its initial rows before
        // any load. The history is cleared and nothing is marked dirty, because _passportLoaded is
        // false.
        FillPassport(new SitePassport());
    }

    /// <summary>
    /// With onlyPresent false, every section is replaced by the passport's rows. With true (paste),
    /// sections missing from the passport are left alone and fixed-row sections are merged.
    /// </summary>
    private void FillPassport(SitePassport passport, bool onlyPresent = false)
    {
        foreach (var def in SitePassport.Sections)
        {
            // При вставке из Excel разделы, которых нет в буфере, не трогаем.
            if (onlyPresent && !passport.Data.ContainsKey(def.Key)) continue;

            var table = _sections[def.Key].Table;
            if (onlyPresent && def.FixedRows is not null)
            {
                // Строки зафиксированы: ищем по подписи и переносим только непустые ячейки.
                foreach (var src in passport.Data[def.Key])
                {
                    // The match is by label, ignoring case. A source row whose label is not among
                    // the table's rows is skipped.
                    var row = table.Rows.Cast<DataRow>().FirstOrDefault(r => string.Equals((string)r[0], src[0], StringComparison.OrdinalIgnoreCase));
                    if (row is null) continue;
                    // Only non-blank source cells overwrite. For example, source ["Адрес", "",
                    // "x"] sets only column 2 of the matching row and keeps column 1.
                    for (var i = 1; i < src.Length && i < table.Columns.Count; i++)
                        if (!string.IsNullOrWhiteSpace(src[i])) row[i] = src[i];
                }
            }
            else
            {
                // Rows.Clear does not fire RowDeleted, and loading happens with _passportLoaded
                // false, so a full refill does not flag edits.
                table.Rows.Clear();
                foreach (var row in passport.Rows(def))
                    table.Rows.Add(Enumerable.Range(0, table.Columns.Count)
                        .Select(i => (object)(i < row.Length ? row[i] ?? "" : ""))
                        .ToArray());
            }
        }

        // Загруженный паспорт — исходная точка: Ctrl+Z не должен «очищать» раздел на экране.
        // Вставка из Excel — правка, и история до неё остаётся.
        if (!onlyPresent)
            foreach (var excel in _excel.Values) excel.ClearHistory();
        RefreshNav();
    }

    private SitePassport CollectPassport()
    {
        var passport = new SitePassport();
        foreach (var def in SitePassport.Sections)
        {
            var (table, grid, _) = _sections[def.Key];
            // Commits any in-progress cell edit, so the value being typed is included in the save.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var skip = def.FixedRows is not null ? 1 : 0;
            // Deleted rows are filtered out first, because reading ItemArray of a deleted DataRow
            // throws. Cells are trimmed, non-strings become "", and rows with nothing after the
            // label (or nothing at all, for other sections) are dropped. For example, the fixed
            // row ["Адрес", " "] becomes ["Адрес", ""] and is omitted.
            passport.Data[def.Key] = table.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => r.ItemArray.Select(v => ((v as string) ?? "").Trim()).ToArray())
                .Where(cells => cells.Skip(skip).Any(c => c.Length > 0))
                .ToList();
        }
        return passport;
    }

    private void MarkDirty()
    {
        // Programmatic fills before the first load completes leave the dirty state untouched.
        if (!_passportLoaded) return;
        _dirty = true;
        StatusText.Text = "Есть несохранённые изменения паспорта";
        // Navigation counts are recalculated on every edit so they track the table.
        RefreshNav();
    }

    private void RefreshNav() =>
        PassportNav.ItemsSource = SitePassport.Sections
            .Select(def =>
            {
                var skip = def.FixedRows is not null ? 1 : 0;
                // Counts rows the same way CollectPassport keeps them: skipping the label column
                // in fixed sections, a row counts if any cell is not blank.
                var filled = _sections[def.Key].Table.Rows.Cast<DataRow>()
                    .Where(r => r.RowState != DataRowState.Deleted)
                    .Count(r => r.ItemArray.Skip(skip).Any(v => !string.IsNullOrWhiteSpace(v as string)));
                return new NavItem(def.Key, def.Title, filled);
            })
            .ToList();

    private Button SectionButton(string text, string style, Action onClick)
    {
        var button = new Button { Content = text, Style = (Style)FindResource(style), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => { if (_passportLoaded) onClick(); };
        return button;
    }

    private static void EditSection(DataGrid grid)
    {
        grid.Focus();
        // The current cell is used only if it is an editable cell of a real data row. Otherwise
        // the grid moves to the first editable column of the first item, and an empty grid or one
        // without editable columns is left as is.
        if (grid.CurrentCell.Column is null || grid.CurrentCell.Column.IsReadOnly || grid.CurrentCell.Item is not DataRowView)
        {
            // Раздел без выделенной ячейки: ставим на первую редактируемую ячейку первой строки.
            var col = grid.Columns.FirstOrDefault(c => !c.IsReadOnly);
            var item = grid.Items.Cast<object>().FirstOrDefault();
            if (col is null || item is null) return;
            grid.CurrentCell = new DataGridCellInfo(item, col);
        }

        grid.ScrollIntoView(grid.CurrentCell.Item, grid.CurrentCell.Column);
        grid.BeginEdit();
    }

    private void AddRow(DataTable table, DataGrid grid)
    {
        // Any open edit is committed first, so its value is not lost when the new row takes focus.
        grid.CommitEdit(DataGridEditingUnit.Row, true);
        var row = table.NewRow();
        // Cells are set to "" rather than left as DBNull, matching the string cells that the label
        // lookup and CollectPassport expect.
        for (var c = 0; c < table.Columns.Count; c++) row[c] = "";
        table.Rows.Add(row);
        MarkDirty();

        // The last row of the default view is taken as the row just added, and editing starts in
        // its first column.
        var view = table.DefaultView.Cast<DataRowView>().Last();
        grid.Focus();
        grid.CurrentCell = new DataGridCellInfo(view, grid.Columns[0]);
        grid.ScrollIntoView(view);
        grid.BeginEdit();
    }

    /// <summary>
    /// В разделе с зафиксированными строками выбранные строки очищаются, в остальных — удаляются.
    /// Всё делается одним шагом истории, так что Ctrl+Z вернёт изменения.
    /// </summary>
    private void RemoveSelectedRows(SitePassport.SectionDef def, DataTable table, DataGrid grid)
    {
        // Cancels the open edit, so its pending value is not written onto a row that is about to
        // be cleared or deleted.
        grid.CancelEdit();

        var wanted = def.FixedRows is null ? "удалить" : "очистить";

        // Several selected cells in one row give that row once; OfType skips the grid's new-item
        // placeholder. With no selection, the current cell's row is used.
        var rows = grid.SelectedCells.Select(c => c.Item).OfType<DataRowView>().Distinct().ToList();
        if (rows.Count == 0 && grid.CurrentCell.Item is DataRowView current) rows.Add(current);
        if (rows.Count == 0)
        {
            StatusText.Text = $"«{def.Title}»: сначала кликните по строке, которую нужно {wanted}.";
            return;
        }

        // Batch groups the whole change so ExcelGrid records it as a single undo step.
        _excel[def.Key].Batch(() =>
        {
            foreach (var row in rows)
            {
                if (def.FixedRows is not null)
                {
                    // Column 0 holds the fixed label, so clearing starts at column 1.
                    for (var c = 1; c < table.Columns.Count; c++) row.Row[c] = "";
                }
                else
                {
                    row.Delete();
                }
            }
        });
        MarkDirty();
    }

    /// <summary>
    /// Очистка раздела целиком: у зафиксированных строк стираются значения,
    /// прочие строки удаляются.
    /// </summary>
    private void ClearSection(SitePassport.SectionDef def, bool ask = true)
    {
        // The confirmation is skipped when ask is false, which lets the clear-all handler ask once
        // for every section.
        if (ask && MarsMessage.Show(this,
            $"Очистить раздел «{def.Title}»?\n\nВ таблице изменится только после «Сохранить».",
            "MARS", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
            return;

        var (table, grid, _) = _sections[def.Key];
        // Cancelling the open edit stops it from writing a value back after the section is
        // cleared.
        grid.CancelEdit();
        if (def.FixedRows is not null)
        {
            // Зафиксированные строки остаются — стираются только значения.
            _excel[def.Key].Batch(() =>
            {
                foreach (DataRow row in table.Rows)
                    for (var c = 1; c < table.Columns.Count; c++) row[c] = "";
            });
        }
        else
        {
            // Rows.Clear raises TableCleared rather than RowDeleted, so the MarkDirty call below
            // is what flags this change.
            table.Rows.Clear();
        }
        MarkDirty();
    }

    private void PassportClearAll_Click(object sender, RoutedEventArgs e)
    {
        if (!_passportLoaded) return;
        if (MarsMessage.Show(this, "Очистить ВЕСЬ паспорт объекта — все разделы?\n\nВ таблице изменится только после «Сохранить».",
            "MARS", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
            return;

        // MarkDirty sets its own status message for each section, and the line after replaces it
        // with one summary.
        foreach (var def in SitePassport.Sections) ClearSection(def, false);
        StatusText.Text = "Паспорт очищен. Нажмите «Сохранить», чтобы записать в таблицу.";
    }

    private void PassportNav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: NavItem item }) return;

        // The card's top-left corner, measured within PassportSections, gives the vertical offset
        // that brings that section to the top of PassportScroll.
        var offset = _sections[item.Key].Card.TransformToAncestor(PassportSections)
            .Transform(new Point(0, 0));
        PassportScroll.ScrollToVerticalOffset(offset.Y);
    }

    /// <summary>Буфер из листа Excel: блок шаблона от «Объект» до «Видеокамеры» — раскладывается по разделам.</summary>
    private void PassportPaste_Click(object sender, RoutedEventArgs e)
    {
        if (!_passportLoaded) return;

        // Without text on the clipboard, an empty string is parsed; it yields no sections and
        // leads to the explanatory message.
        var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        var parsed = SitePassport.ParseTemplate(text);
        if (parsed.Data.Count == 0)
        {
            MarsMessage.Show(this,
                "В буфере обмена нет блока шаблона объекта.\n\n" +
                "Выделите в Excel весь шаблон (от «Объект» до «Видеокамеры»), нажмите Ctrl+C и снова нажмите «Вставить из Excel».",
                "MARS", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            return;
        }

        // Merge mode: only sections found in the clipboard change, and fixed rows take only the
        // non-blank pasted values.
        FillPassport(parsed, onlyPresent: true);
        // Called explicitly, so a paste that changes no cell still counts as an unsaved edit.
        MarkDirty();

        // The pasted sections are listed in the order of SitePassport.Sections, not in clipboard
        // order.
        var sections = string.Join(", ", SitePassport.Sections
            .Where(s => parsed.Data.ContainsKey(s.Key)).Select(s => s.Title));
        StatusText.Text = "Вставлено: " + sections + ". Проверьте и нажмите «Сохранить».";
    }

    private async void PassportSave_Click(object sender, RoutedEventArgs e)
    {
        if (!_passportLoaded) return;

        PassportSaveButton.IsEnabled = false;
        StatusText.Text = "Сохраняю паспорт…";
        try
        {
            // The snapshot is taken before the flag is cleared and before the await, so edits
            // typed during the save end up in the table but not in this save.
            var passport = CollectPassport();
            // Правки, сделанные во время сохранения, снова поднимут флаг.
            _dirty = false;
            if (await _sync.SaveSitePassportAsync(_siteId, passport))
            {
                StatusText.Text = "Паспорт сохранён · " + DateTime.Now.ToString("HH:mm");
            }
            else
            {
                // A failed save restores the flag, so leave and close still prompt.
                _dirty = true;
                StatusText.Text = "Не сохранилось в MARS: " + (_sync.LastError ?? "ошибка Baserow");
            }
        }
        finally
        {
            // The button is re-enabled on every outcome, because it is disabled for the duration
            // of the save.
            PassportSaveButton.IsEnabled = true;
        }
    }

    /// <summary>Колесо — вверх-вниз по карточке, даже с курсором над таблицей.</summary>
    private void Grid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // An event that is already handled is left alone, so it is not forwarded twice.
        if (e.Handled) return;
        e.Handled = true;
        // The grid's own ScrollViewer would otherwise take the wheel. The same delta is raised as
        // MouseWheel on PassportScroll, so the whole passport scrolls.
        PassportScroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = sender
        });
    }

    #endregion
}
