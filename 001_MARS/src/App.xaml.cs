using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DORVILOR.License.Releases;
using DORVILOR.License.Wpf;
using Dorvilor.Baserow;
using MARS.Dialogs;
using MARS.Services;
using MARS.UI;

namespace MARS;

/// <summary>
/// Запуск MARS: ключ DORVILOR → вход → главное окно. Рядом с главным окном — история нажатий,
/// самообновление и разрешение оператора на команды.
/// </summary>
public partial class App : Application
{
    /// <summary>Кто работает — «логин (пользователь Windows)», как его пишет история нажатий.</summary>
    public static string Who { get; private set; } = Environment.UserName;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Ни одно окно MARS не открывается раньше решения по ключу: без ключа — окно 404.
        LicenseGate.Start(ReleaseProducts.Mars, StartApp, Log.Info);
    }

    private void StartApp()
    {
        // Вход уже ходит в Baserow: ошибки клиента — в журнал с первого запроса.
        BaserowSheets.LogError = (what, ex) => Log.Error(what, ex ?? new Exception(what));

        var login = new LoginWindow();
        if (login.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        Who = login.UserLogin + " (" + Environment.UserName + ")";
        ClickHistory.Start(login.UserLogin);

        var window = new MARS.MainWindow();
        window.ApplyBrandAccess(login.Norlalor, login.Solrilor);
        window.ApplyClientAccess(login.AllowedClients);
        window.Loaded += async (_, _) =>
        {
            _ = MarsSelfUpdate.CheckAsync(window);
            await CheckOperatorAsync(window);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
            timer.Tick += async (_, _) => await CheckOperatorAsync(window);
            timer.Start();
        };
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary>Разрешение оператора: запрос владельцу, предупреждение без разрешения,
    /// напоминание об окончании — не чаще раза в сутки.</summary>
    private static async Task CheckOperatorAsync(Window owner)
    {
        using var client = new MarsSheetsClient();
        var status = await OperatorAccess.RefreshAsync(client);
        if (status.NeedsAttention && (!status.CanSign || OperatorAccess.ShouldRemindToday()))
            MarsMessage.Show(owner, status.Text, "MARS", icon: MessageBoxImage.Warning);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ClickHistory.Stop();
        base.OnExit(e);
    }
}
