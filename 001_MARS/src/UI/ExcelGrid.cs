using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MARS.Models;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;

namespace MARS.UI;

/// <summary>
/// Поведение Excel для DataGrid поверх DataTable: выделение ячеек, копирование
/// (TSV, выровненный текст с заголовками и HTML), вставка блоком, очистка,
/// заполнение вниз и вправо, отмена и повтор.
///
/// Ctrl+Enter во время правки ячейки вписывает набранное во все выделенные ячейки.
/// </summary>
public sealed class ExcelGrid
{
    /// <summary>Верхний предел строк одной вставки.</summary>
    private const int MaxPasteRows = 2000;

    private const int MaxHistory = 200;

    private readonly DataGrid _grid;

    /// <summary>Таблица под сеткой: в неё пишут вставка, очистка и заполнение.</summary>
    private readonly DataTable _table;

    public Action<string>? Status { get; set; }

    public ExcelGrid(DataGrid grid, DataTable table, FrameworkElement owner)
    {
        _grid = grid;
        _table = table;

        grid.SelectionUnit = DataGridSelectionUnit.Cell;
        grid.SelectionMode = DataGridSelectionMode.Extended;
        grid.ClipboardCopyMode = DataGridClipboardCopyMode.None; // копированием занимается только этот класс

        grid.PreviewKeyDown += OnPreviewKeyDown;
        grid.PreviewMouseRightButtonDown += OnRightButtonDown;
        table.ColumnChanging += OnColumnChanging;

        grid.ContextMenu = BuildMenu(owner);
    }

    // --- горячие клавиши ------------------------------------------------

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        var shift = Keyboard.Modifiers == ModifierKeys.Shift;
        var plain = Keyboard.Modifiers == ModifierKeys.None;

        // Правка в ячейке — это обычный TextBox, и клавиши в нём должны
        // работать стандартно.
        if (e.OriginalSource is TextBox editor)
        {
            // Ctrl+Enter — как в Excel: набранное вписывается во все выделенные ячейки.
            if (ctrl && e.Key == Key.Enter)
            {
                FillSelection(editor.Text);
                e.Handled = true;
            }
            return;
        }

