/*
 * Drives a fiscal cash register through the delegates in the nested Api class. Each button handler
 * confirms with the user where needed, then hands a command to RunAsync, which returns typed
 * KktAnswer results, or to RunRawAsync, which returns raw text replies for the service and
 * window-settings tabs; the returned data is then rendered into the tabs. Both runners share the
 * _busy flag, so only one command is in flight, and both lock the controls through UpdateButtons
 * while they wait. Raw replies carry a prefix such as KKTKKM:, KKTTOKEN:, KKTSET: or KKTERR:
 * followed by key=value pairs that Pairs splits on '|'. Apply keeps _status current, and closing
 * while connected or busy is deferred until a disconnect has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MARS;
using MARS.UI;
using Microsoft.Win32;

namespace MARS.Dialogs
{
    /// <summary>
    /// Окно управления ККМ на устройстве.
    /// ККМ физически подключена только к этой кассе, и драйвер лежит только в агенте DORVILOR ID.
    /// Удалённого Рабочего стола с MARS на кассу нет — команды идут агенту и возвращают результат.
    /// </summary>
    public partial class KktDialog : Window
    {
        /// <summary>Сколько ждать ответа на команды сервиса ККМ и окна ККТ.</summary>
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// One-shot flags for the two tabs that query the register when first shown. WPF raises
        /// Loaded again when a tab's content re-enters the visual tree, and these flags keep that
        /// from re-sending kkt:kkm-status or kkt:settings-get.
        /// </summary>
        private bool _kkmLoaded, _kwLoaded;

        /// <summary>
        /// Takes the initial status from the caller rather than querying it. With refreshOnOpen,
        /// the Refresh delegate runs from the Loaded event, after the window exists, instead of
        /// inside the constructor.
        /// </summary>
        public KktDialog(string deviceName, string machineName, KktStatus status, Api api, bool refreshOnOpen = false)
        {
            // InitializeComponent must come first, because Apply and the text assignments below
            // touch named controls that exist only after it runs.
            InitializeComponent();
            _deviceName = deviceName;
            _status = status;
            _api = api;
            if (refreshOnOpen)
                Loaded += async (_, _) => await RunAsync("Спрашиваю состояние ККМ…", _api.Refresh);

            Title = "ККМ — " + deviceName;
            HeaderText.Text = $"ККМ на устройстве «{deviceName}»";
            SubHeaderText.Text = $"Машина: {machineName}. Команды выполняет агент DORVILOR ID — драйвер ККТ загружен в него, подключаться по RustDesk не нужно.";
            // The default check period runs from the first day of the current month to today, in
            // the dd.MM.yyyy form that TryParseDate accepts.
            ChecksFromBox.Text = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("dd.MM.yyyy");
            ChecksToBox.Text = DateTime.Today.ToString("dd.MM.yyyy");

            // Apply runs last, after _status is set, because it renders every status field and
            // calls UpdateButtons, which enables controls from _status.Connected.
            Apply(_status);
        }

        /// <summary>
        /// The delegates that reach the agent; every command in this dialog goes through them.
        /// </summary>
        private readonly KktDialog.Api _api;
        private readonly string _deviceName;
        /// <summary>
        /// The latest known register state. Apply replaces it whenever an answer carries a status,
        /// and UpdateButtons, OnClosing and the token prompt read it.
        /// </summary>
        private KktStatus _status;
        /// <summary>
        /// True while a command from RunAsync or RunRawAsync is awaited. Both runners refuse to
        /// start another command, and most buttons are disabled while this is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set just before the final Close so that the nested OnClosing lets the window close
        /// instead of starting another disconnect.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Records a close request that arrived while a command was running. The finally block of
        /// the runner that owns the command picks it up and closes once the command returns.
        /// </summary>
        private bool _closeWhenFree;
        /// <summary>
        /// The last block report shown, kept so BlockCopy_Click can rebuild a text copy;
        /// ClearCheckResults sets it back to null.
        /// </summary>
        private BlockReport? _block;
        /// <summary>
        /// The registration number from the last service-status or token reply, offered as the
        /// default in KkmTokenSet_Click; empty when none has been received.
        /// </summary>
        private string _kkmRnm = "";

        private async void Refresh_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Спрашиваю состояние ККМ…", _api.Refresh);

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Connecting asks first, because the agent closes the checkout programs that hold the
            // register, and they stay closed until restarted by hand.
            if (MarsMessage.Show("Подключиться к ККМ на «" + _deviceName + "»?\n\n"
                    + "Агент закроет то, что держит кассу: Сириус Касса, Сириус Терминал и тест драйвера ККТ. "
                    + "Пока идёт работа, пробить чек на этой кассе нельзя — после «Отключить» программы нужно будет запустить заново.",
                    "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;

            // An empty address is still passed to Connect. In that case the wait text describes a
            // COM-port search instead of a network connection.
            var ip = IpBox.Text.Trim();
            await RunAsync(ip.Length > 0 ? "Подключаю ККМ по адресу " + ip + "…" : "Ищу ККМ на COM-портах кассы…",
                () => _api.Connect(ip));
        }

        private async void Disconnect_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Закрываю связь с ККМ…", _api.Disconnect);

        private async void ShiftOpen_Click(object sender, RoutedEventArgs e)
        {
            if (MarsMessage.Show("Открыть смену на «" + _deviceName + "»?",
                    "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            await RunAsync("Открываю смену…", () => _api.Shift(true));
        }

        private async void ShiftClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing the shift prints a Z-report that cannot be undone, so this prompt uses the
            // warning icon and needs an explicit Yes.
            if (MarsMessage.Show("Закрыть смену на «" + _deviceName + "»?\n\n"
                    + "Касса напечатает Z-отчёт. Отменить это нельзя, а новая смена откроется первым же чеком кассира.",
                    "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            await RunAsync("Закрываю смену (Z-отчёт)…", () => _api.Shift(false));
        }

        private async void ToiletGet_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Читаю код от туалета из клише…", _api.ToiletGet);

        private async void ToiletSet_Click(object sender, RoutedEventArgs e)
        {
            // The code is trimmed and must not be empty. The confirmation quotes exactly the text
            // that will be written into the receipt header.
            var code = ToiletBox.Text.Trim();
            if (code.Length == 0)
            {
                MarsMessage.Show("Введите код от туалета.", "MARS — ККМ",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return;
            }
            if (MarsMessage.Show($"Записать код «{code}» в клише кассы «{_deviceName}»?\n\n"
                    + "Он будет печататься в шапке каждого чека.", "MARS — ККМ",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            await RunAsync("Записываю код «" + code + "» в клише…", () => _api.ToiletSet(code));
        }

        private async void ToiletRemove_Click(object sender, RoutedEventArgs e)
        {
            // ToiletRemove is optional in Api; when the host did not supply it, the button does
            // nothing.
            if (_api.ToiletRemove == null) return;
            if (MarsMessage.Show(this, "Убрать код от туалета из клише?\n\n"
                    + "Строка с кодом пропадёт из шапки чека — на чеках кода больше не будет.",
                    "ККМ — код от туалета", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            // The wrapper clears the input box only when removal succeeded and no code came back.
            // RunAsync writes ToiletBox only for a non-null ToiletCode, so without this step the
            // old code would stay visible.
            await RunAsync("Убираю код от туалета из клише…", async () =>
            {
                var answer = await _api.ToiletRemove();
                if (answer.Ok && answer.ToiletCode == null) ToiletBox.Text = "";
                return answer;
            });
        }

        private async void DocsExport_Click(object sender, RoutedEventArgs e)
        {
            // DocsExport is also optional. AskLong shows the same long-operation confirmation used
            // for reading checks.
            if (_api.DocsExport == null) return;
            if (!AskLong("Дописать архив чеков в «Документы» на кассе")) return;
            // The answer's message is also copied into DocsExportText. The status line is
            // overwritten by the next command, while this label keeps the export result.
            await RunAsync("Дописываю архив чеков в «Документы» на кассе — это надолго…", async () =>
            {
                var answer = await _api.DocsExport();
                DocsExportText.Text = answer.Message;
                return answer;
            });
        }

        // --- Сервис ККМ ---

        private async void KkmService_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the first Loaded event triggers the query; later refreshes go through
            // KkmStatus_Click.
            if (_kkmLoaded) return;
            _kkmLoaded = true;
            await KkmStatusAsync();
        }

        private async void KkmStatus_Click(object sender, RoutedEventArgs e) => await KkmStatusAsync();

        private async Task KkmStatusAsync()
        {
            // A null reply means busy, no Raw delegate, no answer or an exception. RunRawAsync has
            // already reported each of these in the status line except the busy case, so nothing
            // more is done here.
            var resp = await RunRawAsync("Спрашиваю состояние сервиса ККМ…", "kkt:kkm-status", ServiceTimeout);
            if (resp != null) ShowKkm(resp);
        }

        /// <summary>
        /// The agent's state word is matched case-insensitively. An empty state gives the "unknown"
        /// text, and any other unrecognised word is returned as received, in its original case.
        /// </summary>
        private static string KkmStateName(string state) => state.ToLowerInvariant() switch
        {
            "online"   => "на связи с сервисом, задачи принимаются",
            "notbound" => "касса не привязана к сервису",
            "notoken"  => "нет токена кассы — введите его",
            "off"      => "выключен: задачи не принимаются",
            "error"    => "ошибка связи с сервисом",
            ""         => "неизвестно",
            _          => state
        };

        /// <summary>Короткая строка для карточки устройства: «Сервис ККМ: работает, задачи принимаются».</summary>
        public static string KkmSummary(string? resp)
        {
            // Checks run in this order: no reply, a reply that IsUnknownKktCommand flags, an error
            // reply, a reply without the KKTKKM: prefix (returned verbatim), and finally the
            // pairs. For example, state=online|rnm=5|pending=3|deferred=0 gives the online text,
            // then "РНМ 5" and "в очереди 3"; deferred=0 and the missing archive key are dropped.
            if (resp == null) return "нет ответа";
            if (MainWindow.IsUnknownKktCommand(resp)) return "модуль ККТ старый — обновите до 1.0.18";
            var problem = Problem(resp);
            if (problem != null) return problem;
            if (!resp.StartsWith("KKTKKM:", StringComparison.OrdinalIgnoreCase)) return resp;
            var p = Pairs(resp["KKTKKM:".Length..]);
            var parts = new List<string> { KkmStateName(V(p, "state")) };
            if (V(p, "rnm").Length > 0) parts.Add("РНМ " + V(p, "rnm"));
            if (V(p, "pending").Length > 0 && V(p, "pending") != "0") parts.Add("в очереди " + V(p, "pending"));
            if (V(p, "deferred").Length > 0 && V(p, "deferred") != "0") parts.Add("отложено " + V(p, "deferred"));
            if (V(p, "archive").Length > 0) parts.Add("архив по " + V(p, "archive"));
            return string.Join(", ", parts);
        }

        private void ShowKkm(string resp)
        {
            // Errors go to both the state label and the status line. A reply without the prefix
            // goes only to the status line and leaves the earlier details on screen.
            var error = Problem(resp);
            if (error != null) { KkmStateText.Text = error; SetStatus(Brushes.IndianRed, error); return; }
            if (!resp.StartsWith("KKTKKM:", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(Brushes.IndianRed, "Непонятный ответ: " + resp); return;
            }
            var p = Pairs(resp["KKTKKM:".Length..]);
            // _kkmRnm is overwritten even with an empty value, so a reply without rnm clears the
            // default that the token prompt offers.
            _kkmRnm = V(p, "rnm");
            KkmStateText.Text = "Сервис ККМ: " + KkmStateName(V(p, "state"));

            // The token itself is never shown here. Only token=1 counts as present; any other
            // value, or a missing key, reads as absent.
            var rows = new List<string> { "Токен: " + (V(p, "token") == "1" ? "есть" : "нет") };
            if (_kkmRnm.Length > 0) rows.Add("РНМ: " + _kkmRnm);
            if (V(p, "inn").Length > 0) rows.Add("ИНН: " + V(p, "inn"));
            if (V(p, "archive").Length > 0) rows.Add("Архив чеков отправлен по: " + V(p, "archive"));
            if (V(p, "pending").Length > 0) rows.Add("Задач в очереди: " + V(p, "pending"));
            if (V(p, "deferred").Length > 0) rows.Add("Отложено (касса была занята): " + V(p, "deferred"));
            if (V(p, "note").Length > 0) rows.Add(V(p, "note"));
            KkmDetailsText.Text = string.Join("\n", rows);

            // The enabled box always follows the reply, and a missing key means unchecked. The
            // test box changes only when env is sent, so a reply without env keeps the user's
            // choice.
            KkmEnabledBox.IsChecked = V(p, "enabled") == "1";
            if (V(p, "env").Length > 0) KkmTestBox.IsChecked = V(p, "env").Equals("test", StringComparison.OrdinalIgnoreCase);
            SetStatus(Brushes.LightGreen, KkmStateText.Text);
        }

        private async void KkmSet_Click(object sender, RoutedEventArgs e)
        {
            // Both values are read before the prompt, so the confirmation and the command describe
            // the same settings.
            bool enabled = KkmEnabledBox.IsChecked == true, test = KkmTestBox.IsChecked == true;
            if (MarsMessage.Show(this, $"Применить на кассе «{_deviceName}»?\n\n"
                    + $"• Принимать задачи: {(enabled ? "да" : "нет")}\n"
                    + $"• Сервер: {(test ? "ТЕСТОВЫЙ" : "боевой")}\n\n"
                    + (test ? "На тестовом сервере касса не получит настоящих задач.\n" : "")
                    + (enabled ? "" : "Пока выключено, задачи с сервера на этой кассе выполняться не будут.\n"),
                    "ККМ — сервис", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            // In requests, the pairs after '|' are separated by spaces, e.g.
            // "kkt:kkm-set|enabled=0 env=test". The reply is a KKTKKM: status that ShowKkm
            // renders.
            var resp = await RunRawAsync("Меняю настройки сервиса ККМ…",
                $"kkt:kkm-set|enabled={(enabled ? 1 : 0)} env={(test ? "test" : "prod")}", ServiceTimeout);
            if (resp != null) ShowKkm(resp);
        }

        private async void KkmTokenGet_Click(object sender, RoutedEventArgs e)
        {
            // The token is only fetched after an explicit Yes, since the prompt warns that it lets
            // anyone queue tasks for this register.
            if (MarsMessage.Show(this, "Показать токен кассы?\n\n"
                    + "Токен — секрет: с ним можно ставить задачи этой кассе. "
                    + "Через полторы минуты касса сама скроет его в таблице обмена.",
                    "ККМ — токен", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            var resp = await RunRawAsync("Спрашиваю токен кассы…", "kkt:kkm-token-get", ServiceTimeout);
            if (resp == null) return;
            var error = Problem(resp);
            if (error != null) { SetStatus(Brushes.IndianRed, error); return; }
            if (!resp.StartsWith("KKTTOKEN:", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(Brushes.IndianRed, "Непонятный ответ: " + resp); return;
            }
            var p = Pairs(resp["KKTTOKEN:".Length..]);
            var token = V(p, "token");
            KkmTokenBox.Text = token;
            // Copy is enabled only when a token came back, so KkmTokenCopy_Click always has text
            // to copy.
            KkmTokenCopyButton.IsEnabled = token.Length > 0;
            // Unlike ShowKkm, an empty rnm here keeps the previous _kkmRnm.
            if (V(p, "rnm").Length > 0) _kkmRnm = V(p, "rnm");
            SetStatus(token.Length > 0 ? Brushes.LightGreen : Brushes.Goldenrod,
                token.Length > 0
                    ? "Токен кассы (РНМ " + V(p, "rnm") + ") показан. Не пересылайте его в чаты."
                    : "Токена на кассе нет." + (V(p, "note").Length > 0 ? " " + V(p, "note") : ""));
        }

        private void KkmTokenCopy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard.SetText can throw when another process holds the clipboard; that error
            // goes to the status line.
            if (KkmTokenBox.Text.Length == 0) return;
            try { Clipboard.SetText(KkmTokenBox.Text); SetStatus(Brushes.LightGreen, "Токен скопирован в буфер обмена."); }
            catch (Exception ex) { SetStatus(Brushes.IndianRed, "Не скопировалось: " + ex.Message); }
        }

        private async void KkmTokenSet_Click(object sender, RoutedEventArgs e)
        {
            // The default RNM is the one from the last service reply, else the status record's
            // RegNumber, else empty. A null result from either prompt ends the flow.
            var rnm = PromptDialog.Show(this, "ККМ — токен", "РНМ кассы:", _kkmRnm.Length > 0 ? _kkmRnm : _status.RegNumber ?? "",
                "Регистрационный номер ККТ, к которому относится токен.");
            if (rnm == null) return;
            var token = PromptDialog.Show(this, "ККМ — токен", "Токен для РНМ " + rnm + ":", "",
                "Токен — секрет. Он уйдёт на кассу командой и будет храниться там.");
            if (token == null) return;
            // The command is '|'-separated, so a '|' in either value would shift the fields.
            // Whitespace is refused as well.
            if (rnm.Contains('|') || token.Contains('|') || rnm.Any(char.IsWhiteSpace) || token.Any(char.IsWhiteSpace))
            {
                SetStatus(Brushes.IndianRed, "В РНМ и токене не должно быть пробелов и символа «|».");
                return;
            }

            // The format is kkt:kkm-token-set|<rnm>|<token>. An overwrite resends the same string
            // with |force=1 appended.
            var command = "kkt:kkm-token-set|" + rnm + "|" + token;
            var resp = await RunRawAsync("Записываю токен на кассу…", command, ServiceTimeout);
            if (resp == null) return;
            // Чтобы не затереть чужой токен: просит подтверждение и шлёт ту же команду с force=1.
            if (resp.StartsWith("KKTERR:", StringComparison.OrdinalIgnoreCase)
                && resp.Contains("токен", StringComparison.OrdinalIgnoreCase)
                && (resp.Contains("друг", StringComparison.OrdinalIgnoreCase) || resp.Contains("force", StringComparison.OrdinalIgnoreCase)))
            {
                // The agent's text after KKTERR: is shown, so the user sees the conflict as the
                // register describes it before choosing to overwrite.
                if (MarsMessage.Show(this, "На кассе уже записан другой токен:\n\n" + resp["KKTERR:".Length..].Trim()
                        + "\n\nПерезаписать его новым?", "ККМ — токен",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                { SetStatus(Brushes.Goldenrod, "Токен не изменён."); return; }
                // There is only one retry: the forced reply goes straight to the checks below,
                // without a second conflict prompt.
                resp = await RunRawAsync("Перезаписываю токен на кассе…", command + "|force=1", ServiceTimeout);
                if (resp == null) return;
            }
            var error = Problem(resp);
            if (error != null) { SetStatus(Brushes.IndianRed, error); return; }
            // A reply without the KKTTOKEN: prefix gives an empty dictionary, so result reads as
            // empty and the reply is reported as not understood.
            var p = resp.StartsWith("KKTTOKEN:", StringComparison.OrdinalIgnoreCase) ? Pairs(resp["KKTTOKEN:".Length..]) : new Dictionary<string, string>();
            if (V(p, "result").Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                // After a write, the box is emptied and copy is disabled, so a token read earlier
                // is not left on screen next to the new one.
                KkmTokenBox.Text = ""; KkmTokenCopyButton.IsEnabled = false;
                SetStatus(Brushes.LightGreen, "Токен записан (РНМ " + V(p, "rnm") + ").");
                // The service status is refreshed afterwards. This works because the RunRawAsync
                // call above has already cleared _busy.
                await KkmStatusAsync();
            }
            else SetStatus(Brushes.IndianRed, "Непонятный ответ: " + resp);
        }

        /// <summary>
        /// Кнопки сервиса ККМ и окна ККТ не требуют открытой связи с ККМ.
        /// </summary>
        private void UpdateServiceButtons(bool connected)
        {
            if (KkmStatusButton is null) return;
            // Only removing the code and exporting documents need the open connection; the service
            // and window-settings buttons depend on _busy alone.
            ToiletRemoveButton.IsEnabled = !_busy & connected;
            DocsExportButton.IsEnabled = !_busy & connected;
            KkmStatusButton.IsEnabled = !_busy; KkmSetButton.IsEnabled = !_busy;
            KkmTokenGetButton.IsEnabled = !_busy; KkmTokenSetButton.IsEnabled = !_busy;
            KwReadButton.IsEnabled = !_busy; KwSaveButton.IsEnabled = !_busy;
        }

        /// <summary>Разбивает «k=v|k=v» в словарь. Пара без «=» отбрасывается.</summary>
        private static Dictionary<string, string> Pairs(string body)
        {
            // Keys are case-insensitive, and a repeated key keeps its last value. Values are split
            // at the first '=', so "note=a=b" stores "a=b", while "flag" and "=x" are dropped. For
            // example, "state=online|rnm=7" gives state→online and rnm→7.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in body.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0].Length > 0) result[kv[0].Trim()] = kv[1].Trim();
            }
            return result;
        }

        /// <summary>
        /// A missing key reads as an empty string, so callers test Length &gt; 0 instead of
        /// handling absence.
        /// </summary>
        private static string V(Dictionary<string, string> p, string key) => p.TryGetValue(key, out var v) ? v : "";

        // --- Настройки окна ККТ на кассе ---

        private async void KktWindowSettings_Loaded(object sender, RoutedEventArgs e)
        {
            // This is the same first-show guard as the service tab, using _kwLoaded.
            if (_kwLoaded) return;
            _kwLoaded = true;
            await KwReadAsync();
        }

        private async void KwRead_Click(object sender, RoutedEventArgs e) => await KwReadAsync();

        private async Task KwReadAsync()
        {
            // The reply comes back as KKTSET: pairs or an error, and ShowKw handles both.
            var resp = await RunRawAsync("Читаю настройки окна ККТ на кассе…", "kkt:settings-get", ServiceTimeout);
            if (resp != null) ShowKw(resp);
        }

        private void ShowKw(string resp)
        {
            // An error replaces the tab's state text; a reply with an unexpected prefix only
            // changes the status line and leaves the form as it was.
            var problem = Problem(resp);
            if (problem != null) { KwStateText.Text = problem; SetStatus(Brushes.IndianRed, problem); return; }
            if (!resp.StartsWith("KKTSET:", StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(Brushes.IndianRed, "Непонятный ответ: " + resp); return;
            }
            var p = Pairs(resp["KKTSET:".Length..]);
            // A flag is on only for the literal value 1; absent flags uncheck their boxes.
            KwAutoConnectBox.IsChecked = V(p, "autoconnect") == "1";
            KwTrayBox.IsChecked = V(p, "tray") == "1";
            KwTrayNotifyBox.IsChecked = V(p, "traynotify") == "1";
            // Any mode other than ip, including a missing one, selects USB.
            var ip = V(p, "mode").Equals("ip", StringComparison.OrdinalIgnoreCase);
            KwIpRadio.IsChecked = ip; KwUsbRadio.IsChecked = !ip;
            KwIpBox.Text = V(p, "ip");
            KwPortBox.Text = V(p, "port");
            // The COM port and theme are shown only as text. The form has no fields for them, and
            // KwSave_Click does not send them.
            var extra = new List<string>();
            if (V(p, "com").Length > 0) extra.Add("COM: " + V(p, "com"));
            if (V(p, "theme").Length > 0) extra.Add("тема: " + V(p, "theme"));
            KwStateText.Text = "Прочитано с кассы." + (extra.Count > 0 ? " " + string.Join(", ", extra) + "." : "");
            SetStatus(Brushes.LightGreen, "Настройки окна ККТ прочитаны.");
        }

        private async void KwSave_Click(object sender, RoutedEventArgs e)
        {
            // Validation order: IP mode needs a parseable address; a port, if typed, must be
            // 1–65535; a typed address must parse even in USB mode, because it is still sent.
            bool ip = KwIpRadio.IsChecked == true;
            var host = KwIpBox.Text.Trim();
            var portText = KwPortBox.Text.Trim();
            if (ip && !System.Net.IPAddress.TryParse(host, out _))
            { SetStatus(Brushes.IndianRed, "Укажите IP кассы, например 192.168.1.50."); return; }
            if (portText.Length > 0 && (!int.TryParse(portText, out var port) || port < 1 || port > 65535))
            { SetStatus(Brushes.IndianRed, "Порт — число от 1 до 65535."); return; }
            if (host.Length > 0 && !System.Net.IPAddress.TryParse(host, out _))
            { SetStatus(Brushes.IndianRed, "IP указан неверно."); return; }

            // For example, IP mode with only tray on gives "kkt:settings-set|autoconnect=0 tray=1
            // traynotify=0 mode=ip ip=<address> port=<port>". An empty address or port is left out
            // rather than sent blank.
            var command = "kkt:settings-set|"
                + $"autoconnect={(KwAutoConnectBox.IsChecked == true ? 1 : 0)}"
                + $" tray={(KwTrayBox.IsChecked == true ? 1 : 0)}"
                + $" traynotify={(KwTrayNotifyBox.IsChecked == true ? 1 : 0)}"
                + " mode=" + (ip ? "ip" : "usb")
                + (host.Length > 0 ? " ip=" + host : "")
                + (portText.Length > 0 ? " port=" + portText : "");
            var resp = await RunRawAsync("Сохраняю настройки окна ККТ на кассе…", command, ServiceTimeout);
            if (resp == null) return;
            // ShowKw reloads the form from the reply, so after a save the fields show what the
            // register reports. The status line is then replaced with the saved message, but only
            // for a valid KKTSET: reply.
            ShowKw(resp);
            if (Problem(resp) == null && resp.StartsWith("KKTSET:", StringComparison.OrdinalIgnoreCase))
                SetStatus(Brushes.LightGreen, "Настройки окна ККТ сохранены на кассе.");
        }

        /// <summary>
        /// Отправляет агенту команду как есть и возвращает его сырой ответ; null — ответа нет.
        /// </summary>
        private async Task<string?> RunRawAsync(string waitText, string command, TimeSpan timeout)
        {
            // A busy dialog returns null without a message; callers treat null as "no result" and
            // stop.
            if (_busy) return null;
            // Raw is optional in Api, so the service and window-settings commands work only when
            // the host provides it.
            if (_api.Raw == null)
            {
                SetStatus(Brushes.IndianRed, "Эта версия MARS не умеет отправлять такую команду.");
                return null;
            }
            // This is the same locking sequence as RunAsync: mark busy, show the wait text, then
            // disable controls.
            _busy = true;
            SetStatus(Brushes.Goldenrod, waitText);
            UpdateButtons();
            try
            {
                // The timeout is passed to the delegate. A null reply covers both a missing answer
                // and a wait cut short by CancelWait.
                var resp = await _api.Raw(command, timeout);
                if (resp == null)
                    SetStatus(Brushes.IndianRed, "Касса не ответила (или ожидание прервано). Проверьте, что DORVILOR ID на связи.");
                return resp;
            }
            catch (Exception ex)
            {
                SetStatus(Brushes.IndianRed, "Ошибка: " + ex.Message);
                return null;
            }
            finally
            {
                _busy = false;
                UpdateButtons();
                // A close requested during the command is carried out here, after _busy is
                // cleared, so DisconnectAndCloseAsync can run its own disconnect command.
                if (_closeWhenFree && !_closing) { _closeWhenFree = false; await DisconnectAndCloseAsync(); }
            }
        }

        /// <summary>
        /// Returns user-facing text for an error reply and null otherwise. The unknown-command
        /// check comes first. A KKTERR: mentioning both "модуль ККТ" and "не установлен" becomes
        /// install advice; other errors keep the agent's text after the prefix.
        /// </summary>
        private static string? Problem(string resp)
        {
            if (MainWindow.IsUnknownKktCommand(resp))
                return "Модуль ККТ на этой кассе старый и не знает эту команду — обновите модуль ККТ до 1.0.18 (кнопка «Модуль ККТ» в карточке устройства).";
            if (resp.StartsWith("KKTERR:", StringComparison.OrdinalIgnoreCase))
            {
                var text = resp["KKTERR:".Length..].Trim();
                if (text.Contains("модуль ККТ", StringComparison.OrdinalIgnoreCase)
                    && text.Contains("не установлен", StringComparison.OrdinalIgnoreCase))
                    return "На этой машине нет модуля ККТ — поставьте его кнопкой «Модуль ККТ» в карточке устройства.";
                return "Ошибка: " + text;
            }
            return null;
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Читаю настройки ККМ — это занимает минуты…", _api.SettingsExport);

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            // Importing overwrites the register's settings, so the prompt asks for an explicit Yes
            // and suggests exporting the current settings first.
            if (MarsMessage.Show("Записать настройки в кассу «" + _deviceName + "» из файла?\n\n"
                    + "Это перезапишет настройки ККМ. Сначала выгрузите текущие — будет к чему вернуться.",
                    "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            await RunAsync("Отправляю файл настроек на кассу…", _api.SettingsImport);
        }

        private async void LicensesGet_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Читаю лицензии кассы…", _api.LicensesGet);

        private async void LicenseSet_Click(object sender, RoutedEventArgs e)
        {
            var license = LicenseBox.Text.Trim();
            if (license.Length == 0)
            {
                MarsMessage.Show("Вставьте строку лицензии или загрузите её из файла.", "MARS — ККМ",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return;
            }
            var number = LicenseNumberBox.Text.Trim();
            // The number is checked with AgentCommandText.IsLicenseNumber. The license text is
            // sent as typed, trimmed only at the ends.
            if (!Dorvilor.Baserow.AgentCommandText.IsLicenseNumber(number))
            {
                MarsMessage.Show("Номер лицензии — только цифры (или оставьте поле пустым).", "MARS — ККМ",
                    MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                return;
            }
            if (MarsMessage.Show("Записать лицензию в кассу «" + _deviceName + "»?\n\n"
                    + (number.Length > 0 ? "Номер лицензии: " + number + ".\n" : "")
                    + "Строка уйдёт в ККМ как есть — проверьте, что она от этой кассы.",
                    "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            // LicenseSet takes the number first and the license string second.
            await RunAsync("Записываю лицензию в ККМ…", () => _api.LicenseSet(number, license));
        }

        private async void LicenseActivate_Click(object sender, RoutedEventArgs e)
        {
            if (MarsMessage.Show("Активировать лицензии на кассе «" + _deviceName + "»?\n\n"
                    + "Тип активации — по умолчанию драйвера, тот же, что предлагает тест драйвера "
                    + "(при регистрации/перерегистрации).",
                    "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            await RunAsync("Активирую лицензии…", _api.LicenseActivate);
        }

        private async void LicenseRemove_Click(object sender, RoutedEventArgs e)
        {
            // Removal erases every license on the register and cannot be undone, hence the warning
            // prompt.
            if (MarsMessage.Show("Стереть ВСЕ лицензии на кассе «" + _deviceName + "»?\n\n"
                    + "Отменить это нельзя. Убедитесь, что строки лицензий у вас сохранены — "
                    + "иначе восстанавливать их придётся через АТОЛ.",
                    "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            await RunAsync("Стираю лицензии в ККМ…", _api.LicenseRemove);
        }

        private void LicenseFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Файл лицензии ККМ",
                Filter = "Файл лицензии (*.txt;*.lic)|*.txt;*.lic|Все файлы (*.*)|*.*"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The whole file is trimmed and placed in LicenseBox unchanged, several lines
                // included; CountLicenses only reports how many licenses it sees.
                var text = System.IO.File.ReadAllText(dlg.FileName).Trim();
                if (text.Length == 0) { SetStatus(Brushes.IndianRed, "Файл лицензии пустой."); return; }
                LicenseBox.Text = text;
                // В файле лицензий может быть несколько (каждая с новой строки) — подскажем, сколько.
                var count = CountLicenses(text);
                SetStatus(Brushes.LightGreen, "Загружено из файла: " + System.IO.Path.GetFileName(dlg.FileName)
                    + (count > 1 ? $" — лицензий в файле: {count}" : ""));
            }
            catch (Exception ex) { SetStatus(Brushes.IndianRed, "Не удалось прочитать файл: " + ex.Message); }
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Ищу ККМ в сети машины — это до минуты…", _api.ScanNetwork);

        private async void Checks_Click(object sender, RoutedEventArgs e)
        {
            // There are three modes in priority order: last N, period, otherwise all. Each passes
            // ChecksFn a request spec and a short tag, e.g. "last;200" with "last200",
            // "period;yyyy-MM-dd;yyyy-MM-dd" with "from_to" in the same date form, or "all" with
            // "all".
            if (ChecksLastRadio.IsChecked == true)
            {
                // N must be 1..100000. Up to 50 checks start without the long-operation prompt: 30
                // starts at once, while 500 asks first.
                if (!int.TryParse(ChecksCountBox.Text.Trim(), out var count) || count < 1 || count > 100000)
                {
                    Warn("Сколько чеков выгружать — целое число больше нуля.");
                    return;
                }
                if (count > 50 && !AskLong($"последние {count} чеков")) return;
                await RunAsync($"Читаю последние {count} чеков из ФН…",
                    () => _api.ChecksFn("last;" + count, "last" + count));
                return;
            }
            if (ChecksPeriodRadio.IsChecked == true)
            {
                // Both dates must parse. An end before the start is refused, while equal dates
                // give a one-day period.
                if (!TryParseDate(ChecksFromBox.Text, out var from) || !TryParseDate(ChecksToBox.Text, out var to))
                {
                    Warn("Даты периода — в виде ДД.ММ.ГГГГ, например 01.12.2026.");
                    return;
                }
                if (to < from) { Warn("Конец периода раньше начала."); return; }
                if (!AskLong($"чеки за {from:dd.MM.yyyy}–{to:dd.MM.yyyy}")) return;
                await RunAsync($"Читаю чеки за {from:dd.MM.yyyy}–{to:dd.MM.yyyy} из ФН…",
                    () => _api.ChecksFn("period;" + from.ToString("yyyy-MM-dd") + ";" + to.ToString("yyyy-MM-dd"),
                                        from.ToString("yyyy-MM-dd") + "_" + to.ToString("yyyy-MM-dd")));
                return;
            }
            // With neither radio checked, every check in the fiscal storage is read, always after
            // confirmation.
            if (!AskLong("ВСЕ чеки из ФН")) return;
            await RunAsync("Читаю все чеки из ФН — это надолго…", () => _api.ChecksFn("all", "all"));
        }

        /// <summary>
        /// Returns true only on Yes. The what text follows the verb "Выгрузить", so callers pass a
        /// noun phrase.
        /// </summary>
        private bool AskLong(string what) => MarsMessage.Show(
            $"Выгрузить {what} с кассы «{_deviceName}»?\n\n"
            + "Чтение ФН идёт по документу: тысячи чеков — это десятки минут, и всё это время касса занята. "
            + "Файл останется на кассе в C:\\ProgramData\\Lanmerex\\kkt-checks; в MARS он придёт, только если поместится в ячейку обмена.",
            "MARS — ККМ", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes;

        /// <summary>
        /// Accepts dd.MM.yyyy, the same with unpadded day and month, or yyyy-MM-dd, after trimming.
        /// The invariant culture keeps parsing independent of the machine's locale settings.
        /// </summary>
        internal static bool TryParseDate(string text, out DateTime date)
            => DateTime.TryParseExact(text.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd" },
                                      System.Globalization.CultureInfo.InvariantCulture,
                                      System.Globalization.DateTimeStyles.None, out date);

        private static void Warn(string text)
            => MarsMessage.Show(text, "MARS — ККМ", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);

        private async void XReport_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Печатаю X-отчёт…", _api.XReport);

        private async void DocCopy_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Печатаю копию последнего документа…", _api.DocCopy);

        private async void Ofd_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Проверяю связь с ОФД…", _api.OfdCheck);

        private async void Block_Click(object sender, RoutedEventArgs e)
            => await RunAsync("Читаю состояние ККМ, ФН и ОФД…", _api.Block);

        /// <summary>
        /// Keeps the report for copying and picks the title, subtitle and colour by State. blocked,
        /// noprint and warn have their own texts; any other value, including empty, shows the
        /// register as working.
        /// </summary>
        private void ShowBlock(BlockReport report)
        {
            _block = report;
            // Only reasons with severity "block" are counted, so warnings listed alongside them do
            // not raise the number shown for a blocked register.
            var count = report.Reasons.Count(r => r.Severity == "block");
            // ReadAt is appended to the subtitle only when the agent sent it.
            var stamp = report.ReadAt.Length > 0 ? " Проверено в " + report.ReadAt + "." : "";
            (string title, string sub, Color color) = report.State switch
            {
                "blocked"  => ("ККМ ЗАБЛОКИРОВАНА — чеки не пробиваются", $"Найдено причин: {count}.{stamp}", Color.FromRgb(248, 113, 113)),
                "noprint"  => ("ККМ НЕ ПЕЧАТАЕТ — фискально не заблокирована",
                               "Устраните причину (бумага, крышка, принтер, питание) — касса заработает сразу." + stamp, Color.FromRgb(244, 114, 182)),
                "warn"     => ("ККМ работает, но есть предупреждения", "Если их не устранить, ККМ может заблокироваться." + stamp, Color.FromRgb(251, 191, 36)),
                _          => ("ККМ работает", "Причин блокировки не найдено." + stamp, Color.FromRgb(74, 222, 128))
            };
            BlockTitle.Text = title;
            BlockSub.Text = sub;
            BlockTitle.Foreground = new SolidColorBrush(color);
            BlockBanner.BorderBrush = new SolidColorBrush(color);
            ReasonsList.ItemsSource = report.Reasons;
            DiagList.ItemsSource = report.Diagnostics;
            // The diagnostics expander is shown only when the report carries key/value data.
            DiagExpander.Visibility = report.Diagnostics.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BlockCopyButton.IsEnabled = true;
        }

        /// <summary>
        /// Итог проверки не должен пережить отключение от ККМ.
        /// </summary>
        private void ClearCheckResults()
        {
            // Returns at once when neither a block report nor an OFD result is on screen, so
            // repeated Apply calls with a disconnected status leave the placeholders untouched.
            bool hasOfdResult = OfdBox.Visibility == Visibility.Visible;
            if (_block == null && !hasOfdResult) return;

            _block = null;
            BlockTitle.Text = "Состояние не проверялось";
            // The theme resource "Text" and ClearValue restore the banner's styled look instead of
            // setting fixed colours.
            BlockTitle.Foreground = (Brush)FindResource("Text");
            BlockBanner.ClearValue(Border.BorderBrushProperty);
            BlockSub.Text = "Подключитесь к ККМ и нажмите «Проверить ККМ».";
            ReasonsList.ItemsSource = null;
            DiagList.ItemsSource = null;
            DiagExpander.Visibility = Visibility.Collapsed;
            BlockCopyButton.IsEnabled = false;

            OfdBox.Visibility = Visibility.Collapsed;
            OfdDetailsText.Text = "";
            OfdStateText.Text = "Уходят ли чеки в ОФД и сколько документов ждут отправки.";
        }

        private void BlockCopy_Click(object sender, RoutedEventArgs e)
        {
            if (_block == null) return;
            var text = new System.Text.StringBuilder();
            // The timestamp is the copy time, not ReadAt. The status line comes from BlockTitle,
            // which ShowBlock set from this same report.
            text.AppendLine($"Состояние ККМ «{_deviceName}» на {DateTime.Now:dd.MM.yyyy HH:mm}");
            text.AppendLine("СТАТУС: " + BlockTitle.Text);
            if (_block.Reasons.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Причины:");
                foreach (var r in _block.Reasons)
                    text.AppendLine("• " + r.Text + (r.Action.Length > 0 ? " → " + r.Action : ""));
            }
            if (_block.Diagnostics.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Данные ККМ:");
                foreach (var kv in _block.Diagnostics) text.AppendLine($"{kv.Key}: {kv.Value}");
            }
            // A clipboard failure is ignored; the success message appears only when SetText
            // returned.
            try { Clipboard.SetText(text.ToString()); SetStatus(Brushes.LightGreen, "Отчёт о состоянии ККМ скопирован."); }
            catch { }
        }

        private void UseFound_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its FoundKkm as DataContext, and anything else is ignored.
            // The address only fills IpBox; connecting is left to the Connect button.
            if (((Button)sender).DataContext is not FoundKkm kkm) return;
            IpBox.Text = kkm.Endpoint;
            SetStatus(Brushes.LightGreen, $"Адрес {kkm.Endpoint} подставлен — нажмите «Подключить».");
        }

        /// <summary>
        /// Сколько лицензий в выбранном файле: в JSON — по числу строковых полей «data»,
        /// иначе по числу непустых строк.
        /// </summary>
        private static int CountLicenses(string text)
        {
            // Text that opens with '{' or '[' is tried as JSON. The JSON count is used only when
            // above zero, so JSON without data fields, or text that fails to parse, is counted by
            // lines. For example, [{"data":"A"},{"data":"B"}] gives 2, and three non-empty lines
            // give 3.
            var t = text.Trim();
            if (t.StartsWith("{", StringComparison.Ordinal) || t.StartsWith("[", StringComparison.Ordinal))
            {
                try
                {
                    using var doc = JsonDocument.Parse(t);
                    var found = 0;
                    CountDataFields(doc.RootElement, ref found);
                    if (found > 0) return found;
                }
                catch { /* не JSON — считаем построчно */ }
            }
            // Splitting on both CR and LF with empty entries removed counts a CRLF line only once.
            return t.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Walks objects and arrays depth-first, adding one for each property named exactly "data"
        /// with a string value. Such a property is not descended into, while a non-string "data" is
        /// searched like any other value. Scalars add nothing.
        /// </summary>
        internal static void CountDataFields(System.Text.Json.JsonElement element, ref int found)
        {
            switch (element.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Object:
                    foreach (var prop in element.EnumerateObject())
                    {
                        if (prop.NameEquals("data") && prop.Value.ValueKind == System.Text.Json.JsonValueKind.String) { found++; continue; }
                        CountDataFields(prop.Value, ref found);
                    }
                    break;
                case System.Text.Json.JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray()) CountDataFields(item, ref found);
                    break;
            }
        }

        /// <summary>
        /// Close goes through OnClosing; while a command runs, this click aborts the wait instead
        /// of closing at once.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // When base handlers have not cancelled, there are three cases. Busy: cancel, set
            // _closeWhenFree and abort the wait so the runner closes later. Connected: cancel and
            // disconnect first. Otherwise the window closes normally.
            base.OnClosing(e);
            if (e.Cancel) return;
            if (_closing) return; // повторный вызов, когда окно уже закрывается
            if (_busy)
            {
                // Команда ещё идёт: прерываем ожидание, а закроемся, когда она вернётся.
                e.Cancel = true;
                // A second close click during the same wait only keeps the window open, because
                // CancelWait has already been called.
                if (_closeWhenFree) return;
                _closeWhenFree = true;
                SetStatus(Brushes.Goldenrod, "Прерываю ожидание, затем отключу ККМ…");
                _api.CancelWait();
                return;
            }
            if (!_status.Connected) return; // не подключались — закрываем как обычно
            // Cancel must be set before the await: this async void override returns to WPF at its
            // first await, and WPF reads e.Cancel at that point.
            e.Cancel = true;
            await DisconnectAndCloseAsync();
        }

        /// <summary>
        /// Disconnects with closeAfter false so RunAsync's finally does not re-enter this method,
        /// then sets _closing and closes. Close runs OnClosing again, which now returns at the
        /// _closing check. RunAsync catches disconnect errors, so the window closes even after a
        /// failed disconnect.
        /// </summary>
        private async Task DisconnectAndCloseAsync()
        {
            if (_status.Connected)
                await RunAsync("Закрываю связь с ККМ…", _api.Disconnect, closeAfter: false);
            _closing = true;
            Close();
        }

        private async Task RunAsync(string waitText, Func<Task<KktAnswer>> action, bool closeAfter = true)
        {
            // Returns without doing anything when busy. Each non-null part of the answer goes to
            // its renderer, and Message always goes to the status line, green for Ok and red
            // otherwise. An exception becomes red status text instead of escaping the async void
            // handlers.
            if (_busy) return;
            _busy = true;
            SetStatus(Brushes.Goldenrod, waitText);
            UpdateButtons();
            try
            {
                var answer = await action();
                // Status is applied first. A disconnected status clears the check results, and
                // block or OFD data from the same answer are then drawn over the cleared view.
                if (answer.Status != null) Apply(answer.Status);
                if (answer.ToiletCode != null) ToiletBox.Text = answer.ToiletCode;
                if (answer.Licenses != null) ShowLicenses(answer.Licenses);
                if (answer.Found != null) ShowFound(answer.Found);
                if (answer.Checks != null) ShowChecks(answer.Checks);
                if (answer.Block != null) ShowBlock(answer.Block);
                // OFD results have no separate renderer: the details box is shown, and the
                // answer's Message doubles as the OFD state text.
                if (answer.OfdDetails != null)
                {
                    OfdDetailsText.Text = answer.OfdDetails;
                    OfdBox.Visibility = Visibility.Visible;
                    OfdStateText.Text = answer.Message;
                }
                SetStatus(answer.Ok ? Brushes.LightGreen : Brushes.IndianRed, answer.Message);
            }
            catch (Exception ex)
            {
                SetStatus(Brushes.IndianRed, "Ошибка: " + ex.Message);
            }
            finally
            {
                _busy = false;
                UpdateButtons();
                // Закрытие во время операции: ждали, пока команда завершится.
                if (_closeWhenFree && closeAfter && !_closing) { _closeWhenFree = false; await DisconnectAndCloseAsync(); }
            }
        }

        /// <summary>
        /// Промежуточная строка от агента во время долгой команды — показывается в строке статуса.
        /// </summary>
        public void ReportProgress(string text)
        {
            // May be called off the UI thread, so the text is marshalled through
            // Dispatcher.Invoke. Blank lines are dropped, as are lines that arrive when no command
            // is running, so a progress line that arrives after the runner finished does not
            // replace its final message.
            if (!_busy || string.IsNullOrWhiteSpace(text)) return;
            Dispatcher.Invoke(() => SetStatus(Brushes.Goldenrod, text));
        }

        private void ShowLicenses(IReadOnlyList<LicenseInfo> licenses)
        {
            // An empty list hides the table and says that no license was returned, instead of
            // showing an empty grid; ShowChecks and ShowFound follow the same pattern.
            LicensesList.ItemsSource = licenses;
            LicensesBox.Visibility = licenses.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            LicenseStateText.Text = licenses.Count > 0
                ? $"Прочитано лицензий: {licenses.Count}."
                : "Касса не отдала ни одной лицензии.";
        }

        private void ShowChecks(IReadOnlyList<CheckInfo> checks)
        {
            ChecksList.ItemsSource = checks;
            ChecksBox.Visibility = checks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ChecksStateText.Text = checks.Count > 0
                ? $"Прочитано чеков: {checks.Count} (сверху — самый свежий)."
                : "Чеков в ФН не нашлось.";
        }

        private void ShowFound(IReadOnlyList<FoundKkm> found)
        {
            FoundList.ItemsSource = found;
            FoundBox.Visibility = found.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ScanStateText.Text = found.Count > 0
                ? $"Найдено ККМ в сети: {found.Count}. «Взять адрес» подставит его в поле подключения."
                : "ККМ в сети не найдено. Касса подключена по USB, выключена или в другой подсети.";
        }

        private void Apply(KktStatus status)
        {
            // Stores the status and rewrites the connection, shift and toilet labels. A
            // disconnected status also clears the check results, because they describe a
            // connection that is gone.
            _status = status;
            if (!status.Connected)
            {
                ConnStateText.Text = "Связь с ККМ не открыта — порт свободен для кассовой программы.";
                ShiftStateText.Text = "Состояние смены неизвестно: сначала подключитесь к ККМ.";
                ToiletStateText.Text = "Код можно прочитать и записать только при открытой связи с ККМ.";
                ClearCheckResults();
            }
            else
            {
                // For example, Model "M", an empty Serial and Port "COM3" give "Подключено: M,
                // порт COM3". An empty model shows the "not read" placeholder.
                var model = Or(status.Model, "модель не прочиталась");
                var conn = $"Подключено: {model}";
                if (status.Serial.Length > 0) conn += $", заводской № {status.Serial}";
                if (status.Port.Length > 0) conn += $", порт {status.Port}";

                var rows = new List<string>();
                if (status.Org.Length > 0) rows.Add(status.Org);
                if (status.Inn.Length > 0) rows.Add("ИНН " + status.Inn);
                if (status.Fn.Length > 0) rows.Add("ФН " + status.Fn);
                if (status.Ofd.Length > 0) rows.Add("ОФД " + status.Ofd);
                if (status.FnDays.Length > 0) rows.Add("ФН осталось дней: " + status.FnDays);
                // Unsent is listed only when non-zero; "0" is dropped like an empty value.
                if (status.Unsent.Length > 0 && status.Unsent != "0") rows.Add("не отправлено в ОФД: " + status.Unsent);

                var state = new List<string>();
                if (status.Firmware.Length > 0) state.Add("прошивка " + status.Firmware);
                if (status.Driver.Length > 0) state.Add("драйвер " + status.Driver);
                if (status.Power.Length > 0) state.Add("питание: " + status.Power);

                // Layout: the connection line, then identity rows joined with " · ", then
                // firmware, driver and power, then firmware advice, each on its own line and only
                // when present.
                var details = rows.Count > 0 ? conn + "\n" + string.Join(" · ", rows) : conn;
                if (state.Count > 0) details += "\n" + string.Join(" · ", state);
                if (status.FirmwareAdvice.Length > 0) details += "\n" + status.FirmwareAdvice;
                ConnStateText.Text = details;

                var shift = Or(status.Shift, "состояние не прочиталось");
                if (status.ShiftNumber.Length > 0) shift += $" (смена № {status.ShiftNumber})";
                // Expired24 appends the warning that the register will refuse receipts once a
                // shift has been open for more than 24 hours.
                if (status.Expired24) shift += ". ⚠ Смена открыта больше 24 часов — касса откажется пробивать чеки";
                ShiftStateText.Text = "Смена: " + shift;
                ToiletStateText.Text = "«Прочитать» покажет код, который сейчас печатается в шапке чека.";
            }

            // Totals show "—" whenever the register is disconnected, whatever values the record
            // holds.
            RevenueText.Text = status.Connected ? Rub(status.Revenue) : "—";
            ReceiptsText.Text = status.Connected && status.Receipts.Length > 0 ? status.Receipts : "—";
            CashText.Text = status.Connected ? Rub(status.Cash) : "—";
            ShowInfo(status);
            UpdateButtons();
        }

        /// <summary>Строки вкладки «Информация» по порядку. Пустые поля отбрасываются.</summary>
        private List<(string Label, string Value)> _info = new();

        private void ShowInfo(KktStatus status)
        {
            // Rebuilds _info and the grid from scratch on every Apply. A disconnected status
            // yields no rows, which hides the grid, shows the empty text and disables copying.
            _info = new List<(string Label, string Value)>();
            if (status.Connected)
            {
                Row("Модель", status.Model);
                Row("Заводской номер", status.Serial);
                Row("Рег. номер (РНМ)", status.RegNumber);
                Row("Номер ФН", status.Fn);
                Row("ФН осталось дней", status.FnDays);
                Row("СНО", status.TaxSystems);
                Row("Маркировка", Yesno(status.Marking));
                Row("Подакцизные товары", Yesno(status.Excise));
                Row("ФФД", status.Ffd);
                Row("Организация", status.Org);
                Row("ИНН", status.Inn);
                Row("ОФД", status.Ofd);
            }

            InfoGrid.Children.Clear();
            InfoGrid.RowDefinitions.Clear();
            for (var i = 0; i < _info.Count; i++)
            {
                // Each entry adds an auto-height row and two children: the label in column 0 and
                // the read-only value in column 1.
                InfoGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock
                {
                    Text = _info[i].Label, Foreground = (Brush)FindResource("Subtle"),
                    Margin = new Thickness(0, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center
                };
                // TextBox, а не TextBlock: по нему можно выделить и скопировать значение мышью.
                var value = new TextBox
                {
                    Text = _info[i].Value, IsReadOnly = true, BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent, Padding = new Thickness(0),
                    Margin = new Thickness(0, 3, 0, 3), TextWrapping = TextWrapping.Wrap,
                    Foreground = ValueBrush(_info[i].Value)
                };
                Grid.SetRow(label, i);
                Grid.SetRow(value, i);
                Grid.SetColumn(value, 1);
                InfoGrid.Children.Add(label);
                InfoGrid.Children.Add(value);
            }

            var any = _info.Count > 0;
            InfoGrid.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            InfoEmptyText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            CopyInfoButton.IsEnabled = any;
        }

        /// <summary>«Да»/«Нет» от кассы — в значок с подписью; прочее без изменений.</summary>
        internal static string Yesno(string v) => v.Trim() switch { "Да" => "✔ есть", "Нет" => "✖ нет", _ => v };

        /// <summary>
        /// Green only for values that start with ✔, which is Yesno's "present" form; every other
        /// value uses the theme's Text brush.
        /// </summary>
        private Brush ValueBrush(string v)
            => v.StartsWith("✔") ? new SolidColorBrush(Color.FromRgb(74, 222, 128)) : (Brush)FindResource("Text");

        private void Row(string label, string value)
        {
            // Blank values are skipped and the rest are trimmed, so the grid never shows a row
            // with an empty value.
            if (!string.IsNullOrWhiteSpace(value)) _info.Add((label, value.Trim()));
        }

        private void CopyInfo_Click(object sender, RoutedEventArgs e)
        {
            // Copies "Label: Value" lines in display order; clipboard errors are swallowed.
            if (_info.Count == 0) return;
            var text = string.Join(Environment.NewLine, System.Linq.Enumerable.Select(_info, r => r.Label + ": " + r.Value));
            try { Clipboard.SetText(text); }
            catch { /* буфер может быть занят другой программой */ }
        }

        private void UpdateButtons()
        {
            // Register commands need an open connection and no running command. Connect and the
            // address box need the opposite connection state. Free-text inputs and the file and
            // scan buttons only need the dialog to be idle.
            bool connected = _status.Connected;
            ConnectButton.IsEnabled = !_busy && !connected;
            DisconnectButton.IsEnabled = !_busy && connected;
            RefreshButton.IsEnabled = !_busy;
            IpBox.IsEnabled = !_busy && !connected;
            ShiftOpenButton.IsEnabled = !_busy && connected;
            ShiftCloseButton.IsEnabled = !_busy && connected;
            ToiletBox.IsEnabled = !_busy;
            ToiletGetButton.IsEnabled = !_busy && connected;
            ToiletSetButton.IsEnabled = !_busy && connected;
            ExportButton.IsEnabled = !_busy && connected;
            ImportButton.IsEnabled = !_busy && connected;
            LicensesGetButton.IsEnabled = !_busy && connected;
            LicenseSetButton.IsEnabled = !_busy && connected;
            LicenseActivateButton.IsEnabled = !_busy && connected;
            LicenseRemoveButton.IsEnabled = !_busy && connected;
            LicenseFileButton.IsEnabled = !_busy;
            LicenseBox.IsEnabled = !_busy;
            LicenseNumberBox.IsEnabled = !_busy;
            ChecksButton.IsEnabled = !_busy && connected;
            ChecksCountBox.IsEnabled = !_busy;
            ChecksFromBox.IsEnabled = !_busy;
            ChecksToBox.IsEnabled = !_busy;
            XReportButton.IsEnabled = !_busy && connected;
            DocCopyButton.IsEnabled = !_busy && connected;
            OfdButton.IsEnabled = !_busy && connected;
            BlockButton.IsEnabled = !_busy && connected;
            ScanButton.IsEnabled = !_busy;
            // While busy, the Close button's label changes to abort the wait, which is what
            // OnClosing does when _busy is set.
            CloseButton.Content = _busy ? "Прервать ожидание" : "Закрыть";
            UpdateServiceButtons(connected);
        }

        private void SetStatus(Brush color, string text)
        {
            StatusText.Foreground = color;
            StatusText.Text = text;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, then formats with Russian
        /// grouping, two decimals and the ₽ sign, e.g. "12345.5" becomes 12 345,50 ₽. Empty or
        /// unparseable values show "—".
        /// </summary>
        private static string Rub(string value)
            => decimal.TryParse(value, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out var d)
                ? d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽"
                : "—";

        private static string Or(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

        /// <summary>Состояние ККМ, как его прочитал агент.</summary>
        public sealed record KktStatus(bool Connected, string Model = "", string Serial = "",
            string Port = "", string Shift = "", string ShiftNumber = "", bool Expired24 = false,
            string Inn = "", string Org = "", string Fn = "", string Ofd = "", string FnDays = "",
            string Unsent = "", string Power = "", string Firmware = "", string Driver = "", string FirmwareAdvice = "",
            string RegNumber = "", string TaxSystems = "", string Marking = "", string Excise = "", string Ffd = "",
            string Revenue = "", string Receipts = "", string Cash = "");

        /// <summary>Команды, которые диалог отдаёт агенту.</summary>
        public sealed class Api
        {
            /// <summary>
            /// Required delegates must be set by whoever builds the dialog; the handlers call them
            /// without null checks.
            /// </summary>
            public required Func<Task<KktAnswer>> Refresh { get; init; }
            public required Func<string, Task<KktAnswer>> Connect { get; init; }
            public required Func<Task<KktAnswer>> Disconnect { get; init; }
            public required Func<bool, Task<KktAnswer>> Shift { get; init; }
            public required Func<Task<KktAnswer>> ToiletGet { get; init; }
            public required Func<string, Task<KktAnswer>> ToiletSet { get; init; }
            public required Func<Task<KktAnswer>> SettingsExport { get; init; }
            public required Func<Task<KktAnswer>> SettingsImport { get; init; }
            public required Func<Task<KktAnswer>> LicensesGet { get; init; }
            public required Func<string, string, Task<KktAnswer>> LicenseSet { get; init; }
            public required Func<Task<KktAnswer>> LicenseActivate { get; init; }
            public required Func<Task<KktAnswer>> LicenseRemove { get; init; }
            public required Func<Task<KktAnswer>> ScanNetwork { get; init; }
            public required Func<string, string, Task<KktAnswer>> ChecksFn { get; init; }
            public required Func<Task<KktAnswer>> XReport { get; init; }
            public required Func<Task<KktAnswer>> DocCopy { get; init; }
            public required Func<Task<KktAnswer>> OfdCheck { get; init; }
            public required Func<Task<KktAnswer>> Block { get; init; }
            /// <summary>
            /// Optional: ToiletRemove_Click returns without a message when this is absent.
            /// </summary>
            public Func<Task<KktAnswer>>? ToiletRemove { get; init; }
            /// <summary>
            /// Optional: DocsExport_Click returns without a message when this is absent.
            /// </summary>
            public Func<Task<KktAnswer>>? DocsExport { get; init; }
            /// <summary>
            /// Sends a command string with a timeout and returns the reply text or null.
            /// RunRawAsync reports its absence in the status line.
            /// </summary>
            public Func<string, TimeSpan, Task<string?>>? Raw { get; init; }
            /// <summary>
            /// Called from OnClosing to end the current wait, so the pending command returns and
            /// the deferred close can go ahead.
            /// </summary>
            public required Action CancelWait { get; init; }
        }

        /// <summary>Ответ агента на команду.</summary>
        public sealed record KktAnswer(bool Ok, string Message, KktStatus? Status = null,
            string? ToiletCode = null, IReadOnlyList<LicenseInfo>? Licenses = null,
            IReadOnlyList<FoundKkm>? Found = null, IReadOnlyList<CheckInfo>? Checks = null,
            BlockReport? Block = null, string? OfdDetails = null);

        /// <summary>
        /// A record from the fiscal storage listing; ShowChecks binds the list to the ChecksList
        /// view.
        /// </summary>
        public sealed record CheckInfo(string Fd, string Date, string Kind, string Sum);

        public sealed record LicenseInfo(string Number, string Name, string Status, string Period);
        /// <summary>
        /// One register found by ScanNetwork. Endpoint is what UseFound_Click copies into the
        /// address box.
        /// </summary>
        public sealed record FoundKkm(string Endpoint, string Model, string Serial)
        {
            /// <summary>То, что показывается в списке: модель и серийный номер, а не голый адрес.</summary>
            public string Title => Serial.Length > 0 ? Model + " · S/N " + Serial : Model;
        }

        /// <summary>
        /// State drives ShowBlock's verdict. Reasons feed the list and the copied text, and
        /// Diagnostics are key/value pairs shown in an expander.
        /// </summary>
        public sealed record BlockReport(string State, string ReadAt, IReadOnlyList<BlockReason> Reasons,
            IReadOnlyList<KeyValuePair<string, string>> Diagnostics);

        /// <summary>Цвета причин совпадают с полоской-вердиктом: красная — блок, розовая — не печатает, жёлтая — предупреждение.</summary>
        public sealed record BlockReason(string Severity, string Text, string Action)
        {
            /// <summary>
            /// Each read creates a new brush; unknown severities use the warning colour.
            /// </summary>
            public Brush Accent => Severity switch
            {
                "block"   => new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                "noprint" => new SolidColorBrush(Color.FromRgb(244, 114, 182)),
                _         => new SolidColorBrush(Color.FromRgb(251, 191, 36))
            };

            /// <summary>
            /// Uses the same RGB as Accent with a low alpha, giving a tinted row background.
            /// </summary>
            public Brush Background => Severity switch
            {
                "block"   => new SolidColorBrush(Color.FromArgb(38, 248, 113, 113)),
                "noprint" => new SolidColorBrush(Color.FromArgb(38, 244, 114, 182)),
                _         => new SolidColorBrush(Color.FromArgb(34, 251, 191, 36))
            };

            /// <summary>
            /// Hides the action line for reasons that carry no suggested action.
            /// </summary>
            public Visibility ActionVisibility => Action.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
