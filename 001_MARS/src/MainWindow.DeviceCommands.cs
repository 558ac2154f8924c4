/*
 * Sends maintenance commands to a device's agent from the agents tab and reports the outcome:
 * driver and agent updates, the player repair, the cash software update and disk cleanup. Each
 * action takes the selected device's machine name, confirms with the user, and checks that the
 * agent is online; some actions also check for admin rights. Every command then goes through
 * SendAndWaitAsync, which writes a command row, polls it, and returns the agent's reply, or null
 * on timeout, cancellation or a failed send. Each action decides for itself which reply counts as
 * final; without such a rule, the replies matched by IsProgressResponse count as intermediate.
 * Results go to the status line through SetSchedStatus and to a message box, and _systemBusy keeps
 * the two dialog-based actions from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DORVILOR.License.Releases;
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using static MARS.Services.AppCatalog;
using static MARS.Services.ShareCatalog;
using MARS.UI;
using static MARS.Constants;

namespace MARS
{
    public partial class MainWindow
    {
        // Обновление драйвера ККТ на выбранном устройстве: дистрибутив из хранилища, команда агенту.
        private async Task SchedKktUpdateAsync()
        {
            // The selected device is copied into a local, so everything after the awaits works on
            // the same device even if the selection changes meanwhile.
            if (_schedDevice == null) return;
            var dev = _schedDevice;
            SetSchedStatus(Brushes.Goldenrod, "Читаю список установщиков из хранилища DORVILOR IT files…");

            List<ShareFile> share;
            // A storage failure leaves an empty list, so the error appears on the status line and
            // is then followed by the no-installer message below.
            try { share = await ShareCatalog.LoadAsync(); }
            catch (Exception ex)
            {
                share = new List<ShareFile>();
                SetSchedStatus(Brushes.IndianRed, $"Хранилище недоступно: {ex.Message}");
            }
            // Keeps files whose name contains any of the driver markers, ignoring case.
            var kkt = share.Where(f => Regex.IsMatch(f.Name, "ККТ|KKT|DTO10|drivers10", RegexOptions.IgnoreCase))
                           .Select(f => new Entry(f.Title, f.Url, f.DisplayTitle)).ToList();
            if (kkt.Count == 0)
            {
                MarsMessage.Show(
                    "В хранилище не нашлось ни одного установщика драйвера ККТ.\n\n" +
                    "Загрузите файл вида «Драйвер KKT 10-…-windows32-setup.exe» в DORVILOR IT files и повторите.",
                    "MARS — драйвер ККТ", icon: MessageBoxImage.Warning);
                return;
            }

            // The first matching file is preselected, and only one file can be chosen.
            var dlg = new SelectAppDialog(dev.Name, kkt[0], kkt, allowMultiple: false) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.Selected == null) return;
            var app = dlg.Selected;

            var r = MarsMessage.Show(
                $"Обновить драйвер ККТ на устройстве «{dev.Name}»?\n\n" +
                $"Дистрибутив: {app.Title}\n\n" +
                "Агент закроет кассовую программу (кассир увидит предупреждение за 2 минуты), скачает установщик и сам " +
                "проведёт мастер — на кассе ничего нажимать не нужно.\n\n" +
                "«Да» — ставить в любом случае, даже если такая же версия уже установлена.\n" +
                "«Нет» — пропустить, если такая версия уже стоит.\n" +
                "«Отмена» — ничего не делать.",
                "MARS — драйвер ККТ", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return;
            // Yes forces the install, and No lets the agent skip a version that is already
            // present; Cancel has already returned above.
            bool force = r == MessageBoxResult.Yes;

            // The machine name is checked only after the dialogs, so an empty name is reported
            // after the user has already chosen.
            var machine = NullIfEmpty(dev.MachineName);
            if (machine == null)
            {
                MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS", icon: MessageBoxImage.Warning);
                return;
            }
            // Either check can stop the action, and both run before anything is hashed or sent.
            if (!ConfirmIfAgentOffline(machine, "Обновление драйвера ККТ")) return;
            if (!ConfirmIfNoAdminRights(machine, "Обновление драйвера ККТ")) return;
            SetSchedStatus(Brushes.Goldenrod, $"Отправляю команду на обновление драйвера ККТ ({(force ? "принудительно" : "если версия новее")})…");
            // Контрольная сумма дистрибутива уходит вместе с командой.
            var hashPart = await InstallerHash.SuffixAsync(app.Url, t => SetSchedStatus(Brushes.Goldenrod, t));
            // Built as kktupdate:<url>|<label>|warn=2, then |force=1 when forced, then the hash
            // suffix. The warn=2 value matches the two-minute cashier warning promised in the
            // confirmation.
            var cmd = $"kktupdate:{app.Url}|{CommandLabel(app.Title)}|warn=2" + (force ? "|force=1" : "") + hashPart;
            // Финал — ответ со штампом времени, кроме «Принято»; ждём до 45 минут.
            var update = await SendAndWaitAsync(machine, cmd, TimeSpan.FromMinutes(45), waitForFinal: true,
                isFinal: resp => resp.Contains("UTC)", StringComparison.OrdinalIgnoreCase)
                                 && !resp.TrimStart().StartsWith("Принято", StringComparison.OrdinalIgnoreCase),
                wake: true);
            // A reply starting with "Принято" never counts as final here. An agent that only
            // acknowledges therefore keeps the loop running until the 45-minute deadline, and the
            // call ends in null. The wake flag asks the agent to wake before the row is written.
            if (update == null)
            {
                SetSchedStatus(Brushes.IndianRed, "Агент не сообщил результат обновления драйвера ККТ.");
                MarsMessage.Show(
                    "Агент не сообщил результат обновления драйвера ККТ.\n\n" +
                    "Две частые причины:\n" +
                    "• на машине старая версия DORVILOR ID — она команду «kktupdate» не знает и отвечает «Принято в …», " +
                    "не начиная работу;\n" +
                    "• на машине нет активного сеанса пользователя — мастер установщика показать негде.\n\n" +
                    "Проверьте машину по RustDesk.",
                    "MARS — драйвер ККТ", icon: MessageBoxImage.Warning);
                return;
            }
            // Any mention of an error or of a skip marks the result as failed. So when the No
            // answer leads the agent to skip an installed version, the result is shown in red
            // under the not-updated title.
            bool failed = update.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
                       || update.Contains("ошибка", StringComparison.OrdinalIgnoreCase)
                       || update.Contains("пропущен", StringComparison.OrdinalIgnoreCase);
            SetSchedStatus(failed ? Brushes.IndianRed : Brushes.LightGreen, update);
            MarsMessage.Show($"Устройство «{dev.Name}»:\n\n{update}",
                failed ? "MARS — драйвер ККТ не обновлён" : "MARS — драйвер ККТ обновлён",
                icon: failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        private async void SchedAgentUpdate_Click(object sender, RoutedEventArgs e)
            => await RunBusyAsync("Обновление агента", SchedAgentUpdateAsync);

        // Агент обновляет сам себя: качает установщик, тихо его запускает и перезапускается.
        // Без релиза — ручной выбор установщика из хранилища.
        private async Task SchedAgentUpdateAsync()
        {
            if (_schedDevice == null) return;
            var dev = _schedDevice;
            // The last version the agent reported for this machine name, compared without case; it
            // is null when the machine is not in the agent list.
            string? current = _pizzaAgents.FirstOrDefault(a =>
                string.Equals(a.MachineName, dev.MachineName, StringComparison.OrdinalIgnoreCase))?.Version;

            var (release, useFallback) = await PickFromReleasesAsync("ktoid", dev.Name, current,
                t => SetSchedStatus(Brushes.Goldenrod, t));
            // No release and no fallback means nothing was chosen, so the status line is cleared
            // and no command is sent.
            if (release == null && !useFallback)
            {
                SetSchedStatus(Brushes.Gray, "");
                return;
            }

            Entry app;
            if (release != null)
            {
                // A chosen release supplies the file URL directly; the storage list is read only
                // on the fallback path.
                app = new Entry("DORVILOR ID " + release.Version, release.FileUrl, null);
            }
            else
            {
                SetSchedStatus(Brushes.Goldenrod, "Читаю список установщиков из хранилища DORVILOR IT files…");
                List<ShareFile> share;
                try { share = await ShareCatalog.LoadAsync(); }
                catch (Exception ex)
                {
                    share = new List<ShareFile>();
                    SetSchedStatus(Brushes.IndianRed, $"Хранилище недоступно: {ex.Message}");
                }
                var installers = share.Where(f => Regex.IsMatch(f.Name, @"Fwinda_Setup|DORVILOR[ _-]?ID", RegexOptions.IgnoreCase))
                                      .Select(f => new Entry(f.Title, f.Url, f.DisplayTitle)).ToList();
                if (installers.Count == 0)
                {
                    MarsMessage.Show(
                        "В хранилище нет установщика DORVILOR ID.\n\n" +
                        "Соберите его (Fwinda\\Installer\\build_installer.bat) и загрузите файл «Fwinda_Setup_<версия>.exe» " +
                        "в DORVILOR IT files, затем повторите.",
                        "MARS — обновление агента", icon: MessageBoxImage.Warning);
                    return;
                }
                // По умолчанию — самая свежая версия; остальное — в списке (ручной откат).
                var newest = installers.MaxBy(s => VersionInName(s.Title)) ?? installers[0];
                var dlg = new SelectAppDialog(dev.Name, newest, installers, allowMultiple: false) { Owner = this };
                if (dlg.ShowDialog() != true || dlg.Selected == null) return;
                app = dlg.Selected;
            }

            var machine = NullIfEmpty(dev.MachineName);
            if (machine == null)
            {
                MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS", icon: MessageBoxImage.Warning);
                return;
            }
            // Версия самой цели берётся из списка агентов уже после выбора дистрибутива.
            string? targetVersion = _pizzaAgents.FirstOrDefault(a =>
                string.Equals(a.MachineName, machine, StringComparison.OrdinalIgnoreCase))?.Version;
            var confirm = MarsMessage.Show(
                $"Обновить агента DORVILOR ID на устройстве «{dev.Name}»?\n\n" +
                $"Установщик: {app.Title}\n" +
                $"Сейчас на машине: {(string.IsNullOrWhiteSpace(targetVersion) ? "версия неизвестна" : "DORVILOR ID " + targetVersion)}\n\n" +
                "Агент скачает установщик, тихо поставит его и перезапустится — на 1–3 минуты машина пропадёт из MARS. " +
                "Кассовая программа и подключение RustDesk не закрываются.\n\n" +
                "Если на машине идёт работа с ККМ или другая установка, агент откажется — повторите позже.",
                "MARS — обновление агента", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;
            // Unlike the driver update, this action makes no admin-rights check before sending.
            if (!ConfirmIfAgentOffline(machine, "Обновление агента")) return;

            SetSchedStatus(Brushes.Goldenrod, $"Отправляю команду на обновление агента ({app.Title})…");
            // Хэш: из релиза или посчитанный по файлу из хранилища.
            var hashPart = release != null
                ? ReleaseHash(release)
                : await InstallerHash.SuffixAsync(app.Url, t => SetSchedStatus(Brushes.Goldenrod, t));
            // Unlike kktupdate, this command carries no label, warning or force flag, only the URL
            // and the hash suffix.
            string cmd = $"agentupdate:{app.Url}{hashPart}";
            // «Принято» тоже финал: так отвечает агент, который эту команду не знает.
            var update = await SendAndWaitAsync(machine, cmd, TimeSpan.FromMinutes(20), waitForFinal: true,
                isFinal: resp => resp.Contains("UTC)", StringComparison.OrdinalIgnoreCase)
                                  || resp.TrimStart().StartsWith("Принято", StringComparison.OrdinalIgnoreCase),
                wake: true);
            // Null means there was no reply within 20 minutes or the command row could not be
            // written.
            if (update == null)
            {
                SetSchedStatus(Brushes.IndianRed, "Агент не сообщил итог обновления.");
                MarsMessage.Show(
                    "Агент не сообщил итог обновления.\n\n" +
                    "Через пару минут посмотрите колонку «Версия» на вкладке агентов. Если машина так и не вышла на связь — " +
                    "проверьте её по RustDesk: возможно, установщик не смог заменить файлы.",
                    "MARS — обновление агента", icon: MessageBoxImage.Warning);
                return;
            }
            // Because the acknowledgement counts as final for this command, it arrives here within
            // seconds instead of after the 20-minute wait. It is then reported as an agent too old
            // to update itself.
            if (update.TrimStart().StartsWith("Принято", StringComparison.OrdinalIgnoreCase))
            {
                // Старый агент команду не знает и отвечает «Принято», ничего не делая.
                SetSchedStatus(Brushes.IndianRed, "На машине старая версия DORVILOR ID — сама не обновляется.");
                MarsMessage.Show(
                    $"На «{dev.Name}» стоит старая версия DORVILOR ID: она не умеет обновляться сама.\n\n" +
                    "Один раз поставьте новую версию вручную (по RustDesk запустите Fwinda_Setup), дальше обновления " +
                    "пойдут этой кнопкой.",
                    "MARS — обновление агента", icon: MessageBoxImage.Warning);
                return;
            }
            // Busy replies and skipped repeats count as failures too, so the message box uses the
            // warning icon and the not-updated title.
            bool failed = update.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
                       || update.StartsWith("Занято", StringComparison.OrdinalIgnoreCase)
                       || update.Contains("повтор пропущен", StringComparison.OrdinalIgnoreCase);
            SetSchedStatus(failed ? Brushes.IndianRed : Brushes.LightGreen, update);
            MarsMessage.Show($"Устройство «{dev.Name}»:\n\n{update}",
                failed ? "MARS — агент не обновлён" : "MARS — агент обновлён",
                icon: failed ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // «DORVILOR ID 1.7.2» / «Fwinda_Setup_1.7.2.exe» → 1.7.2. Нераспознанное имя = версия 0.0,
        // то есть файл без версии в имени всегда ниже любого распознанного.
        private static Version VersionInName(string name)
        {
            // Takes the first run of digits with one to three dotted parts, so a bare number
            // without a dot is ignored and the name ranks as 0.0. Version compares each part as a
            // number, so a minor part of ten ranks above a minor part of nine, which plain text
            // order would not give.
            var m = Regex.Match(name, @"\d+(\.\d+){1,3}");
            return m.Success && Version.TryParse(m.Value, out var v) ? v : new Version(0, 0);
        }

        private async void SchedUninstallApp_Click(object sender, RoutedEventArgs e)
            => await RunBusyAsync("Удаление ПО", SchedUninstallAppAsync);

        // Статус действия со вкладки «Агенты».
        private void SetSchedStatus(Brush color, string text)
        {
            SchedStatusText.Foreground = color;
            SchedStatusText.Text = text;
        }

        // Любая команда устройству: отправить строку в лист команд, ждать ответа, вернуть его.
        private async Task<string?> SendAndWaitAsync(string machine, string command, TimeSpan timeout,
            bool waitForFinal = false, Func<string, bool>? isFinal = null, Action<string>? progress = null,
            CancellationToken ct = default, bool wake = false)
        {
            // Every command uses the same sync instance, so its event handlers stay attached only
            // once.
            var sync = GetOrCreateSync();
            if (wake) await WakeAgentNowAsync(machine);
            // A negative row number means the command could not be written; zero means it was
            // written but its row number is unknown.
            int rowNum = await sync.SendCommandRowAsync(machine, command);
            if (rowNum < 0) return null;    // лист недоступен — сообщать нечего
            if (rowNum == 0) rowNum = -1;   // номер строки неизвестен — найдём её позже

            // The deadline is checked only before each pause, so the last read can happen up to
            // one poll interval after it. The remaining-seconds text can then show zero or less.
            var deadline = DateTime.UtcNow + timeout;
            var startedUtc = DateTime.UtcNow;
            // Each pass pauses first, so the first read comes one interval after sending, which is
            // 2 seconds early on. Cancelling the token during a pause ends the call with null.
            while (DateTime.UtcNow < deadline)
            {
                try { await Task.Delay(PollInterval(startedUtc), ct); }
                catch (OperationCanceledException) { return null; }

                // Номер строки неизвестен — ищем её по команде.
                if (rowNum < 0)
                    rowNum = await sync.FindLastCommandRowAsync(machine, command);
                // Until the row is found, the search is repeated on every pass and only the
                // waiting message is reported.
                if (rowNum < 0)
                {
                    progress?.Invoke($"Команда отправлена, жду, когда её заберёт «{machine}»…");
                    continue;
                }

                // A failed read becomes an empty response, so it is treated like "no answer yet"
                // and polling goes on.
                var (got, resp) = (await sync.ReadCommandRowAsync(rowNum)) ?? (null, "");
                if (string.IsNullOrWhiteSpace(resp))
                {
                    // Ответа ещё нет: различаем, забрал агент команду или ещё нет.
                    bool seen = got?.StartsWith("seen", StringComparison.OrdinalIgnoreCase) == true;
                    // A status starting with "seen" shows that the agent has taken the command.
                    // The remaining time is given in whole seconds: with a 300-second timeout, a
                    // read 40 seconds in shows about 260.
                    progress?.Invoke(seen
                        ? $"«{machine}» забрал команду, жду ответ… (ещё {(int)(deadline - DateTime.UtcNow).TotalSeconds} c)"
                        : $"Жду, когда «{machine}» заберёт команду… (ещё {(int)(deadline - DateTime.UtcNow).TotalSeconds} c)");
                    continue;
                }
                // A given isFinal decides on its own; otherwise any reply not recognised as
                // progress is final. When waitForFinal is false, the first non-empty reply is
                // returned even if it is only progress.
                bool final = isFinal != null ? isFinal(resp) : !IsProgressResponse(resp);
                if (waitForFinal && !final)     // промежуточный ответ — ждём дальше до финального
                {
                    progress?.Invoke(resp);
                    continue;
                }
                return resp;
            }
            return null;
        }

        // Промежуточный ответ агента (очередь, скачивание, установка, этапы) — ещё не итог.
        private static bool IsProgressResponse(string resp) =>
            resp.StartsWith("Ожидает очереди", StringComparison.OrdinalIgnoreCase)
            || resp.Contains("подбираю тихий режим", StringComparison.OrdinalIgnoreCase)
            || resp.Contains("попытка", StringComparison.OrdinalIgnoreCase)
            || resp.StartsWith("Скачивание", StringComparison.OrdinalIgnoreCase)
            || resp.StartsWith("Скачано", StringComparison.OrdinalIgnoreCase)
            || resp.Contains("Устанавливаю", StringComparison.OrdinalIgnoreCase)
            || resp.Contains("download started", StringComparison.OrdinalIgnoreCase)
            || resp.StartsWith("Проверяю", StringComparison.OrdinalIgnoreCase)
            || resp.StartsWith("Этап", StringComparison.OrdinalIgnoreCase)
            || resp.StartsWith("Stage", StringComparison.OrdinalIgnoreCase)
            || resp.Contains("процент", StringComparison.OrdinalIgnoreCase)
            || resp.Contains("percent", StringComparison.OrdinalIgnoreCase);

        // Ответ «APPS:a|b|… (время UTC)» → список приложений; хвост «(YYYY-MM-DD HH:mm:ss UTC)» отрезаем.
        private static List<string>? ParseAppsResponse(string resp)
        {
            // Example: "APPS:a|b| a |…|B" followed by a UTC stamp becomes the list a, b. The stamp
            // is cut off, entries are trimmed, empty ones dropped and … placeholders removed, and
            // duplicates that differ only in case keep their first spelling. Any reply not
            // starting with APPS: gives null, not an empty list.
            resp = Regex.Replace(resp.Trim(), @"\s*\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$", "");
            if (!resp.StartsWith("APPS:", StringComparison.OrdinalIgnoreCase)) return null;
            // The slice skips the five characters of the prefix, which the case-insensitive check
            // above has already confirmed.
            return resp[5..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            .Where(s => s != "…")
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
        }

        // Какое ПО обновляется на устройстве выбранного типа; для остальных типов — недоступно
        private static (string AppId, string AppName, string ActionLabel)? AppForDeviceType(string type) => type switch
        {
            "restaurant_cash" or "delivery_cash" => ("cashier", "Касса Norlalor (ресторан и доставка)", "🔄 Обновить кассу"),
            "kiosk"                              => ("kiosk", "Киоск Norlalor", "🔄 Обновить киоск"),
            _                                    => null
        };

        // Кнопка обновления ПО видна только на кассе/киоске, у других типов устройств — скрыта
        private void ShowAppUpdateButton(string deviceType)
        {
            // Only the two cash types and the kiosk map to software, so every other type hides the
            // update button.
            var app = AppForDeviceType(deviceType);
            SchedAppUpdateButton.Visibility = app == null ? Visibility.Collapsed : Visibility.Visible;
            if (app != null)
            {
                // Подпись кнопки — без эмодзи в начале: иконка уже в кнопке.
                var appLabel = app.Value.ActionLabel.Length > 2 && char.IsSurrogate(app.Value.ActionLabel[0])
                    ? app.Value.ActionLabel[2..].TrimStart()
                    : app.Value.ActionLabel;
                // When the content is a panel whose first child is a text block, only that text
                // changes and the icon stays. Any other content is replaced by the full label,
                // emoji included.
                if (SchedAppUpdateButton.Content is System.Windows.Controls.StackPanel sp
                    && sp.Children.Count > 0 && sp.Children[0] is System.Windows.Controls.TextBlock tb)
                    tb.Text = appLabel;
                else
                    SchedAppUpdateButton.Content = app.Value.ActionLabel;   // старый вид без иконки — на всякий
            }
            // Кнопка-иконка Fonmix: только на устройствах бренда Solrilor
            SchedFonmixButton.Visibility = IsSolrilorDevice(_schedDevice) ? Visibility.Visible : Visibility.Collapsed;
        }

        private bool IsSolrilorDevice(Device? device)
        {
            // The brand is found through the device's site and then that site's client. A missing
            // device or site gives false, while a missing client is passed on to BrandOf as null.
            if (device == null) return false;
            var site = _pizzaSites.FirstOrDefault(s => s.Id == device.SiteId);
            if (site == null) return false;
            var client = _pizzaClients.FirstOrDefault(c => c.Id == site.ClientId);
            return BrandOf(site, client) == "solrilor";
        }

        private async void SchedFonmix_Click(object sender, RoutedEventArgs e)
            => await RunBusyAsync("Починка Fonmix", SchedFonmixAsync);

        private async Task SchedFonmixAsync()
        {
            if (_schedDevice == null) return;
            var dev = _schedDevice;
            var machine = NullIfEmpty(dev.MachineName);
            if (machine == null)
            {
                MarsMessage.Show("У устройства не заполнен MachineName — команда никуда не уйдёт.", "MARS", icon: MessageBoxImage.Warning);
                return;
            }
            var btn = MarsMessage.Show(
                $"Починить Fonmix на «{dev.Name}»?\n\n" +
                "Агент закроет зависший плеер, выдаст права на его папки, поправит ярлык и запустит плеер заново. " +
                "Переустановки нет, ключ точки не нужен.\n\n" +
                "«Да» — ещё и сбросить кеш (если плеер пишет про локальный кеш или уже не помогло без сброса; музыка скачается заново).\n" +
                "«Нет» — без сброса кеша.\n" +
                "«Отмена» — ничего не делать.",
                "MARS — Fonmix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (btn == MessageBoxResult.Cancel) return;
            // Yes adds |cache=1 to the command; No sends the plain repair command.
            bool cache = btn == MessageBoxResult.Yes;
            if (!ConfirmIfAgentOffline(machine, "Починка Fonmix")) return;
            SetSchedStatus(Brushes.Goldenrod, "Отправляю команду: починка Fonmix…");
            // Финал — ответ со штампом времени или «Не поддерживается».
            var response = await SendAndWaitAsync(machine, "fonmix:repair" + (cache ? "|cache=1" : ""), TimeSpan.FromMinutes(5),
                waitForFinal: true, isFinal: resp => resp.Contains("UTC)", StringComparison.OrdinalIgnoreCase)
                                                  || resp.TrimStart().StartsWith("Не поддерживается", StringComparison.OrdinalIgnoreCase),
                wake: true);
            // Null means no final reply came within five minutes or the command could not be
            // written.
            if (response == null)
            {
                SetSchedStatus(Brushes.IndianRed, "Агент не сообщил итог починки Fonmix.");
                MarsMessage.Show("Агент не сообщил итог починки Fonmix за 5 минут. Проверьте машину по RustDesk.",
                    "MARS — Fonmix", icon: MessageBoxImage.Warning);
            }
            else
            {
                // Only a reply with this prefix counts as success, so a "Не поддерживается" reply
                // or any other final text is shown as a failure.
                bool ok = response.StartsWith("Fonmix запущен", StringComparison.OrdinalIgnoreCase);
                SetSchedStatus(ok ? Brushes.LightGreen : Brushes.IndianRed, response);
                MarsMessage.Show($"Устройство «{dev.Name}»:\n\n{response}",
                    ok ? "MARS — Fonmix работает" : "MARS — Fonmix не запустился",
                    icon: ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        private void SchedAppUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when no device is selected or when another dialog action holds
            // _systemBusy.
            if (_schedDevice == null || _systemBusy) return;
            var dev = _schedDevice;
            var machine = NullIfEmpty(dev.MachineName);
            if (machine == null)
            {
                MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS", icon: MessageBoxImage.Warning);
                return;
            }
            // The device type decides the application id and name passed to the dialog; a type
            // without cash software only gets an informational message.
            var app = AppForDeviceType(dev.Type);
            if (app == null)
            {
                MarsMessage.Show($"«{dev.Name}» — это {DeviceTypes.Label(dev.Type).ToLowerInvariant()}. " +
                                 "Кассового ПО на нём нет, обновлять нечего.", "MARS", icon: MessageBoxImage.Information);
                return;
            }

            if (!ConfirmIfAgentOffline(machine, "Обновление кассового ПО")) return;
            // ShowDialog blocks until the dialog closes, so the busy flag covers the dialog's
            // whole lifetime, and finally clears it even if the dialog throws.
            _systemBusy = true;
            try
            {
                // The dialog sends its own commands through this delegate. Each command waits up
                // to 5 minutes for a reply that ends in a UTC stamp, passes intermediate replies
                // to the dialog's progress, and returns null when the dialog cancels the token. No
                // wake request is sent from here.
                var dlg = new AppUpdateDialog(dev.Name, app.Value.AppId, app.Value.AppName,
                    (command, progress, ct) => SendAndWaitAsync(machine, command, TimeSpan.FromMinutes(5),
                        waitForFinal: true, isFinal: IsFinalResponse, progress: progress.Report, ct: ct)) { Owner = this };
                dlg.ShowDialog();

                SetSchedStatus(Brushes.Gray, "Окно обновления кассы закрыто");
            }
            finally { _systemBusy = false; }
        }

        private void SchedCleanTemp_Click(object sender, RoutedEventArgs e)
        {
            if (_schedDevice == null || _systemBusy) return;
            var dev = _schedDevice;
            var machine = NullIfEmpty(dev.MachineName);
            if (machine == null)
            {
                MarsMessage.Show("У устройства не заполнен MachineName (привяжите агента в «Пиццерии»).", "MARS", icon: MessageBoxImage.Warning);
                return;
            }
            if (!ConfirmIfAgentOffline(machine, "Очистка места")) return;
            // Cleanup, unlike the cash update, also needs admin rights on the agent.
            if (!ConfirmIfNoAdminRights(machine, "Очистка места")) return;

            _systemBusy = true;
            try
            {
                // Same delegate shape as the cash update, but each command may wait up to 30
                // minutes.
                var dlg = new CleanupDialog(dev.Name,
                    (command, progress, ct) => SendAndWaitAsync(machine, command, TimeSpan.FromMinutes(30),
                        waitForFinal: true, isFinal: IsFinalResponse, progress: progress.Report, ct: ct)) { Owner = this };
                dlg.ShowDialog();

                SetSchedStatus(Brushes.Gray, "Окно очистки закрыто");
            }
            finally { _systemBusy = false; }
        }

        // Финальный ответ команды оканчивается штампом UTC в скобках: "… (2026-04-23 19:40:00 UTC)".
        private static bool IsFinalResponse(string response) =>
            Regex.IsMatch(response.Trim(), @"\(\d{4}-\d{2}-\d{2} [\d:]+ UTC\)$");
    }
}