        var handled = true;
        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.C or Key.Insert: Copy(); break;
                case Key.X: Cut(); break;
                case Key.V: Paste(); break;
                case Key.D: FillDown(); break;
                case Key.R: FillRight(); break;
                case Key.Z: Undo(); break;
                case Key.Y: Redo(); break;
                default: handled = false; break;
            }
        }
        else if (shift && e.Key == Key.Insert)
        {
            Paste();
        }
        else if (shift && e.Key == Key.Delete)
        {
            Cut(); // привычка Excel: Shift+Del — вырезать
        }
        else if (plain && e.Key == Key.Delete)
        {
            Clear("Очищено");
        }
        else
        {
            handled = false;
        }

        if (handled) e.Handled = true; // иначе DataGrid воткнёт напечатанное поверх выделения
    }

    /// <summary>
    /// Правый клик по невыделенной ячейке выделяет её, чтобы меню касалось именно её.
    /// Клик по уже выделенному выделение не трогает.
    /// </summary>
    private void OnRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (FindCell(e.OriginalSource as DependencyObject) is not { IsSelected: false, IsEditing: false } cell) return;

        Commit();
        var info = new DataGridCellInfo(cell);
        if (!info.IsValid) return;

        _grid.SelectedCells.Clear();
        _grid.SelectedCells.Add(info);
        _grid.CurrentCell = info;
        cell.Focus();
    }

    private static DataGridCell? FindCell(DependencyObject? node)
    {
        while (node is not null and not DataGridCell)
            node = node is Visual
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);

        return node as DataGridCell;
    }

    private ContextMenu BuildMenu(FrameworkElement owner)
    {
        var menu = new ContextMenu();

        // Стили меню берутся у владельца, если он их задал.
        if (owner.TryFindResource("GridMenu") is Style panel) menu.Style = panel;

        var itemStyle = owner.TryFindResource("GridMenuItem") as Style;
        var lineStyle = owner.TryFindResource("GridMenuSeparator") as Style;

        void Item(string header, string keys, Action run)
        {
            var item = new MenuItem { Header = header, InputGestureText = keys };
            if (itemStyle is not null) item.Style = itemStyle;
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }

        void Separator()
        {
            var line = new Separator();
            if (lineStyle is not null) line.Style = lineStyle;
            menu.Items.Add(line);
        }

        Item("Копировать", "Ctrl+C", () => Copy());
        Item("Вырезать", "Ctrl+X", () => Cut());
        Item("Вставить", "Ctrl+V", () => Paste());
        Separator();
        Item("Очистить", "Delete", () => Clear("Очищено"));
        Item("Заполнить вниз", "Ctrl+D", () => FillDown());
        Item("Заполнить вправо", "Ctrl+R", () => FillRight());
        Separator();
        Item("Отменить", "Ctrl+Z", () => Undo());
        Item("Вернуть", "Ctrl+Y", () => Redo());

        return menu;
    }

    // --- буфер обмена ---------------------------------------------------

    internal bool Copy()
    {
        var tsv = SelectionAsText(out var count);
        if (tsv is null) return false;

        var data = new DataObject();
        data.SetData(InternalFormat, tsv);
        data.SetData(DataFormats.UnicodeText, SelectionAsSpacedText());
        // Текст — с заголовками и выровненный по столбцам, HTML — для редакторов,
        // которые понимают таблицы.
        data.SetData(DataFormats.Html, HtmlClipboard(SelectionAsHtml()));

        try
        {
            Clipboard.SetDataObject(data, true);
        }
        catch (ExternalException)
        {
            Say("Буфер обмена занят другой программой — попробуйте ещё раз");
            return false;
        }

        Say($"Скопировано: {Cells(count)}");
        return true;
    }

    /// <summary>Выделенное прямоугольником в TSV — столько, сколько в буфере у Excel.</summary>
    internal string? SelectionAsText(out int count)
    {
        var selected = Selected().Where(cell => cell.Row < RowCount).ToHashSet();
        count = selected.Count;
        if (count == 0) return null;

        var rows = selected.Select(cell => cell.Row).Distinct().OrderBy(r => r).ToList();
        var cols = selected.Select(cell => cell.Col).Distinct().OrderBy(c => c).ToList();

        return SitePassport.ToTsv(rows.Select(row => cols
            .Select(col => selected.Contains((row, col)) ? Text(row, col) : "")
            .ToArray()));
    }

    /// <summary>
    /// Выделенное с заголовками, без них не понять, что за колонка. Порядок столбцов
    /// — как в таблице, а не как их закликали.
    /// </summary>
    private List<string[]> SelectionWithHeaders()
    {
        var selected = Selected().Where(cell => cell.Row < RowCount).ToHashSet();
        var rows = selected.Select(cell => cell.Row).Distinct().OrderBy(r => r).ToList();
        var cols = selected.Select(cell => cell.Col).Distinct().OrderBy(c => c).ToList();

        return
        [
            cols.Select(Header).ToArray(),
            .. rows.Select(row => cols
                .Select(col => selected.Contains((row, col)) ? Clean(Text(row, col)) : "")
                .ToArray()),
        ];
    }

    /// <summary>Заголовок столбца сетки строкой, какого бы вида он ни был.</summary>
    private string Header(int col) => _grid.Columns[col].Header switch
    {
        string s => Clean(s),
        TextBlock { Text: var s } => Clean(s ?? ""),
        ContentControl { Content: string s } => Clean(s),
        null => "",
        var header => Clean(header.ToString() ?? ""),
    };

    /// <summary>В буфере всё в строки без переносов: шапка — это одна строка.</summary>
    private static string Clean(string s) => string.Join(" ", s.Split(new[] { '\t', '\r', '\n' },
        StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>Выделенное выровненным по столбцам — как выглядела таблица в списке.</summary>
    private string SelectionAsSpacedText()
    {
        var block = SelectionWithHeaders();
        var width = new int[block[0].Length];
        foreach (var line in block)
            for (var c = 0; c < line.Length; c++)
                width[c] = Math.Max(width[c], line[c].Length);

        return string.Join("\r\n", block.Select(line => string.Join("  ",
            line.Select((value, c) => c == line.Length - 1 ? value : value.PadRight(width[c]))).TrimEnd()));
    }

    private string SelectionAsHtml()
    {
        var block = SelectionWithHeaders();
        var html = new StringBuilder("<table>");
        html.Append("<tr>").Append(string.Concat(block[0].Select(h => "<th>" + HtmlEncode(h) + "</th>"))).Append("</tr>");
        foreach (var line in block.Skip(1))
        {
            html.Append("<tr>").Append(string.Concat(line.Select(v => "<td>" + HtmlEncode(v) + "</td>"))).Append("</tr>");
        }
        return html.Append("</table>").ToString();
    }
    internal static string HtmlEncode(string s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// Буфер обмена для HTML — не простой текст, а с шапкой из смещений, по
    /// которой редактор вычисляет, где начинается и кончается сам фрагмент. Смещения
    /// печатаются фиксированной шириной: тогда длина шапки от них не зависит,
    /// и её можно посчитать заранее.
    /// </summary>
    private static string HtmlClipboard(string fragment)
    {
        var utf8 = Encoding.UTF8;
        const string version = "Version:0.9\r\n";

        var header = string.Format(
            version +
            "StartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n",
            0, 0, 0, 0);

        var before = "<html><head><meta charset=\"utf-8\"></head><body><!--StartFragment-->";
        var after = "<!--EndFragment--></body></html>";

        var startHtml = header.Length;                    // конец шапки = начало <html>
        var startFrag = startHtml + utf8.GetByteCount(before);
        var endFrag = startFrag + utf8.GetByteCount(fragment);
        var endHtml = endFrag + utf8.GetByteCount(after);

        return string.Format(
            version +
            "StartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n",
            startHtml, endHtml, startFrag, endFrag) + before + fragment + after;
    }

    // --- вырезать, очистить, вставить -----------------------------------

    internal void Cut()
    {
        if (Copy()) Clear("Вырезано");
    }

    internal void Clear(string verb = "Очищено")
    {
        Commit();
        var selected = Selected();

        var changed = 0;
        Batch(() =>
        {
            foreach (var (row, col) in selected)
                if (Set(row, col, "", grow: false)) changed++;
        });

        Say(changed == 0 ? "Очищать нечего" : $"{verb}: {Cells(changed)}");
    }

    internal void Paste()
    {
        string text;
        try
        {
            text = Clipboard.ContainsData(InternalFormat)
                ? Clipboard.GetData(InternalFormat) as string ?? ""
                : Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch (ExternalException)
        {
            Say("Буфер обмена занят другой программой — попробуйте ещё раз");
            return;
        }
        PasteText(text);
    }

    /// <summary>
    /// Вставка блоком, как в Excel: начиная с левой верхней выделенной ячейки.
    ///
    /// Если выделение — сплошной прямоугольник, кратный блоку по обеим сторонам,
    /// блок повторяется по всему выделению. Одно значение вписывается во все
    /// выделенные ячейки.
    /// </summary>
    internal void PasteText(string text)
    {
        var block = SitePassport.ParseTsv(text);
        if (block.Count == 0) { Say("В буфере обмена нет текста"); return; }
        if (block.Count > MaxPasteRows)
        {
            Say($"В буфере {block.Count} строк — это больше, чем вставляется за раз ({MaxPasteRows})");
            return;
        }

        Commit();
        var selected = Selected();
        if (selected.Count == 0) { Say("Сначала выделите ячейку, с которой начать вставку"); return; }

        var blockRows = block.Count;
        var blockCols = block.Max(r => r.Length);
        var top = selected.Min(cell => cell.Row);
        var left = selected.Min(cell => cell.Col);

        var single = blockRows == 1 && blockCols == 1;

        // (строка, колонка, значение). Одиночная растягивается по выделению — как
        // Ctrl+Enter в Excel, — а блок всегда ложится с левой верхней ячейки.
        var targets = new List<(int Row, int Col, string Value)>();
        if (single)
        {
            targets.AddRange(selected.Select(cell => (cell.Row, cell.Col, block[0][0])));
        }
        else
        {
            var (rows, cols) = (blockRows, blockCols);
            var (selRows, selCols) = (
                selected.Max(cell => cell.Row) - top + 1,
                selected.Max(cell => cell.Col) - left + 1);

            // Сплошное выделение, кратное блоку, заполняется повторами блока.
            if (selected.Count == selRows * selCols && selRows % blockRows == 0 && selCols % blockCols == 0)
                (rows, cols) = (selRows, selCols);

            for (var row = 0; row < rows; row++)
            {
                var cells = block[row % blockRows];
                for (var col = 0; col < cols; col++)
                    targets.Add((top + row, left + col, col % blockCols < cells.Length ? cells[col % blockCols] : ""));
            }
        }

        // Досоздавать строки может блок или одно значение в одну ячейку;
        // значение, растянутое по выделению, таблицу не растит.
        var grow = !single || targets.Count == 1;

        var changed = 0;
        Batch(() =>
        {
            foreach (var (row, col, value) in targets)
                if (Set(row, col, value, grow)) changed++;
        });

        Select(targets.Select(t => (t.Row, t.Col)));
        Say(changed == 0 ? "Вставка ничего не изменила" : $"Вставлено: {Cells(changed)}");
    }

    /// <summary>Вносит одно значение во все выделенные ячейки.</summary>
    internal void FillSelection(string value)
    {
        var selected = Selected();
        var changed = 0;
        Batch(() =>
        {
            Commit();
            foreach (var (row, col) in selected)
                if (Set(row, col, value, grow: false)) changed++;
        });

        if (selected.Count > 1) Say($"Значение вписано: {Cells(selected.Count)}");
    }

    internal void FillDown() => Fill(byColumn: true);

    internal void FillRight() => Fill(byColumn: false);

    private void Fill(bool byColumn)
    {
        Commit();
        var selected = Selected().Where(cell => cell.Row < RowCount).ToList();

        var changed = 0;
        Batch(() =>
        {
            foreach (var run in selected.GroupBy(cell => byColumn ? cell.Col : cell.Row))
            {
                var lines = run.Select(cell => byColumn ? cell.Row : cell.Col).OrderBy(i => i).ToList();
                var edge = lines[0];
                var targets = lines.Skip(1);

                // Одиночная ячейка — как Ctrl+R в Excel: образец берётся слева
                // (сверху — при заливке вниз) и дописывается в выделенную.
                if (lines.Count == 1)
                {
                    if (edge == 0) continue;
                    targets = lines;
                    edge--;
                }

                var value = byColumn ? Text(edge, run.Key) : Text(run.Key, edge);
                foreach (var line in targets)
                    if (byColumn ? Set(line, run.Key, value) : Set(run.Key, line, value))
                        changed++;
            }
        });

        Say(changed == 0
            ? "Заполнять нечего — выделите ячейку с образцом и те, куда его протянуть"
            : $"Заполнено {(byColumn ? "вниз" : "вправо")}: {Cells(changed)}");
    }

    // --- отмена / повтор --------------------------------------------------

    /// <summary>
    /// Один шаг — одна вставка, правка или очистка, сколько ячеек ни тронула.
    /// Собирающий список держит всё, что записано внутри Batch, без него каждая ячейка
    /// стала бы отдельным шагом, и Ctrl+Z возвращал бы её по одной.
    /// </summary>
    private List<Change>? _batch;

    /// <summary>
    /// Пока отмена или повтор пишут в таблицу, их записи не становятся
    /// новыми шагами истории.
    /// </summary>
    private bool _replaying;

    public void Batch(Action action)
    {
        if (_batch is not null) { action(); return; }

        _batch = [];
        try { action(); }
        finally
        {
            var done = _batch;
            _batch = null;
            if (done.Count > 0) Push(done);
        }
    }

    /// <summary>Сбрасывает историю отмены и повтора.</summary>
    public void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
    }

    internal void Undo() => Replay(_undo, _redo, undo: true);

    internal void Redo() => Replay(_redo, _undo, undo: false);

    /// <param name="from">Откуда берётся шаг.</param>
    /// <param name="to">Куда шаг кладётся после исполнения.</param>
    private void Replay(List<List<Change>> from, List<List<Change>> to, bool undo)
    {
        // Незавершённая правка в ячейке иначе легла бы поверх откатанного.
        Commit();

        // Шаг, все строки которого уже удалены, пропускается — берётся следующий.
        while (from.Count > 0)
        {
            var batch = from[^1];
            from.RemoveAt(from.Count - 1);

            var done = new List<Change>();
            _replaying = true;
            try
            {
                foreach (var change in undo ? Enumerable.Reverse(batch) : batch)
                {
                    if (change.Row.RowState is DataRowState.Detached or DataRowState.Deleted) continue;

                    change.Row[change.Column] = undo ? change.Old : change.New;
                    done.Add(change);
                }
            }
            finally { _replaying = false; }

            if (done.Count == 0) continue;

            to.Add(batch);
            Select(done.Select(Locate).Where(p => p.Item1 >= 0 && p.Item2 >= 0));
            Say($"{(undo ? "Отменено" : "Возвращено")}: " +
                $"{Cells(done.Select(c => (c.Row, c.Column)).Distinct().Count())}");
            return;
        }

        Say(undo ? "Отменять нечего" : "Возвращать нечего");
    }

    private void OnColumnChanging(object sender, DataColumnChangeEventArgs e)
    {
        if (_replaying || e.Column is null) return;

        string old;
        try { old = e.Row[e.Column] as string ?? ""; }
        catch (DataException) { old = ""; }

        var value = e.ProposedValue as string ?? "";
        if (old == value) return; // то же значение — не шаг истории

        var change = new Change(e.Row, e.Column, old, value);
        if (_batch is not null) _batch.Add(change);
        else Push([change]);
    }

    /// <summary>Новая правка сбрасывает повтор.</summary>
    private void Push(List<Change> batch)
    {
        _undo.Add(batch);
        if (_undo.Count > MaxHistory) _undo.RemoveAt(0);
        _redo.Clear();
    }

    /// <param name="Old">Значение до правки.</param>
    /// <param name="New">Значение после правки.</param>
    private sealed record Change(DataRow Row, DataColumn Column, string Old, string New);

    // --- работа с таблицей ----------------------------------------------

    private readonly List<List<Change>> _undo = [];
    private readonly List<List<Change>> _redo = [];

    /// <summary>Число строк в представлении таблицы с учётом фильтра.</summary>
    private int RowCount => _table.DefaultView.Count;

    private const string InternalFormat = "MARS.ExcelGrid.Tsv";

    /// <summary>Завершает незаконченную правку ячейки и строки.</summary>
    private void Commit()
    {
        _grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        _grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
    }

    /// <summary>
    /// Выделенные ячейки в индексах строк представления и столбцов сетки.
    /// Если выделенных ячеек нет, берётся текущая.
    /// </summary>
    private List<(int Row, int Col)> Selected()
    {
        // Индекс строки — её позиция в Items сетки, то есть в представлении
        // с его фильтром и сортировкой.
        var index = new Dictionary<object, int>();
        for (var i = 0; i < _grid.Items.Count; i++) index[_grid.Items[i]] = i;

        var cells = new List<(int, int)>();

        void Take(DataGridCellInfo cell)
        {
            if (!cell.IsValid || !index.TryGetValue(cell.Item, out var row)) return;
            var col = _grid.Columns.IndexOf(cell.Column);
            if (col >= 0) cells.Add((row, col));
        }

        foreach (var cell in _grid.SelectedCells) Take(cell);
        if (cells.Count == 0) Take(_grid.CurrentCell);

        return cells;
    }

    /// <summary>Столбец таблицы за номером столбца сетки — по пути его привязки.</summary>
    private DataColumn? ColumnOf(int col)
    {
        if (col < 0 || col >= _grid.Columns.Count) return null;
        var path = (_grid.Columns[col] as DataGridBoundColumn)?.Binding is Binding { Path: { Path: var name } } ? name : null;
        return path is not null && _table.Columns.Contains(path) ? _table.Columns[path] : null;
    }

    /// <remarks>Строка берётся из DefaultView — так, как её показывает сетка.</remarks>
    private string Text(int row, int col)
    {
        var column = ColumnOf(col);
        return column is not null && row >= 0 && row < RowCount
            ? _table.DefaultView[row].Row[column] as string ?? ""
            : "";
    }

    /// <summary>
    /// <paramref name="grow"/> разрешает досоздать недостающие строки — если сетка
    /// позволяет добавлять строки и значение не пустое.
    /// </summary>
    private bool Set(int row, int col, string value, bool grow = false)
    {
        var column = ColumnOf(col);
        if (column is null || row < 0 || _grid.Columns[col].IsReadOnly) return false;

        DataRow? created = null;
        if (row >= RowCount)
        {
            if (!grow || !_grid.CanUserAddRows || value.Length == 0) return false;
            // Сколько строк недостаёт, считается заранее: пустая новая строка может и не попасть
            // в представление (фильтр) или встать в нём не в конец (сортировка).
            for (var missing = row - RowCount + 1; missing > 0; missing--)
            {
                created = _table.NewRow();
                foreach (DataColumn c in _table.Columns) created[c] = "";
                _table.Rows.Add(created);
            }
        }

        var target = created ?? _table.DefaultView[row].Row;

        if ((target[column] as string ?? "") == value) return false;
        target[column] = value;
        return true;
    }

    /// <summary>Позиция изменённой ячейки в сетке; -1, если её там уже нет.</summary>
    private (int, int) Locate(Change change)
    {
        var row = -1;
        var view = _table.DefaultView;
        for (var i = 0; i < view.Count && row < 0; i++)
            if (ReferenceEquals(view[i].Row, change.Row)) row = i;

        var col = -1;
        for (var i = 0; i < _grid.Columns.Count && col < 0; i++)
            if (ReferenceEquals(ColumnOf(i), change.Column)) col = i;

        return (row, col);
    }

    private void Select(IEnumerable<(int Row, int Col)> cells)
    {
        var list = cells
            .Where(x => x.Row >= 0 && x.Row < _grid.Items.Count && x.Col >= 0 && x.Col < _grid.Columns.Count)
            .Distinct().OrderBy(x => x.Row).ThenBy(x => x.Col).ToList();
        if (list.Count == 0) return;

        _grid.SelectedCells.Clear();
        foreach (var (row, col) in list)
            _grid.SelectedCells.Add(new DataGridCellInfo(_grid.Items[row], _grid.Columns[col]));

        _grid.CurrentCell = new DataGridCellInfo(_grid.Items[list[0].Row], _grid.Columns[list[0].Col]);
        if (!_grid.IsKeyboardFocusWithin) _grid.Focus();
    }

    private void Say(string text) => Status?.Invoke(text);

    private static string Cells(int n) => $"{n} " + (n % 100 is >= 11 and <= 14 ? "ячеек" : (n % 10) switch
    {
        1 => "ячейка",
        2 or 3 or 4 => "ячейки",
        _ => "ячеек"
    });
}
