using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DORVILOR.License.Wpf;

/// <summary>
/// Проверка лицензии при запуске WPF-приложения.
///
/// <para>Ключ подтверждён → приложение стартует сразу, дальше ключ проверяется в фоне.
/// Ключ не подтверждён → показывается окно в стиле nginx 404. Если позже ключ отзывается,
/// открытые окна прячутся под окно 404. Если ключ возвращается, они показываются снова.</para>
/// </summary>
public static class LicenseGate
{
    static LicenseGuard? _guard;
    static Window? _notFound;   // открытое окно 404
    static bool _blocked;
    static readonly List<Window> _hidden = new();

    // Файл-флаг рядом с программой: пока он лежит, любой разрешённый ответ считается отказом
    // (для проверки окна 404).
    static string TestFlag =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "dorvilor-404-test.flag");

    static LicenseResult Adjust(LicenseResult r) =>
        r.Allowed && File.Exists(TestFlag)
            ? r with { Allowed = false, Reason = "проверка: лежит " + TestFlag }
            : r;

    /// <summary>Ключ ни разу не подтверждался (кэша нет).</summary>
    public static bool NeverVerified(string product) =>
        new FileLicenseCacheStore(product).Load() == null;

    /// <summary>
    /// Проверить ключ. Разрешено → вызвать <paramref name="startApp"/> и следить за ключом в фоне.
    /// Запрещено → показать окно 404.
    /// </summary>
    public static void Start(string product, Action startApp, Action<string>? log = null)
    {
        var first = CheckAtStartupCore(product);
        log?.Invoke("Ключ DORVILOR: " + (first.Allowed ? "есть" : "НЕТ (404)") + " — " + first.Reason);

        if (first.Allowed)
        {
            startApp();
            Watch(product);
            return;
        }

        _blocked = true;
        ShowNotFound();

        // Сервер недоступен и ключ ещё ни разу не подтверждался: пока открыто окно 404,
        // повторяем проверку в фоне и запускаем приложение, как только ключ появится.
        if (first.Offline && NeverVerified(product))
        {
            var dispatcher = Application.Current.Dispatcher;
            _ = Task.Run(async () =>
            {
                var until = DateTime.UtcNow + FirstCheckPatience;
                while (DateTime.UtcNow < until && _notFound != null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    LicenseResult waited;
                    try { waited = Adjust(await _guard!.CheckAsync().ConfigureAwait(false)); }
                    catch { continue; }     // проверка не удалась — попробуем ещё

                    LastReason = waited.Reason;

                    if (waited.Allowed)
                    {
                        log?.Invoke("Ключ DORVILOR появился (сервер ключей ответил) — 404 снят: " + waited.Reason);
                        await dispatcher.BeginInvoke(() =>
                        {
                            _blocked = false;   // снять флаг ДО запуска — иначе Apply() закроет Главное
                            var w = _notFound;
                            _notFound = null;
                            try { w?.Close(); } catch { }
                            startApp();
                            Watch(product);
                        });
                        return;
                    }

                    if (!waited.Offline)
                        return;                 // отказ, а не «ещё нет» — ждать незачем
                }
                // не дождались — окно 404 остаётся открытым
            });
        }
    }

    /// <summary>
    /// Проверка ключа при запуске. Ждёт ответа не дольше 20 с, потом решает по кэшу.
    /// </summary>
    static LicenseResult CheckAtStartupCore(string product)
    {
        _guard ??= LicenseGuard.ForProduct(product);
        Task<LicenseResult> task = Task.Run(() => _guard.CheckAsync()); // синхронное ожидание на главном потоке — тупик
        LicenseResult reply;
        try
        {
            if (task.Wait(TimeSpan.FromSeconds(20)))
                reply = task.Result;
            else
            {
                // живой запрос не вернулся вовремя — не виснем и не пускаем молча: берём кэш / отказ, сохраняя причину
                var onlyCache = new LicenseGuard(
                    product, new NoAnswerSource(), new FileLicenseCacheStore(product),
                    "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYoZdAXiWh2cLKBKUIgi7qmZQjhMx\nERtMue+nUX8r9WyMOdSi7wDELphqGO5rGFZDdbKY/i8mIJaw5WslMoXvkA==\n-----END PUBLIC KEY-----");
                reply = onlyCache.CheckAsync().GetAwaiter().GetResult();
                reply = reply with
                {
                    Reason = "сервер ключей не ответил за 20 с; " + reply.Reason,
                };
            }
        }
        catch (Exception ex)
        {
            reply = new LicenseResult(false, $"Проверка ключа не удалась: {ex.GetBaseException().Message}",
                                      Offline: true, Token: null, DateTime.UtcNow, default);
        }
        reply = Adjust(reply);
        LastReason = reply.Reason;
        return reply;
    }

    /// <summary>Причина последнего решения проверки ключа.</summary>
    public static string LastReason { get; private set; } = "";

    /// <summary>Сколько окно 404 ждёт появления ключа, если он ни разу не подтверждался.</summary>
    static readonly TimeSpan FirstCheckPatience = TimeSpan.FromMinutes(15);

    /// <summary>Фоновое слежение за ключом: каждый ответ применяется к окнам.</summary>
    static void Watch(string product)
    {
        _guard ??= LicenseGuard.ForProduct(product);
        var dispatcher = Application.Current.Dispatcher;
        _ = Task.Run(() => _guard.RunAsync(r =>
        {
            r = Adjust(r);
            LastReason = r.Reason;
            dispatcher.BeginInvoke(() => Apply(r.Allowed));
        }, CancellationToken.None));
    }

    static void Apply(bool allowed)
    {
        if (!allowed && !_blocked)
        {
            _blocked = true;                 // Ключ отвергнут — 404 поверх приложения
            // окна прячем (Hide), а не закрываем: их вернут, когда ключ появится.
            foreach (Window w in Application.Current.Windows)
                if (w.IsVisible && w != _notFound)
                {
                    _hidden.Add(w);
                    w.Hide();
                }
            ShowNotFound();
        }
        else if (allowed && _blocked)
        {
            _blocked = false;               // ключ вернулся — снять 404, вернуть окна
            var w = _notFound; _notFound = null;
            try { w?.Close(); } catch { }
            foreach (Window h in _hidden)
            {
                try { h.Show(); } catch { }
            }
            _hidden.Clear();
        }
    }

    static void ShowNotFound()
    {
        if (_notFound != null) { _notFound.Activate(); return; }
        var w = BuildNotFound();
        w.Closed += (_, _) =>
        {
            // окно 404 закрыто, пока приложение заблокировано — завершить приложение
            if (_notFound == w && _blocked) Application.Current.Shutdown();
        };
        _notFound = w;
        w.Show();
        w.Activate();
    }

    static Window BuildNotFound()
    {
        var code = Caption("404", 120, "#3C4043", 0);
        code.FontWeight = FontWeights.Light;

        var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(code);
        col.Children.Add(Caption("Страница не найдена", 26, "#3C4043", 4));
        col.Children.Add(Caption("The requested URL was not found on this server.", 14, "#80868B", 14));
        col.Children.Add(new Rectangle { Height = 1, Width = 420, Fill = (Brush)new BrushConverter().ConvertFromString("#E0E0E0")!, Margin = new Thickness(0, 30, 0, 10) });
        col.Children.Add(Caption("nginx", 13, "#9AA0A6"));

        var w = new Window
        {
            Title = "404 Not Found",
            Width = 900, Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            WindowState = WindowState.Maximized,
            Background = Brushes.White,
            FontFamily = new FontFamily("Segoe UI"),
            ShowInTaskbar = true,
            Content = new Grid { Children = { col } },
        };
        return w;
    }

    /// <summary>Источник ключей, который всегда отвечает ошибкой связи: проверка решает только по кэшу.</summary>
    sealed class NoAnswerSource : IKeySource
    {
        public Task<SourceResult> FetchAsync(CancellationToken ct) =>
            Task.FromResult(new SourceResult(SourceOutcome.Unreachable, Array.Empty<string>(), null, "не дождались ответа"));
    }

    /// <summary>Строка текста окна 404, по центру.</summary>
    internal static TextBlock Caption(string text, double size, string color, double top = 0) => new()
    {
        Text = text, FontSize = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        Foreground = (Brush)new BrushConverter().ConvertFromString(color)!,
        Margin = new Thickness(0, top, 0, 0),
    };
}
