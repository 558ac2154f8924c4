using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DORVILOR.License.Commands;
using Dorvilor.Baserow;

namespace MARS.Dialogs
{
    /// <summary>
    /// Вход в MARS. Пользователи заводятся в Sun: вкладка «Пользователи» → «MARS», где
    /// колонки логин, пароль, доступ (DDP, DR или номера клиентов).
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Static fields are set before instance fields, so Folder is ready here; the config comes
        /// from the embedded baserow.json resource together with a baserow.json path inside Folder.
        /// </summary>
        private readonly Dorvilor.Baserow.BaserowSheets _db = new(
            Dorvilor.Baserow.BaserowSheets.Config.Load(typeof(LoginWindow).Assembly.GetManifestResourceStream("MARS.Resources.baserow.json"), Path.Combine(Folder, "baserow.json")));

        /// <summary>
        /// Per-user working folder under LocalApplicationData\MARS; it holds the remembered login
        /// and the local config path.
        /// </summary>
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MARS");
        private static readonly string LastLoginFile = Path.Combine(Folder, "last-login.txt");

        /// <summary>
        /// Counts wrong attempts in a row; the fifth starts the lockout pause, after which it goes
        /// back to zero.
        /// </summary>
        private int _failures;

        public LoginWindow()
        {
            InitializeComponent();
            // Any read error is ignored, and the login box simply stays empty.
            try
            {
                if (File.Exists(LastLoginFile))
                {
                    LoginBox.Text = File.ReadAllText(LastLoginFile).Trim();
                }
            }
            catch { }

            // The database check runs only once the window is shown, and the client is disposed
            // when the window closes.
            Loaded += async (_, _) => await PrepareAsync();
            Closed += (_, _) => _db.Dispose();
        }

        /// <summary>Логин, под которым вошли.</summary>
        public string UserLogin { get; private set; }

        /// <summary>Разрешённые клиенты из колонки доступ (записи вида @guid).</summary>
        public HashSet<Guid> AllowedClients { get; private set; }

        /// <summary>Права DDP и DR из колонки доступ.</summary>
        public bool Norlalor { get; private set; } = true;
        /// <summary>
        /// Both flags start true and change only when a matched row's access column has at least
        /// one entry without '@'; AllowedClients stays null unless the column has an '@' entry.
        /// </summary>
        public bool Solrilor { get; private set; } = true;

        /// <summary>
        /// Returns a trimmed cell, or "" when the row has fewer cells than index i.
        /// </summary>
        private static string Cell(Dorvilor.Baserow.BaserowSheets.Row r, int i) => i < r.Cells.Length ? r.Cells[i].Trim() : "";

        /// <summary>Проверяет связь с базой и наличие пользователей MARS.</summary>
        private async Task PrepareAsync()
        {
            // OK stays disabled until the table has been read and holds at least one usable user.
            OkButton.IsEnabled = false;
            RetryButton.Visibility = Visibility.Hidden;
            HideError();
            SubText.Text = "Проверяю связь с базой…";

            try
            {
                var users = await _db.ListAsync("MARS_Users");
                // Counts rows with a non-empty login that IsPermitLogin rejects; permit logins do
                // not count, so a table holding only those is treated as having no users.
                if (users.Count(r => Cell(r, 0).Length > 0 && !OperatorExchange.IsPermitLogin(Cell(r, 0))) == 0)
                {
                    SubText.Text = "Пользователей MARS ещё нет.";
                    ShowError("Заведите пользователя в Sun: вкладка «Пользователи» → «MARS». Потом нажмите «Повторить».");
                    RetryButton.Visibility = Visibility.Visible;
                    return;
                }
            }
            catch (Exception ex)
            {
                Services.Log.Warn("Вход в MARS: база недоступна — " + ex.Message);
                SubText.Text = "Нет связи с базой.";
                ShowError(LoginRules.PublicError(ex) + "\nПроверьте, что в браузере открывается https://tables.example.");
                RetryButton.Visibility = Visibility.Visible;
                return;
            }

            SubText.Text = "Введите логин и пароль (их выдают в Sun).";
            OkButton.IsEnabled = true;
            // With a remembered login, focus goes straight to the password.
            if (LoginBox.Text.Length > 0)
            {
                PasswordBox.Focus();
            }
            else
            {
                LoginBox.Focus();
            }
        }

