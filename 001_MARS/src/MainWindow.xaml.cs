/*
 * Partial main-window code for bulk actions on devices picked in the objects tab, and for looking
 * up per-machine data. Reboot and agent-update handlers filter the picked devices down to those
 * with a machine name, ask the operator for parameters and confirmation, then send a single text
 * payload per machine through the shared sync service from GetOrCreateSync. The outcome goes to
 * the objects status line via SetObjStatus. App-set and install-catalog loaders turn load failures
 * into empty lists so callers keep working. OnCommandBlocked can be called off the UI thread and
 * throttles its warning box through _lastBlockedBoxUtc.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using static MARS.Constants;
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using MARS.UI;
using DORVILOR.License;
using DORVILOR.License.Releases;

namespace MARS
{
    public partial class MainWindow : Window
    {
        // ───────────────── Навигация ─────────────────
        private const double NavWideWidth = 276;
        /// <summary>
        /// Collapsed navigation width, against NavWideWidth for the expanded panel.
        /// </summary>
        private const double NavNarrowWidth = 66;
        private const double NavItemStep = 46; // шаг пунктов навигации
        private bool _navCollapsed;
        private bool _navSyncing;   // переключения пунктов код делает сам — не сворачивать себя
        private int _kpiKktCrit;    // последние числа плашек — для подсказок в полосе
        private int _kpiKktWarn;
        private bool _kpiNorlalorNoLink;
        private bool _navUserCollapsed;
        private const double FlyoutWidth = 300;
        private Dialogs.ClientInfoDialog? _infoShown;     // открытый всплыв информации, если он есть
        private bool _infoNavWasCollapsed;                // была ли панель свёрнута на момент открытия
        private bool _allDevicesDirty; // пометка устройства сменилась — подтянуть «Все устройства» при открытии

        private bool _norlalorReady;     // список подгружен — без перезапроса по каждой отметке
        #region «Устройства кассы» — модуль устройств

        /// <summary>
        /// Payload kinds for the device module: a full export report and the list of applied import
        /// commands.
        /// </summary>
        private const string KktExport = "export";  // полный отчёт модуля
        private const string KktImport = "import";  // применённые команды модуля
        /// <summary>
        /// Cancels an outstanding wait for a device-module reply; _kktBusy and _kktDialog track the
        /// running request and its window.
        /// </summary>
        private System.Threading.CancellationTokenSource? _kktWait;
        private bool _kktBusy;
        private MARS.Dialogs.KktDialog? _kktDialog;

        private bool _kktHealthLoading;
        private DateTime _kktHealthLoadedAt;
        private bool _kkmBoxFilling; // прогрузка данных в галку — не считается «оператор меняет»

        /// <summary>
        /// Ответ старого модуля на команду, которую он не знает: один текст для сообщения оператору.
        /// </summary>
        internal const string KktModuleTooOld =
            "Модуль ККТ на этой кассе старый и не знает эту команду — обновите модуль ККТ до 1.0.18 (кнопка «Модуль ККТ» в карточке устройства).";

        /// <summary>
        /// Payload name for a network-scan request; _netScanWait and _netScanDialog play the same
        /// roles as the device-module fields above.
        /// </summary>
        private const string NetScanPayload = "netscan";
        private System.Threading.CancellationTokenSource? _netScanWait;
        private MARS.Dialogs.NetScanDialog? _netScanDialog;
        #endregion

        private Site? _objOpenedSite;   // объект, чьи устройства раскрыты на вкладке «Объекты» (null — список объектов)
        private Device? _cardDevice;   // касса, чья карточка открыта
        private bool _cardInDevicesTab;   // Карточка открыта с вкладки Устройства
        private Guid? _objDevicesBuiltFor;   // Устройства какого объекта уже загружены во вкладку — перезагружаются только при смене
        private Client? _selectedClient;
        private Site? _selectedSite;
        private Device? _selectedDevice;

        private bool _pizzaInitialized;
        private bool _pizzaFilling;               // флаг «идёт подстановка данных» — SelectionChanged не сохраняет
        private int _pizzaGeneration;             // номер загрузки вкладки — ловит устаревший ответ сервера
        private const string ClientNightSheet = "MARS_ClientNight";
        private Device? _schedDevice;       // выделенная в списке касса
        private bool _schedFilling = false; // true пока раскладываем кассу в поля — SelectionChanged не сохраняет

        private bool _listAppsBusy;

        private bool _systemBusy;

        private DispatcherTimer? _objSearchTimer;
        private DispatcherTimer? _devicesSearchTimer;

        /// <summary>
        /// Readonly, so the periodic refresh timer is created once with the window and never
        /// replaced.
        /// </summary>
        private readonly DispatcherTimer _autoRefresh;

        private MarsSheetsSync? _sheetsSync;

        private Guid? _filterClientId;   // выборка — по клиенту
        private Guid? _filterSiteId;
        private bool _filterBuilding;
        /// <summary>
        /// Period of the live refresh, in seconds.
        /// </summary>
        private const int LiveRefreshSeconds = 10;
        private int _liveInFlight;
        private int _liveGeneration;           // сброс поколения при переключении объекта
        private string? _filterNetwork;
        private string? _lockedBrand;
        // Клиенты, разрешённые лицензией
        private HashSet<Guid>? _allowedClients;

        private bool _filtersCollapsed;

        /// <summary>
        /// Two-way split: a device that IsSolrilorDevice rejects counts as "norlalor", including
        /// one whose brand is unknown.
        /// </summary>
        private string DeviceBrand(Device device) => IsSolrilorDevice(device) ? "solrilor" : "norlalor";

        /// <summary>Загрузка наборов программ; при ошибке — пустой список, карточка кассы не падает.</summary>
        private async Task<List<MarsSheetsSync.AppSet>> LoadAppSetsSafeAsync()
        {
            // GetOrCreateSync sits inside the try, so a failure while creating the sync service is
            // also logged and turned into an empty list.
            try { return await GetOrCreateSync().LoadAppSetsAsync(); }
            catch (Exception ex) { Log.Error("Наборы программ не прочитались", ex); return new List<MarsSheetsSync.AppSet>(); }
        }

        /// <summary>
        /// Plain string equality is ordinal and case-sensitive, so "Norlalor" and "norlalor" are
        /// different sets; with duplicates the first match wins, with no match the result is null.
        /// </summary>
        private static MarsSheetsSync.AppSet? FindSet(List<MarsSheetsSync.AppSet> sets, string brand, string type)
            => sets.FirstOrDefault(s => s.Brand == brand && s.DeviceType == type);

        private void AttachAppSet(SelectAppDialog dlg, Device device, List<MarsSheetsSync.AppSet> sets)
        {
            // Brand and type are captured by the save callback below, so a saved set always goes
            // back to the row it was loaded from.
            var brand = DeviceBrand(device);
            var type = device.Type;   // «не указан» — своя строка набора
            var set = FindSet(sets, brand, type);
            // The dialog gets the set title, the URLs already in the set (none when there is no
            // row yet), and a callback that rebuilds the whole set from the operator's list of
            // Title and Url items and saves it.
            dlg.EnableSet(
                MarsSheetsSync.AppSetTitle(brand, type),
                set?.Items.Select(i => i.Url) ?? Enumerable.Empty<string>(),
                async items => await GetOrCreateSync().SaveAppSetAsync(new MarsSheetsSync.AppSet(
                    brand, type, items.Select(i => new MarsSheetsSync.AppSetItem(i.Title, i.Url)).ToList())),
                false);
        }

        /// <summary>Полный каталог установки — общий справочник + файлы из хранилища.</summary>
        private static async Task<List<AppCatalog.Entry>> LoadInstallCatalogAsync()
        {
            // Any storage failure yields no shared files, so the catalog falls back to the
            // built-in entries only.
            List<ShareCatalog.ShareFile> share;
            try { share = await ShareCatalog.LoadAsync(); }
            catch { share = new List<ShareCatalog.ShareFile>(); }
            // Built-in NorlalorApps come first, then storage files in load order; duplicates are
            // kept as they are.
            return AppCatalog.NorlalorApps.Concat(share.Select(f => new AppCatalog.Entry(f.Title, f.Url, f.DisplayTitle))).ToList();
        }

        /// <summary>Отмеченные устройства на вкладке «Объекты».</summary>
        private List<Device> PickedObjDevices()
            => _objDevicesView.Where(r => r.IsChecked).Select(r => r.Source).ToList();

        /// <summary>
        /// Colour and text are set together so a stale colour never stays on new text.
        /// </summary>
        private void SetObjStatus(Brush color, string text)
        {
            ObjStatusText.Foreground = color;
            ObjStatusText.Text = text;
        }

        /// <summary>Предпросмотр списка устройств перед отправкой команд.</summary>
        private static string DevicesPreview(IReadOnlyList<Device> devices)
        {
            // Only the first eight devices are listed; for 11 devices that gives 8 lines plus "… и
            // ещё 3", and an empty list gives an empty string.
            var lines = string.Join("\n", devices.Take(8).Select(d => $"• {d.Name} — {DeviceTypes.Label(d.Type)}"));
            if (devices.Count > 8) lines += $"\n… и ещё {devices.Count - 8}";
            return lines;
        }

        private async void ObjMassReboot_Click(object sender, RoutedEventArgs e)
        {
            // Devices without a machine name have no agent to address and are dropped before
            // anything is asked.
            var targets = PickedObjDevices().Where(d => !string.IsNullOrWhiteSpace(d.MachineName)).ToList();
            if (targets.Count == 0)
            {
                MarsMessage.Show("У отобранных устройств не привязан агент.", "MARS — перезагрузка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var raw = PromptDialog.Show(this, "Перезагрузка устройств", "Через сколько секунд перезагрузить?", "60",
                "Это время кассир увидит в предупреждении на экране. Пусто = 60 секунд.");
            // Null means the prompt was cancelled, so nothing is sent.
            if (raw == null) return;
            raw = raw.Trim();
            int seconds = 60;
            // Blank input keeps 60 seconds; "300" gives 300; "abc" or "-5" stops with a warning.
            // Zero is accepted.
            if (raw.Length > 0 && (!int.TryParse(raw, out seconds) || seconds < 0))
            {
                MarsMessage.Show("Введите число секунд (например, 60 или 300).", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default button is No, so pressing Enter does not confirm the reboot.
            if (MarsMessage.Show(
                $"Вы уверены? Перезагрузить {targets.Count} устр. через {seconds} c:\n\n{DevicesPreview(targets)}\n\n" +
                "Если на машине идёт установка или работа с ККТ, агент откажется — это будет видно в «Журнале команд».",
                "MARS — перезагрузка", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // All targets share one payload; with 300 seconds it is "reboot:300".
            var counts = await GetOrCreateSync().SendCommandsAsync(targets.Select(d => d.MachineName), $"reboot:{seconds}");
            // Green status only when the returned collection has entries; an empty result is
            // reported as no connection.
            SetObjStatus(counts.Count > 0 ? Brushes.LightGreen : Brushes.IndianRed,
                counts.Count > 0
                    ? $"Команда перезагрузки отправлена на {counts.Count} машин. Итог — в «Журнале команд» каждой."
                    : "Команды не отправились — нет связи с сервером.");
        }

        /// <summary>
        /// Массовое обновление агента DORVILOR ID на выбранных устройствах.
        /// </summary>
        private async void ObjMassAgentUpdate_Click(object sender, RoutedEventArgs e)
        {
            var targets = PickedObjDevices().Where(d => !string.IsNullOrWhiteSpace(d.MachineName)).ToList();
            if (targets.Count == 0)
            {
                MarsMessage.Show("У отобранных устройств не привязан агент.", "MARS — обновление агента", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Актуальный агент — с сервера обновлений; хранилище — запасной путь
            var (release, fallback) = await PickFromReleasesAsync("ktoid", $"{targets.Count} устр.",
                null, t => SetObjStatus(Brushes.Goldenrod, t));
            // Neither a release nor permission to use the fallback means the operator backed out,
            // so the status is cleared and nothing is sent.
            if (release == null && !fallback) { SetObjStatus(Brushes.Gray, ""); return; }

            AppCatalog.Entry app;
            if (release != null)
            {
                // A release build is used directly, titled with its version and pointing at its
                // file URL.
                app = new AppCatalog.Entry("DORVILOR ID " + release.Version, release.FileUrl, null);
            }
            else
            {
                SetObjStatus(Brushes.Goldenrod, "Читаю установщики DORVILOR ID из хранилища…");
                List<ShareCatalog.ShareFile> share;
                try { share = await ShareCatalog.LoadAsync(); }
                catch (Exception ex) { SetObjStatus(Brushes.IndianRed, "Хранилище недоступно: " + ex.Message); return; }
                // The fallback keeps only storage files whose names match the installer pattern,
                // ignoring case.
                var candidates = share
                    .Where(f => Regex.IsMatch(f.Name, @"Fwinda_Setup|DORVILOR[ _-]?ID", RegexOptions.IgnoreCase))
                    .Select(f => new AppCatalog.Entry(f.Title, f.Url, f.DisplayTitle))
                    .ToList();
                if (candidates.Count == 0) { SetObjStatus(Brushes.IndianRed, "В хранилище нет установщика DORVILOR ID."); return; }
                // The file with the highest version found in its title is preselected; the
                // operator can still pick another.
                var pick = candidates.MaxBy(s => VersionInName(s.Title)) ?? candidates[0];
                var dlg = new SelectAppDialog($"{targets.Count} устр.", pick, candidates, false) { Owner = this };
                var chosen = dlg.ShowDialog();
                if (chosen != true || dlg.Selected == null) return;
                app = dlg.Selected;
            }

            if (MarsMessage.Show(
                $"Обновить агента DORVILOR ID на {targets.Count} устр.?\n\nУстановщик: {app.Title}\n\n{DevicesPreview(targets)}\n\n" +
                "Каждая машина пропадёт из MARS на 1–3 минуты. Кассовая программа не закрывается.",
                "MARS — обновление агента", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // A release hash comes from the release itself; a storage file's hash is worked out
            // from its URL, reporting progress to the status line.
            var hash = release != null
                ? ReleaseHash(release)
                : await InstallerHash.SuffixAsync(app.Url, t => SetObjStatus(Brushes.Goldenrod, t));
            // The hash suffix is appended straight after the URL with no separator, giving
            // "agentupdate:<url><hash>".
            var payload = "agentupdate:" + app.Url + hash;
            var counts = await GetOrCreateSync().SendCommandsAsync(targets.Select(d => d.MachineName), payload);
            SetObjStatus(counts.Count > 0 ? Brushes.LightGreen : Brushes.IndianRed,
                counts.Count > 0
                    ? $"Обновление отправлено на {counts.Count} машин. Через несколько минут проверьте колонку «Версия»."
                    : "Команды не отправились — нет связи с сервером.");
        }

        /// <summary>
        /// RustDesk-ID машины: сначала из открытых карточек, затем из устройств объекта.
        /// Несколько разных ID — не гадаем, возвращаем пустую строку.
        /// </summary>
        private string RustDeskIdForMachine(string machine)
        {
            // A blank machine name never matches, so it returns an empty string at once.
            if (string.IsNullOrWhiteSpace(machine)) return "";
            // Open schedule, card and selected devices are checked in that order; the first match
            // with a non-blank RustDeskId wins.
            foreach (var d in new[] { _schedDevice, _cardDevice, _selectedDevice })
                if (MachineMatches(d, machine) && !string.IsNullOrWhiteSpace(d.RustDeskId))
                    return d.RustDeskId.Trim();
            // Otherwise the loaded device list is searched; IDs are trimmed, blanks dropped and
            // duplicates merged ignoring case.
            var ids = _pizzaDevices.Where(d => MachineMatches(d, machine))
                .Select(d => d.RustDeskId?.Trim() ?? "")
                .Where(id => id.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Exactly one distinct ID is returned: two devices with "123" give "123", while "123"
            // and "456" give "".
            return ids.Count == 1 ? ids[0] : "";
        }

        /// <summary>
        /// BeginInvoke moves the work onto the UI thread, so callers on background threads can
        /// raise this safely.
        /// </summary>
        private void OnCommandBlocked(string text) => Dispatcher.BeginInvoke(() =>
        {
            var hint = "Нет разрешения на команды — подтвердите этот MARS в Sun («Операторы MARS»)";
            // The hint goes to the first visible status line among schedule, objects and devices;
            // if none is visible it is not shown.
            if (SchedStatusText.IsVisible) SchedStatusText.Text = hint;
            else if (ObjStatusText.IsVisible) ObjStatusText.Text = hint;
            else if (DevStatusText.IsVisible) DevStatusText.Text = hint;
            // The hint is updated on every call, but the message box appears at most once a
            // minute, as tracked by _lastBlockedBoxUtc.
            if (DateTime.UtcNow - _lastBlockedBoxUtc < TimeSpan.FromMinutes(1)) return;
            _lastBlockedBoxUtc = DateTime.UtcNow;
            MarsMessage.Show(this, text, "MARS — нет разрешения", MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }
}
