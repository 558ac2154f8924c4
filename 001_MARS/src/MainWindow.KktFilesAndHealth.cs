/*
 * The rest of the cash register work lives here: importing settings from a JSON file, and reading
 * fiscal receipts into a list and a saved file. It also runs the register health panel, fed by
 * rows that agents write to a shared table, the per-device flag for having a register, and the
 * list of register module installers. Import and receipt export pair a KktSendAsync command with a
 * payload written to or read from the exchange storage. The health panel loads on window load and
 * on each timer tick, skips overlapping loads, alerts only for newly critical machines, and keeps
 * the selected row across redraws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using Microsoft.Win32;

namespace MARS;

public partial class MainWindow
{
    private async Task<KktDialog.KktAnswer> KktImportSettingsAsync(string machine, string deviceName)
    {
        // Cancelling the file dialog is not treated as an error and returns Ok true.
        var dlg = new OpenFileDialog { Title = "Файл настроек ККМ для «" + deviceName + "»", Filter = "JSON файл (*.json)|*.json|Все файлы (*.*)|*.*" };
        if (dlg.ShowDialog(_kktDialog ?? (Window)this) != true)
            return new KktDialog.KktAnswer(true, "Загрузка отменена.");
        string json;
        try { json = await File.ReadAllTextAsync(dlg.FileName); }
        catch (Exception ex) { return new KktDialog.KktAnswer(false, "Не удалось прочитать файл: " + ex.Message); }

        // The file is checked before anything is sent: it must parse as JSON with a non-empty
        // params object, and it must fit the payload limit.
        var (paramCount, formatError) = InspectSettingsFile(json);
        if (formatError != null)
            return new KktDialog.KktAnswer(false, formatError); // не копаем чужой/битый файл в обменной таблице
        // Length is counted in characters of the string and compared with the exchange payload
        // limit.
        if (json.Length > MarsSheetsSync.KktPayloadLimit)
            return new KktDialog.KktAnswer(false,
                $"Файл слишком велик для передачи ({json.Length} символов при пределе {MarsSheetsSync.KktPayloadLimit}). Запишите его на кассе через окно ККТ по RustDesk.");

        _kktDialog?.ReportProgress($"Передаю файл на кассу ({paramCount} настроек)…");
        // The payload is written before the command is sent, and a failed write returns here, so
        // the import command goes out only after the file is in place.
        if (!await GetOrCreateSync().WriteKktPayloadAsync(machine, KktImport, json))
            return new KktDialog.KktAnswer(false, "Не удалось положить файл в таблицу обмена — проверьте связь с Google Sheets.");

        return await KktSendAsync(machine, "kkt:settings-import", KktSettingsTimeout);
    }
    /// <summary>
    /// Выгрузка чеков из памяти ФН: «last;N» — последние N штук, «yyyy-MM-dd;yyyy-MM-dd» — за период.
    /// Файл забирается из таблицы обмена, разбирается список (для окна) и по выбору пользователя сохраняется на диск.
    /// </summary>
    private async Task<KktDialog.KktAnswer> KktChecksFnAsync(string machine, string deviceName, string spec, string tag)
    {
        // «last;N» с N не больше 50 — быстрый путь (kkt:checks-last).
        // Нечисловой N уходит в kkt:checks-fn — он валит разбор спецификации диапазона и отдаёт диагноз «проверьте даты».
        bool quick = spec.StartsWith("last;", StringComparison.Ordinal) && int.TryParse(spec.Substring(5), out int quickN) && quickN <= 50;
        // Example: "last;20" sends kkt:checks-last|20 with the settings timeout; "last;80" or a
        // date range is sent whole as kkt:checks-fn with the longer export timeout.
        var ans = await KktSendAsync(machine, quick ? "kkt:checks-last|" + spec.Substring(5) : "kkt:checks-fn|" + spec, quick ? KktSettingsTimeout : KktFnExportTimeout);
        if (!ans.Ok) return ans;
        // ответ не про «чек найден» — файла нет, читать его незачем; забирать старый файл, лежавший в таблице обмена после прошлой выгрузки, нельзя
        if (ans.Message.Contains("В MARS не передан", StringComparison.Ordinal)) return ans;
        // Receipts are read from the KktExport slot, the same one the settings export uses.
        var json = await GetOrCreateSync().ReadKktPayloadAsync(machine, KktExport);
        if (string.IsNullOrWhiteSpace(json))
            return new KktDialog.KktAnswer(false, "Касса чеки отдала, но файл не дошёл до MARS — повторите выгрузку.");
        // The list is parsed before the save dialog, so it reaches the window even when saving is
        // cancelled or fails.
        var checks = ParseChecks(json);

        // куда сохранить — спрашиваем; имя файла предлагается по кассе, метке и времени выгрузки
        var dlg = new SaveFileDialog
        {
            Title = "Сохранить чеки из ФН",
            Filter = "JSON файл (*.json)|*.json",
            FileName = $"checks_{SafeFileNamePart(deviceName)}_{tag}_{DateTime.Now:yyyy-MM-dd_HH-mm}.json"
        };
        if (dlg.ShowDialog(_kktDialog ?? (Window)this) != true)
            return new KktDialog.KktAnswer(true, ans.Message + " Файл не сохранён.", Checks: checks);
        try { await File.WriteAllTextAsync(dlg.FileName, json); }
        catch (Exception ex) { return new KktDialog.KktAnswer(false, "Не удалось сохранить файл: " + ex.Message, Checks: checks); }
        return new KktDialog.KktAnswer(true, ans.Message + " Файл: " + dlg.FileName, Checks: checks);
    }
    /// <summary>
    /// Разбор файла выгрузки чеков ({"checks":[...]}) в краткий список «номер · дата/время · тип · сумма» —
    /// чеки коррекции показываются как коррекция, а не как продажа.
    /// </summary>
    private static List<KktDialog.CheckInfo> ParseChecks(string json)
    {
        // Reads a property as text: strings as they are, numbers in raw JSON form, and anything
        // else or a missing property as an empty string.
        static string Str(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v)) return "";
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                _ => ""
            };
        }

        var list = new List<KktDialog.CheckInfo>();
        // A parse error anywhere ends reading silently, keeping the receipts parsed so far.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A file without a checks array yields an empty list, not an error.
            if (!doc.RootElement.TryGetProperty("checks", out var el) || el.ValueKind != JsonValueKind.Array) return list;
            foreach (var ch in el.EnumerateArray())
            {
                var type = Str(ch, "DocumentType");
                var op = Str(ch, "OperationType");
                var cor = Str(ch, "correctionType");
                // коррекция — отдельный вид: показываем её вместе с операцией и типом коррекции
                var typeRu = (type.Contains("коррекции", StringComparison.OrdinalIgnoreCase) ? "Коррекция" + (op.Length > 0 ? ": " + op.ToLowerInvariant() : "") + (cor.Length > 0 ? " (" + cor + ")" : "") :
                                op.Length > 0 ? op : type);
                // сумму показываем как на чеке — с копейками и знаком рубля
                var total = Str(ch, "total");
                // A decimal comma becomes a point before parsing, so "1234,5" shows as 1 234,50 ₽
                // in Russian format. Text that does not parse is shown unchanged.
                if (decimal.TryParse(total.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount))
                    total = amount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
                list.Add(new KktDialog.CheckInfo(Str(ch, "documentNumber"), Str(ch, "dateTime"), typeRu, total));
            }
        }
        catch { }
        list.Reverse(); // выгрузка идёт от старых к новым, в окне проще видеть новые сверху
        return list;
    }
    /// <summary>Проверка «настоящий ли это файл настроек»: корень — объект с непустым разделом «params».
    /// Возвращает число параметров или текст ошибки.</summary>
    private static (int Count, string? Error) InspectSettingsFile(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, or params missing or not an object, is rejected with a
            // hint about where valid files come from.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("params", out var ps) || ps.ValueKind != JsonValueKind.Object)
                return (0, "Это не файл настроек ККМ: в нём нет раздела «params». Нужен файл, выгруженный из MARS или из теста драйвера АТОЛ.");
            // Example: {"params":{"a":1,"b":2}} gives (2, null), while an empty params object
            // gives (0, error).
            var n = ps.EnumerateObject().Count();
            return n == 0 ? (0, "В файле настроек нет ни одного параметра — записывать нечего.") : (n, null);
        }
        catch (Exception ex) { return (0, "Файл не читается как JSON: " + ex.Message); }
    }
    private static string SafeFileNamePart(string name)
    {
        // Each character the OS forbids in file names becomes an underscore, then the ends are
        // trimmed, so "A/B" becomes "A_B".
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        return name.Trim();
    }
    // === Касса: панель состояния из общей таблицы состояния касс (агенты сами проверяют свои кассы
    //     и пишут результат в таблицу). MARS тут только показывает.
    private void KktHealthInit()
    {
        // The grid binds once to the collection; later loads change its contents, not ItemsSource.
        KktHealthGrid.ItemsSource = _kktHealthView;
        _kktHealthTimer.Tick += async (_, _) => await KktHealthLoadAsync();
        // The timer starts only after the first load finishes, so the first tick cannot overlap
        // it.
        Loaded += async (_, _) => { await KktHealthLoadAsync(); _kktHealthTimer.Start(); };
        // закрываем MARS — и таймер больше не дёргает Google Sheets
        Closed += (_, _) => _kktHealthTimer.Stop();
    }
    private async Task KktHealthLoadAsync()
    {
        // The flag drops a call while another load is running, for example a manual refresh during
        // a timer load; the dropped call does nothing at all.
        if (_kktHealthLoading) return;
        _kktHealthLoading = true;
        try
        {
            var rows = await GetOrCreateSync().LoadKktHealthAsync();
            // The rows are kept so a filter change can redraw without loading again.
            _kktHealthRows = rows;
            _kktHealthLoadedAt = DateTime.Now;
            // The alert runs on the unfiltered rows, so critical machines outside the current
            // filter still sound.
            KktHealthAlert(rows);
            KktHealthApply(rows);
        }
        catch (Exception ex) { KktHealthCheckedText.Text = "Не удалось прочитать состояние касс: " + ex.Message; }
        finally { _kktHealthLoading = false; }
    }
    /// <summary>Фильтр по области меняется — перерисовываем без похода в таблицу.</summary>
    private void KktHealthReapplyFilter()
    {
        if (KktHealthGrid is null) return; // вызывается из строителя фильтра ещё до полной загрузки окна
        KktHealthApply(_kktHealthRows);
    }
    /// <summary>Звук и строка статуса — только когда касса впервые переходит в «Критично».</summary>
    private void KktHealthAlert(List<MarsSheetsSync.KktHealthRow> rows)
    {
        var now = DateTime.UtcNow;
        // Rank 3 comes only from level crit in ToItem; staleness adds text but does not lower it.
        var crits = rows.Select(r => ToItem(r, now)).Where(i => i.Rank == 3).ToList();
        var critMachines = crits.Select(i => i.Machine).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fresh = critMachines.Where(m => !_kktCritAlerted.Contains(m)).ToList();
        // Example: alerted {A, B} and now critical {B, C}: A is forgotten, C is fresh and alerted,
        // and B stays silent.
        _kktCritAlerted.IntersectWith(critMachines); // вышедшая из «Критично» касса прозвучит снова, когда вернётся
        if (fresh.Count == 0) return;
        _kktCritAlerted.UnionWith(fresh);
        // Sound errors are swallowed, so the status line is still set.
        try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        // Only the first newly critical machine, in row order, is named in the status line.
        var first = crits.First(i => fresh.Contains(i.Machine));
        DbStatusText.Text = $"Касса {first.Machine}: {first.Issues}";
        DbStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
    }
    private void KktHealthApply(List<MarsSheetsSync.KktHealthRow> rows)
    {
        // фильтр по машине и региону, если такие введены
        var machines = FilterMachines();
        // Null from FilterMachines means no filter is set.
        if (machines is not null)
            rows = rows.Where(r => machines.Contains(r.Machine)).ToList();
        var now = DateTime.UtcNow;
        // Most severe first (critical 3, warning 2, stale 1, the rest 0), then machine names in
        // natural order, so 2 comes before 10.
        var all = rows.Select(r => ToItem(r, now)).OrderByDescending(i => i.Rank)
            .ThenBy(i => i.Machine, UI.NaturalComparer.Instance).ToList();
        // The selected machine's name is remembered because the collection is cleared and refilled
        // with new items; the selection is restored by exact name.
        var sel = (KktHealthGrid.SelectedItem as KktHealthItem)?.Machine; // не сбрасывать выделение при перерисовке
        _kktHealthView.Clear();
        foreach (var i in all) _kktHealthView.Add(i);
        if (sel is not null) KktHealthGrid.SelectedItem = _kktHealthView.FirstOrDefault(i => i.Machine == sel);

        var crits = all.Where(i => i.Rank == 3).ToList();
        var warns = all.Count(i => i.Rank == 2);
        SetKktKpi(crits.Count, warns, all.Count);

        if (crits.Count > 0)
        {
            KktHealthSummaryText.Text = $"🚨 Кассы в критичном состоянии: {crits.Count}" + (warns > 0 ? $" · требуют внимания: {warns}" : "");
            KktHealthSummaryText.Foreground = (Brush)FindResource("Danger");
            // A single critical register is named in the badge, shortened to 50 characters; with
            // more than one, only the count is shown.
            KktHealthBadge.Content = crits.Count == 1 ? "🧾 ККМ: " + Shorten(crits[0].Machine + " — " + crits[0].Issues, 50)
                                                      : $"🧾 ККМ: проблем — {crits.Count}";
            KktHealthBadge.Visibility = Visibility.Visible;
        }
        else
        {
            KktHealthSummaryText.Text = warns > 0 ? $"⚠ Кассы, требующие внимания: {warns}"
                : all.Count == 0 ? "Данных о кассах пока нет — агенты пришлют их после первой проверки"
                                 : "✅ Критичных проблем с кассами нет";
            KktHealthSummaryText.Foreground = (Brush)FindResource(warns > 0 ? "Warning" : "Success");
            KktHealthBadge.Visibility = Visibility.Collapsed;
        }
        KktHealthCheckedText.Text = $"Обновлено {_kktHealthLoadedAt:HH:mm:ss} · касс: {all.Count} · агенты проверяют кассу раз в 30 мин, " +
                                    "когда её порт свободен";
    }
    private KktHealthItem ToItem(MarsSheetsSync.KktHealthRow r, DateTime nowUtc)
    {
        string F(string key) => r.Fields.TryGetValue(key, out var v) ? v : "";
        // A row is stale when it has no time or is older than KktHealthStaleAfter.
        bool stale = r.TimeUtc == DateTime.MinValue || nowUtc - r.TimeUtc > KktHealthStaleAfter;
        string text; int rank; Brush color;
        switch (r.Level)
        {
            case "crit": (text, rank, color) = ("Критично", 3, (Brush)FindResource("Danger")); break;
            case "warn": (text, rank, color) = ("Внимание", 2, (Brush)FindResource("Warning")); break;
            case "ok": (text, rank, color) = ("В норме", 0, (Brush)FindResource("Success")); break;
            default: (text, rank, color) = ("—", 0, (Brush)FindResource("Muted")); break;
        }
        // A stale ok or unknown row rises to rank 1 in grey, so it sorts above fresh ok rows;
        // stale warn and crit rows keep their rank and color.
        if (stale) { text += " (устарело)"; if (rank == 0) { rank = 1; color = (Brush)FindResource("Muted"); } }

        var unsent = F("unsent");
        var unsentFrom = F("unsentfrom");
        // Issues falls back to a fixed text only for level ok. Unsent shows its start in brackets
        // when known, so 5 with unsentfrom X gives "5 (с X)", while empty or 0 stays as is. Shift
        // maps open, closed and expired to text, adding the open time when present.
        return new KktHealthItem
        {
            Machine = r.Machine,
            LevelText = text,
            LevelColor = color,
            Rank = rank,
            Issues = !string.IsNullOrEmpty(r.Issues) ? r.Issues : r.Level == "ok" ? "проблем нет" : "",
            Model = string.Join(" · ", new[] { F("model"), F("serial") }.Where(s => s.Length > 0)),
            FnDays = F("fndays"),
            Firmware = string.Join(" · ", new[]
            {
                F("fw").Length > 0 ? F("fw") : "",
                F("driver").Length > 0 ? "ДТО " + F("driver") : ""
            }.Where(s => s.Length > 0)),
            Power = F("power"),
            Unsent = unsent.Length == 0 || unsent == "0" ? unsent
                   : unsentFrom.Length > 0 ? $"{unsent} (с {unsentFrom})" : unsent,
            Shift = F("shift") switch
            {
                "open" => F("shiftopened") is { Length: > 0 } w ? $"открыта с {w}" : "открыта",
                "closed" => "закрыта",
                "expired" => "больше 24 ч!",
                _ => ""
            },
            CheckedLocal = r.TimeUtc == DateTime.MinValue ? DateTime.MinValue : r.TimeUtc.ToLocalTime()
        };
    }
    private async void KktHealthRefresh_Click(object sender, RoutedEventArgs e)
    {
        // The text shows at once; if a load is already running, this call returns at once and the
        // running load overwrites the text when it finishes.
        KktHealthCheckedText.Text = "Обновляю…";
        await KktHealthLoadAsync();
    }
    private void OpenKktHealthTab_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = KktHealthTab;
    /// <summary>Показывает состояние галочки «есть ККМ»: вручную или по типу. Не вызывает обработчик <see cref="SchedHasKkm_Changed"/>.</summary>
    private void ShowKkmFlag(Device device)
    {
        // The flag makes SchedHasKkm_Changed ignore the change event that setting IsChecked
        // raises.
        _kkmBoxFilling = true;
        SchedHasKkmBox.IsChecked = device.NeedsKktModule;
        // The tooltip says whether the value was set by hand or, when HasKkm is null, derived from
        // the device type.
        SchedHasKkmBox.ToolTip = device.HasKkm is null
            ? "Не отмечали — по типу «" + Constants.DeviceTypes.Label(device.Type) + "»: " + (device.NeedsKktModule ? "ККМ есть, модуль ККТ нужен." : "ККМ нет, модуль ККТ не нужен.") + " Поставьте или снимите галочку, если это не так."
            : "Отмечено вручную. Решает, ставить ли модулю ККТ на эту машину при массовой установке.";
        _kkmBoxFilling = false;
    }
    private async void SchedHasKkm_Changed(object sender, RoutedEventArgs e)
    {
        if (_kkmBoxFilling || _schedDevice is null) return; // заполнение карточки по коду устройства — не ручное действие

        var device = _schedDevice;
        var has = SchedHasKkmBox.IsChecked == true;
        // Nothing is saved when the box matches the current value and it was set by hand. A
        // derived value is saved even if unchanged, which turns it into a manual mark.
        if (device.NeedsKktModule == has && device.HasKkm.HasValue) return; // ничего не поменяли
        // The old value is kept so the device and the box can be rolled back when saving fails or
        // throws.
        var before = device.HasKkm;

        device.HasKkm = has;
        SetSchedStatus(Brushes.Goldenrod, "Сохраняю отметку «есть ККМ»…");
        string? error = null;
        bool saved;
        try { saved = await GetOrCreateSync().UpdateDeviceAsync(device); }
        catch (Exception ex) { saved = false; error = ex.Message; }
        if (saved)
        {
            SetSchedStatus(Brushes.LightGreen, has ? "Отмечено: на устройстве есть ККМ — модуль ККТ ему нужен." : "Отмечено: ККМ на устройстве нет — модуль ККТ ему не нужен.");
            // The box is redrawn after saving so the tooltip switches to the manual-mark text.
            ShowKkmFlag(device);
            return;
        }
        device.HasKkm = before;
        ShowKkmFlag(device);
        SetSchedStatus(Brushes.IndianRed, "Отметку «есть ККМ» сохранить не удалось" + (error is not null ? ": " + error : "."));
    }
    /// <summary>Установщики модуля ККТ из хранилища DORVILOR IT files, сортировка по версии в имени (новые первыми).</summary>
    private async Task<List<AppCatalog.Entry>> LoadKktModuleSetupsAsync(Action<string> status)
    {
        status("Читаю список установщиков из хранилища DORVILOR IT files…");
        List<ShareCatalog.ShareFile> shareFiles;
        // Unreachable storage returns an empty list after reporting through status, without a
        // message box.
        try { shareFiles = await ShareCatalog.LoadAsync(); }
        catch (Exception ex) { status("Хранилище недоступно: " + ex.Message); return []; }
        // Only files matching the installer name pattern are kept, with the highest version from
        // the name first.
        var setups = shareFiles.Where(f => KktModuleSetupName.IsMatch(f.Name)).OrderByDescending(f => VersionInName(f.Name))
            .Select(f => new AppCatalog.Entry(f.Title, f.Url, f.DisplayTitle)).ToList();
        // An empty result after a successful read also shows a warning with build steps, and the
        // empty list is still returned.
        if (setups.Count == 0)
            UI.MarsMessage.Show("В хранилище DORVILOR IT files нет установщика модуля ККТ.\n\nСоберите его (Lanmerex.Kkt\\Installer\\build_installer.bat) и загрузите файл «Lanmerex_KktModule_Setup_<версия>.exe» в хранилище, затем повторите.",
                "MARS — модуль ККТ", MessageBoxButton.OK, MessageBoxImage.Warning);
        return setups;
    }
}