        private async void Retry_Click(object sender, RoutedEventArgs e)
        {
            await PrepareAsync();
        }

        private async void Ok_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            string login = LoginBox.Text.Trim();
            string password = PasswordBox.Password;

            // InputProblem returns null for acceptable input; otherwise its text is shown and
            // nothing is queried.
            string? problem = LoginRules.InputProblem(login, password);
            if (problem != null)
            {
                ShowError(problem);
                return;
            }

            // Disabled so a second click cannot start another attempt while this one is awaited.
            OkButton.IsEnabled = false;
            try
            {
                // Permit logins skip the table read, and Match gets an empty list together with
                // the IsPermitLogin predicate.
                var users = OperatorExchange.IsPermitLogin(login)
                    ? new List<Dorvilor.Baserow.BaserowSheets.Row>()
                    : await _db.ListAsync("MARS_Users");
                // Matching runs on a pool thread so the window stays responsive.
                var match = await Task.Run(() =>
                    LoginRules.Match(
                        users,
                        r => Cell(r, 0),
                        r => Cell(r, 1),
                        login,
                        password,
                        OperatorExchange.IsPermitLogin));
                if (match != null)
                {
                    // The login is taken from the matched row, not from the typed text.
                    UserLogin = Cell(match, 0);
                    // колонка доступ: DDP и DR — права, @guid — разрешённые клиенты
                    string[] parts = Cell(match, 3).Split(
                        [','],
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // For "ddp, @x, , DR" the split gives ["ddp","@x","DR"], and rights becomes
                    // ["DDP","DR"], so both flags are true; with only "DDP", Solrilor becomes
                    // false.
                    var rights = parts
                        .Where(p => !p.StartsWith('@'))
                        .Select(p => p.ToUpperInvariant())
                        .ToArray();
                    if (rights.Length > 0)
                    {
                        Norlalor = rights.Contains("DDP");
                        Solrilor = rights.Contains("DR");
                    }

                    var ids = parts.Where(p => p.StartsWith('@')).ToList();
                    if (ids.Count > 0)
                    {
                        // p[1..] drops the '@'; entries that fail to parse become Guid.Empty and
                        // are filtered out, so "@abc" alone gives an empty set, not null.
                        AllowedClients = ids.Select(p => Guid.TryParse(p[1..], out var g) ? g : Guid.Empty)
                            .Where(g => g != Guid.Empty).ToHashSet();
                    }

                    // Remembering the login is optional, and a failed write does not stop the
                    // sign-in.
                    try
                    {
                        Directory.CreateDirectory(Folder);
                        File.WriteAllText(LastLoginFile, UserLogin);
                    }
                    catch
                    {
                        // окошко всё равно стоит на входе, если подсказки не сохранились
                    }

                    Services.Log.Info("Вход в MARS: " + UserLogin);
                    // Setting DialogResult closes the dialog with success.
                    DialogResult = true;
                    return;
                }

                _failures++;
                PasswordBox.Clear();
                Services.Log.Info("Неверный вход в MARS: «" + LoginRules.ForLog(login) + "»");
                // On the fifth failure the error stays up for LockoutPause while OK is still
                // disabled; the finally block re-enables it only after the pause.
                if (_failures >= 5)
                {
                    ShowError("Слишком много неверных попыток. Подождите 30 секунд.");
                    await Task.Delay(LoginRules.LockoutPause);
                    _failures = 0;
                    HideError();
                }
                else
                {
                    ShowError("Неверный логин или пароль.");
                }
            }
            catch (Exception ex)
            {
                // The full exception message goes to the log; the user sees only the
                // LoginRules.PublicError text.
                Services.Log.Warn("Вход в MARS не выполнен: " + ex.Message);
                ShowError(LoginRules.PublicError(ex));
            }
            finally
            {
                // A null UserLogin means no successful match, so OK is re-enabled; after a success
                // it stays disabled while the dialog closes.
                if (UserLogin == null)
                {
                    OkButton.IsEnabled = true;
                }
            }
        }

        private void ShowError(string text)
        {
            ErrorText.Text = text;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            // Collapsed removes the error line from the layout, not just from view.
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }
}
