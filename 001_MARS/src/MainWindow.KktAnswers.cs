/*
 * Turns the agent's text replies to cash register commands into KktAnswer records for the register
 * dialog, and exports register settings to a file the user picks. ParseKktAnswer strips the
 * timestamp, then tries reply prefixes one by one. It splits the body into key=value pairs or
 * repeated tilde-separated records, and builds the message, success flag and structured parts for
 * that reply type. The export sends a command, reads the resulting file back from the exchange
 * storage, then saves it through a dialog; failures found along the way come back as answers with
 * Ok false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using DORVILOR.License;
using MARS.Dialogs;
using MARS.Services;


namespace MARS
{
    /// <summary>
    /// Работа с кассовым ПО (ККМ): разбор ответов агента на kkt-команды
    /// и выгрузка настроек кассы.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Читает ответ агента на kkt-команду.
        /// Агент отвечает короткими стабильными кодами: KKT:k=v|k=v, KKTDOCS:, KKTERR:.
        /// </summary>
        private static KktDialog.KktAnswer ParseKktAnswer(string resp)
        {
            // Null, empty or whitespace means no reply at all, and it is reported as a failure
            // that asks to check the register and the agent.
            if (string.IsNullOrWhiteSpace(resp))
            {
                return new KktDialog.KktAnswer(false, "Агент не ответил. Проверьте, что " +
                    "касса включена, DORVILOR ID запущен и обновлён.");
            }

            // Отметку времени агента перед ответом отбрасываем.
            string text = StripUtcStamp(resp);

            // Prefixes are matched ignoring case and the remainder is trimmed. An error reply is
            // checked for two known cases before it is shown as is.
            if (TryCut(text, "KKTERR:", out string err))
            {
                // На машине не установлен модуль ККТ — сказать об этом прямо.
                if (err.Contains("модуль ККТ", StringComparison.OrdinalIgnoreCase) &&
                    err.Contains("не установлен", StringComparison.OrdinalIgnoreCase))
                {
                    return new KktDialog.KktAnswer(false, "На этой машине нет модуля ККТ — "
                        + "работать с кассой агенту нечем. Поставьте его кнопкой "
                        + "«📦 Модуль ККТ» в карточке устройства.");
                }
                // Слишком старый агент: он не знает эту команду вовсе.
                if (IsUnknownKktCommand(err))
                {
                    return new KktDialog.KktAnswer(false, KktModuleTooOld);
                }
                // Any other error text is shown verbatim after a fixed prefix.
                return new KktDialog.KktAnswer(false, "Ошибка: " + err);
            }
            if (TryCut(text, "KKTDOCS:", out string docs))
            {
                // Example: "KKTDOCS: days=3|checks=120|stopped=1" gives Ok false, a message naming
                // 3 days and 120 checks, and the hint to repeat later. Missing keys appear as
                // empty strings in the message.
                var dp = ParsePairs(docs);
                bool stopped = Value(dp, "stopped") == "1";
                return new KktDialog.KktAnswer(!stopped,
                    $"Архив дописан в «Документы» на кассе: дней — {Value(dp, "days")}, чеков — {Value(dp, "checks")}." +
                    (Value(dp, "folder").Length > 0 ? " Папка на кассе: " + Value(dp, "folder") + "." : "") +
                    (stopped ? " Выгрузка остановлена до конца — повторите позже, она продолжит с того же места." : ""));
            }
            if (TryCut(text, "KKTOK:", out string ok))
            {
                // Only the first letter of the agent's text is raised to upper case.
                return new KktDialog.KktAnswer(true, Capitalize(ok));
            }

            if (TryCut(text, "KKTTOILET:", out string toi))
            {
                var tp = ParsePairs(toi);
                // Only found=1 counts as found; the code then goes into ToiletCode. Otherwise the
                // note, or a default text, is shown and ToiletCode is null. The answer is Ok
                // either way.
                bool found = Value(tp, "found") == "1";
                string code = Value(tp, "code"), note = Value(tp, "note");
                return new KktDialog.KktAnswer(true,
                    found ? $"Код от туалета на кассе: «{code}» ({note})" : Capitalize(note.Length > 0 ? note : "кода от туалета в клише нет."),
                    ToiletCode: found ? code : null);
            }
            if (TryCut(text, "KKTLICENSES:", out string lic))
            {
                var lp = ParsePairs(lic);
                // Each lic=a~b~c~d record becomes a LicenseInfo from its first four fields, and
                // missing fields become empty strings. Empty parts of the device line are dropped
                // before joining with commas.
                var licenses = ParseRepeated(lic, "lic").Select(l => l.Split('~')).Select(f => new KktDialog.LicenseInfo(Field(f, 0), Field(f, 1), Field(f, 2), Field(f, 3))).ToList();
                var device = new[] { Value(lp, "model"), Value(lp, "serial").Length > 0 ? "№ " + Value(lp, "serial") : "", Value(lp, "fw").Length > 0 ? "прошивка " + Value(lp, "fw") : "", Value(lp, "driver").Length > 0 ? "драйвер " + Value(lp, "driver") : "" }.Where(x => x.Length > 0);
                return new KktDialog.KktAnswer(true, $"Лицензий на кассе: {Value(lp, "count")}, из них записано: {Value(lp, "entered")}. " + string.Join(", ", device), Licenses: licenses);
            }
            if (TryCut(text, "KKTSCAN:", out string scan))
            {
                // The first two fields of each dev record are joined with a colon into one value,
                // and the third and fourth fill the rest; dev=a~b~c~d gives "a:b", "c" and "d". An
                // empty list is still Ok, with a different message.
                var found = ParseRepeated(scan, "dev").Select(d => d.Split('~')).Select(f => new KktDialog.FoundKkm(Field(f, 0) + ":" + Field(f, 1), Field(f, 2), Field(f, 3))).ToList();
                return new KktDialog.KktAnswer(true, found.Count > 0 ? $"В сети найдено ККМ: {found.Count}." : "ККМ в сети не найдено — касса подключена по USB, выключена или в другой подсети.", Found: found);
            }
            if (TryCut(text, "KKTCHECKS:", out string checks))
            {
                var p = ParsePairs(checks);
                // file and sent are both optional. A missing sent key adds nothing; only an
                // explicit 0 adds the note.
                var csv = Value(p, "file");
                var file = csv.Length > 0 ? " Файл на кассе: " + csv + "." : "";
                // sent=0 — файл слишком большой для передачи в MARS, он остался на кассе.
                var sent = Value(p, "sent") == "0" ? " В MARS не передан — слишком большой; заберите файл с кассы по RustDesk." : "";
                return new KktDialog.KktAnswer(true,
                    $"Прочитано чеков из ФН: {Value(p, "count")} " +
                    $"(просмотрено документов: {Value(p, "scanned")}, ФН {Value(p, "fn")}).{file}{sent}");
            }
            if (TryCut(text, "KKTOFD:", out string ofd))
            {
                var op = ParsePairs(ofd);
                var off = Value(op, "unsent");
                var level = Value(op, "level");
                // level picks the headline. ok, warn and crit have their own texts, and any other
                // or missing value reads as unknown; only crit makes Ok false.
                var summary = level == "ok" ? "ОФД: все чеки отправлены."
                    : level == "warn" ? "ОФД: не отправлено документов — " + off + "."
                    : level == "crit" ? "ОФД: нет связи с ОФД."
                    : "ОФД: состояние неизвестно — касса не отдала данные обмена.";
                var lines = new List<string> { summary };
                // Optional lines are added only for keys with non-empty values, and the headline
                // is always the first line of the detail text.
                if (Value(op, "ofd").Length > 0) lines.Add("ОФД: " + Value(op, "ofd") + (Value(op, "ofdinn").Length > 0 ? " (ИНН " + Value(op, "ofdinn") + ")" : ""));
                if (Value(op, "first").Length > 0) lines.Add("Первый неотправленный: " + Value(op, "first"));
                if (Value(op, "lastok").Length > 0) lines.Add("Последняя успешная связь: " + Value(op, "lastok"));
                if (Value(op, "err").Length > 0) lines.Add("Ошибка ОФД: " + Value(op, "err"));
                if (Value(op, "net").Length > 0) lines.Add("Сеть: " + Value(op, "net"));
                // Arguments are positional: the joined lines go to the ninth parameter, and the
                // unused parameters in between are passed as null.
                return new KktDialog.KktAnswer(Value(op, "level") != "crit", summary, null, null, null, null, null, null, string.Join(Environment.NewLine, lines));
            }
            if (TryCut(text, "KKTBLOCK:", out string block))
            {
                var p = ParsePairs(block);
                // reason records split at every tilde into three fields. diag records split only
                // at the first tilde, so a diag value may itself contain tildes.
                var reasons = ParseRepeated(block, "reason").Select(r => r.Split('~')).Select(f => new KktDialog.BlockReason(Field(f, 0), Field(f, 1), Field(f, 2))).ToList();
                var diag = ParseRepeated(block, "diag").Select(d => d.Split('~', 2)).Select(f => new KeyValuePair<string, string>(Field(f, 0), Field(f, 1))).ToList();
                var state = Value(p, "state");
                // The blocked headline counts only reasons with severity "block", while the warn
                // headline counts all reasons.
                var summary = state == "blocked" ? $"ККМ заблокирована — причин: {reasons.Count(r => r.Severity == "block")}."
                    : state == "noprint" ? "ККМ не печатает — см. раздел «Причина блокировки»."
                    : state == "warn" ? $"ККМ работает, предупреждений: {reasons.Count}."
                    : "ККМ работает, причин блокировки не найдено.";
                var report = new KktDialog.BlockReport(state, Value(p, "readat"), reasons, diag);
                // Ok is true only for ok and warn; blocked, noprint and any unknown state are
                // failures.
                return new KktDialog.KktAnswer(state == "ok" || state == "warn", summary, Block: report);
            }
            if (TryCut(text, "KKTSETTINGS:", out string settings))
            {
                var p = ParsePairs(settings);

                // Only the count and the model and serial are reported here; the settings
                // themselves arrive as a file that KktExportSettingsAsync reads afterwards.
                return new KktDialog.KktAnswer(true, $"Настройки прочитаны с кассы: {Value(p, "count")} шт. " +
                    $"({Value(p, "model")}, № {Value(p, "serial")}).");
            }
            if (TryCut(text, "KKT:", out string body))
            {
                var p = ParsePairs(body);
                // The plain status reply fills KktStatus from the pairs, and done names the action
                // that just ran.
                var status = ToStatus(p);

                var closed = Value(p, "closed");
                // The closed and shell texts are appended only to the default summary; the fixed
                // summaries for named actions leave them out.
                var recorded = closed.Length > 0 ? " Закрыто на кассе: " + closed + "." : "";
                var reject = Value(p, "shell");
                if (reject.Length > 0) recorded += " " + reject.TrimEnd('.') + ".";
                var summary = Value(p, "done") switch
                {
                    "shift-open" => "Смена открыта.",
                    "shift-close" => "Смена закрыта, Z-отчёт напечатан.",
                    "disconnect" => "Связь с ККМ закрыта — порт свободен для кассовой программы.",
                    "x-report" => "X-отчёт напечатан (смена не закрыта).",
                    _ => status.Connected ? "Состояние ККМ обновлено." + recorded : "Связь с ККМ не открыта.",
                };
                return new KktDialog.KktAnswer(true, summary, status);
            }

            // Самая частая причина «непонятного ответа»: на кассе стоит старый агент,
            // который не знает kkt:* вовсе. Честное слово про модуль ККТ.
            if (IsUnknownKktCommand(text))
            {
                return new KktDialog.KktAnswer(false, KktModuleTooOld);
            }

            // A reply that matches no known prefix is shown raw after the hint about an old agent,
            // with Ok false.
            return new KktDialog.KktAnswer(false,
                "Агент ответил непонятное — скорее всего, на кассе старая версия DORVILOR ID: " + text);
        }

        /// <summary>Конвертирует разобранные параметры состояния ККМ в KktStatus.</summary>
        private static KktDialog.KktStatus ToStatus(Dictionary<string, string> p) => new KktDialog.KktStatus(
            Value(p, "connected") == "1",
            Value(p, "model"),
            Value(p, "serial"),
            Value(p, "port"),
            Value(p, "shift"),
            Value(p, "shiftnum"),
            Value(p, "expired24") == "1",
            Value(p, "inn"),
            Value(p, "org"),
            Value(p, "fn"),
            Value(p, "ofd"),
            Value(p, "fndays"),
            Value(p, "unsent"),
            Value(p, "power"),
            Value(p, "fw"),
            Value(p, "driver"),
            Value(p, "fwadvice"),
            Value(p, "rnm"),
            Value(p, "tax"),
            Value(p, "marking"),
            Value(p, "excise"),
            Value(p, "ffd"),
            Value(p, "revenue"),
            Value(p, "receipts"),
            Value(p, "cash"));

        /// <summary>Разбирает строку типа key=value|key=value|... в словарь</summary>
        private static Dictionary<string, string> ParsePairs(string body)
        {
            // Keys compare ignoring case, and a repeated key keeps its last value, so repeated
            // records must be read with ParseRepeated.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in body.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // The split is at the first equals sign only, so values may contain '='. Parts
                // without '=' or with an empty key are skipped: "a=1|b=x=y|c" gives a=1 and b=x=y.
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0].Length > 0)
                {
                    result[kv[0].Trim()] = kv[1].Trim();
                }
            }
            return result;
        }

        /// <summary>Извлекает значение параметра из словаря, возвращая пустую строку, если параметра нет.</summary>
        private static string Value(Dictionary<string, string> p, string key) =>
            p.TryGetValue(key, out var v) ? v : "";

        /// <summary>Разбирает многократно повторяющийся ключ с разделителем ~, например dev=...</summary>
        private static List<string> ParseRepeated(string body, string key)
        {
            // Example: body "dev=a~b|dev=c~d|count=2" with key dev gives "a~b" and "c~d". The key
            // match ignores case, and the parts are trimmed by the split.
            var prefix = key + "=";
            return body.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                       .Where(part => part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                       .Select(part => part[prefix.Length..]).ToList();
        }

        /// <summary>Извлекает поле из массива, возвращая пустую строку за пределами массива</summary>
        private static string Field(string[] fields, int index) => index < fields.Length ? fields[index].Trim() : "";

        /// <summary> Если текст начинается с заданного префикса, выделяет его и возвращает true</summary>
        private static bool TryCut(string text, string prefix, out string rest)
        {
            // On a match the prefix is cut and the rest trimmed. With no match, rest is set to
            // empty and the method returns false.
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                rest = text[prefix.Length..].Trim();
                return true;
            }
            rest = "";
            return false;
        }

        /// <summary>Делает первый символ строки заглавным, остальные — как есть</summary>
        private static string Capitalize(string text) =>
            text.Length == 0 ? text : char.ToUpper(text[0]) + text[1..];

        /// <summary>
        /// Выгружает настройки ККМ: агент читает их с кассы (это долго — ждём KktSettingsTimeout),
        /// затем MARS забирает файл и сохраняет его туда, куда укажет пользователь.
        /// </summary>
        private async Task<KktDialog.KktAnswer> KktExportSettingsAsync(string machine, string deviceName)
        {
            // The agent reads the settings from the register, with the longer settings timeout. A
            // failed answer is returned unchanged, and no file is fetched.
            var answer = await KktSendAsync(machine, "kkt:settings-export", KktSettingsTimeout);
            if (!answer.Ok)
            {
                return answer;
            }
            // The file comes separately through the exchange storage under the KktExport slot;
            // empty or whitespace means it did not arrive.
            var file = await GetOrCreateSync().ReadKktPayloadAsync(machine, KktExport);
            if (string.IsNullOrWhiteSpace(file))
            {
                return new KktDialog.KktAnswer(false, "Касса настройки отдала, но файл не дошёл до "
                    + "MARS — повторите выгрузку.");
            }

            var dlg = new SaveFileDialog()
            {
                Title = "Сохранить настройки ККМ",
                Filter = "JSON файл (*.json)|*.json",
                FileName = $"settings_{SafeFileNamePart(deviceName)}_{DateTime.Now:yyyy-MM-dd_HH-mm}.json",
            };
            // The save dialog is owned by the register dialog when it is open, otherwise by the
            // main window. Cancelling still returns Ok true, because the read itself succeeded.
            if (dlg.ShowDialog((Window)_kktDialog ?? this) != true)
            {
                return new KktDialog.KktAnswer(true, answer.Message + " Файл не сохранён — сохранение отменено.");
            }

            try
            {
                await File.WriteAllTextAsync(dlg.FileName, file);
            }
            catch (Exception ex)
            {
                // Write errors become a failed answer carrying the exception text.
                return new KktDialog.KktAnswer(false, "Не удалось сохранить файл: " + ex.Message);
            }
            return new KktDialog.KktAnswer(true, answer.Message + " Файл: " + dlg.FileName);
        }

    }
}
