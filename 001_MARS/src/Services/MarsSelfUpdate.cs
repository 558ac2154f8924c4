/*
 * Offers the user an update of the installed program and, on consent, replaces it through a silent
 * installer. CheckAsync runs the steps in order: read the installed version from the per-user
 * uninstall registry key, read the release row, let ReleaseCatalog decide whether to install, load
 * the release manifest, then ask the user. InstallAsync downloads the installer into a fresh
 * temporary folder while a small window shows percent progress, and DownloadAndCheckAsync rejects
 * it on size, SHA-256 or a missing MZ header. A hidden cmd.exe then waits for the installer and
 * restarts the program while the current process shuts down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dorvilor.Baserow;
using Dorvilor.Releases;
using DORVILOR.License.Releases;
using MARS.UI;

namespace MARS.Services;

/// <summary>
/// Самообновление MARS: по таблице выпусков узнаёт о новой версии, скачивает установщик,
/// указанный в манифесте выпуска, сверяет размер и SHA-256 с манифестом, запускает установщик
/// и закрывает MARS.
/// </summary>
public static class MarsSelfUpdate
{
    /// <summary>
    /// One client is shared by every download rather than created per check.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    // Папка, куда ставится MARS. Обновление предлагается только MARS, запущенной из этой папки.
    private static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MARS");

    /// <summary>Версия установленной MARS из Uninstall-записи реестра (DisplayVersion).
    /// Не из папки установки или запись недоступна — null, и обновление не предлагается.</summary>
    public static Version? CurrentVersion()
    {
        try
        {
            string exe = Environment.ProcessPath ?? "";
            // The appended separator stops a sibling folder whose name merely begins with the
            // install folder name from matching; a process started from anywhere else returns
            // null, so no update is offered.
            if (!exe.StartsWith(InstallDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MARS");
            // A missing key or a non-string value passes null on to TryVersion.
            return ReleaseCatalog.TryVersion(key?.GetValue("DisplayVersion") as string);
        }
        catch { return null; }
    }

    /// <summary>Онлайн-проверка новой версии. Ошибки только пишутся в журнал.</summary>
    public static async Task CheckAsync(Window owner)
    {
        try
        {
            Version? current = CurrentVersion();
            if (current is null) { Log.Info("Самообновление MARS: версия не известна (MARS запущен не из папки установки) — пропускаю"); return; }

            using var client = new MarsSheetsClient();
            BaserowSheets sheets = client.BaserowFor("DORVILOR_Releases");
            if (!ReleaseCatalog.IsConfigured(sheets)) { Log.Info("Самообновление MARS: таблица выпусков (DORVILOR_Releases) ещё не заведена на сервере"); return; }
            ReleaseCatalog.ReleaseRow? row = await ReleaseCatalog.ReadAsync(sheets, "mars");
            // The row's rollback flag is passed to the decision, so a downgrade can be offered
            // too; the prompt below labels that case separately.
            if (row is null || !ReleaseCatalog.ShouldInstall(current, row.Parsed, row.Rollback)) return;

            (ReleaseManifest? manifest, string why) = await ReleaseFolder.LoadAsync("mars", row.Version);
            if (manifest is null)
            {
                Log.Warn($"Самообновление MARS: выпущена {row.Version}, но манифест не годится — {why}");
                return;
            }
            // The owner window may have closed during the awaits above; then no prompt is shown.
            if (!owner.IsLoaded) return;

            // Used only to choose whether the rollback sentence appears in the prompt.
            bool rollback = ReleaseCatalog.Normalize(manifest.ParsedVersion) < ReleaseCatalog.Normalize(current);
            string text =
                $"Доступна версия MARS {manifest.Version} (у вас {current}).\n\n" +
                (rollback ? "Это откат на более старую версию — так решили в Orion.\n\n" : "") +
                (manifest.Changelog.Length > 0 ? "Что нового:\n" + manifest.Changelog + "\n\n" : "") +
                "Обновить сейчас? MARS закроется на минуту и откроется снова.\n" +
                "«Нет» — спросим при следующем запуске.";

            // Any answer other than Yes, including closing the box, skips the update until the
            // next check.
            if (MarsMessage.Show(owner, text, "MARS — обновление", MessageBoxButton.YesNo,
                                 MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            await InstallAsync(owner, manifest);
        }
        catch (Exception ex)
        {
            Log.Error("Самообновление MARS", ex);
        }
    }

    /// <summary>
    /// Скачивает установщик во временную папку, проверяет его, запускает тихую установку
    /// с последующим запуском новой MARS и закрывает текущую, чтобы Windows отдала файлы на замену.
    /// </summary>
    private static async Task InstallAsync(Window owner, ReleaseManifest manifest)
    {
        // Shown without blocking, so the download below is awaited while the UI thread keeps
        // pumping.
        Window progress = ProgressWindow(owner, "Скачиваю MARS " + manifest.Version + "…");
        progress.Show();
        string path = "";
        string? error;
        try
        {
            // A random eight-hex-digit folder keeps this attempt apart from earlier ones, and only
            // the last segment of manifest.File is used as the file name.
            string dir = Path.Combine(Path.GetTempPath(), "MARS-update-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, Path.GetFileName(manifest.File));
            error = await DownloadAndCheckAsync(manifest, path,
                p => progress.Dispatcher.Invoke(() =>
                    ((TextBlock)progress.Content).Text = $"Скачиваю MARS {manifest.Version}… {p}%"));
        }
        catch (Exception ex)
        {
            error = "не удалось скачать установщик: " + ex.Message;
        }
        finally
        {
            // Closed in finally, so the window disappears on success, on a returned reason and on
            // an exception alike.
            progress.Close();
        }

        if (error != null)
        {
            Log.Warn("Самообновление MARS не выполнено: " + error);
            // path is still empty if the exception came before it was set; TryDelete skips that
            // case.
            TryDelete(path);
            MarsMessage.Show(owner, $"MARS {manifest.Version} не установлен: {error}.\n\nMARS продолжает работать в текущей версии.",
                             "MARS — обновление", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string exe = Path.Combine(InstallDir, "MARS.exe");
        // The outer quotes after /c let cmd keep the inner ones; start "" /wait runs the installer
        // with /S and waits for it, then the & step starts the installed exe. The empty "" is the
        // window title start expects before a quoted path.
        string arguments = $"/s /c \"start \"\" /wait \"{path}\" /S & start \"\" \"{exe}\"\"";
        try
        {
            Process.Start(new ProcessStartInfo("cmd.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            Log.Info("Самообновление MARS: запущен установщик " + manifest.File);
        }
        catch (Exception ex)
        {
            Log.Error("Самообновление MARS: установщик не запустился", ex);
            MarsMessage.Show(owner, "Установщик не запустился: " + ex.Message, "MARS — обновление",
                             MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Shutdown happens only after a successful launch, so the running program releases its
        // files while the waiting installer replaces them.
        Application.Current.Shutdown();
    }

    /// <summary>Скачивает файл выпуска в <paramref name="path"/> и сверяет его с манифестом.
    /// Возвращает null, если всё в порядке, иначе — причину отказа.</summary>
    private static async Task<string?> DownloadAndCheckAsync(ReleaseManifest manifest, string path, Action<int> progress)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in 80
        // KB chunks instead of being buffered in memory.
        using (HttpResponseMessage response = await Http.GetAsync(manifest.FileUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            if (!response.IsSuccessStatusCode)
                return $"папка обновлений ответила {(int)response.StatusCode} на {manifest.File}";

            // Without a Content-Length header the manifest size becomes the total for percentages.
            // A declared length above twice the manifest size is refused before reading the body,
            // e.g. manifest 10,000,000 bytes and header 25,000,000.
            long total = response.Content.Headers.ContentLength ?? manifest.Size;
            if (manifest.Size > 0 && total > manifest.Size * 2)
                return "файл на сервере не того размера";

            await using Stream input = await response.Content.ReadAsStreamAsync();
            await using (FileStream output = File.Create(path))
            {
                byte[] buffer = new byte[81920];
                long done = 0;
                int lastPercent = -1;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Checked after each chunk, so an oversized body stops just past the manifest
                    // size; the caller then deletes the partial file.
                    if (manifest.Size > 0 && done > manifest.Size)
                        return "файл больше, чем записано в манифесте";
                    // Example: 5,000,000 of 20,000,000 bytes gives 25; progress is reported only
                    // when the whole percent changes, so at most about 101 updates reach the UI.
                    // With no known total it stays at 0.
                    int percent = total > 0 ? (int)(done * 100 / total) : 0;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress(percent);
                    }
                }
            }
        }

        // Measured on disk after the stream is closed, so a download that ended early, such as a
        // dropped connection, fails here.
        long size = new FileInfo(path).Length;
        if (manifest.Size > 0 && size != manifest.Size)
            return $"размер файла {size} байт, а в манифесте {manifest.Size}";

        string hash;
        await using (FileStream file = File.OpenRead(path))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(file)).ToLowerInvariant();
        if (!hash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            return "SHA-256 скачанного файла не совпадает с подписанным манифестом — файл подменён или испорчен";

        byte[] header = new byte[2];
        await using (FileStream file = File.OpenRead(path))
        {
            // Windows executables start with the bytes M and Z; a file shorter than two bytes
            // fails as well.
            if (await file.ReadAsync(header) < 2 || header[0] != 'M' || header[1] != 'Z')
                return "скачанный файл не программа Windows (нет признака MZ)";
        }

        return null;
    }

    /// <summary>
    /// Owned by and centered on the owner only while the owner is still loaded, otherwise centered
    /// on screen; theme brushes are applied only if the application defines them.
    /// </summary>
    private static Window ProgressWindow(Window owner, string text)
    {
        var window = new Window
        {
            Title = "MARS — обновление",
            Owner = owner.IsLoaded ? owner : null,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner.IsLoaded ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Content = new TextBlock { Text = text, Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap }
        };
        if (Application.Current.TryFindResource("WindowBg") is Brush background)
            window.Background = background;
        if (Application.Current.TryFindResource("Text") is Brush foreground)
            ((TextBlock)window.Content).Foreground = foreground;
        return window;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // An empty path is skipped and delete failures are ignored, since this runs only on an
            // already-failed update.
            if (path.Length > 0 && File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
