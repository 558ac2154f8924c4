/*
 * Shows one card per product in a fixed list, setting what the updates folder holds (its manifest)
 * beside what the releases table says was sent out to the registers. From each card the user can
 * release the folder version, or roll back to any signature-checked version in the folder.
 * ReloadAsync reads the folder for all products and the table, then rebuilds every card through
 * BuildCard and AddLine. Both buttons end in ReleaseAsync, which asks for confirmation, writes a
 * row to the table and reloads. The _busy flag stops overlapping reloads from rebuilding the panel
 * at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DORVILOR.License.Releases;
using Dorvilor.Releases;
using MARS.Services;
using MARS.UI;
using ReleaseOps = Dorvilor.Releases.ReleaseCatalog;

namespace MARS.Dialogs
{
    public partial class ReleasesDialog : Window
    {
        /// <summary>
        /// The order here sets the card order. Each name is passed to ReleaseFolder.LoadAsync and
        /// used as the key into the releases table. BuildCard also compares two of them literally,
        /// so renaming one changes behaviour.
        /// </summary>
        private static readonly string[] Products = { "ktoid", "kktmodule", "scanner" };

        private readonly Dorvilor.Baserow.BaserowSheets _db;
        /// <summary>
        /// Keys are version strings, parsed with TryVersion only for sorting; each value is printed
        /// as-is beside its key on the ktoid card.
        /// </summary>
        private readonly IReadOnlyDictionary<string, int> _agentVersions;
        private readonly string _who;
        private bool _busy;

        public ReleasesDialog(Dorvilor.Baserow.BaserowSheets db, IReadOnlyDictionary<string, int> agentVersions, string who)
        {
            InitializeComponent();
            _db = db;
            _agentVersions = agentVersions;
            _who = who;
            // The first load runs once the window is shown, not in the constructor, so
            // FindResource and the named controls are ready.
            Loaded += async (_, _) => await ReloadAsync();
        }

        private void Status(string text, System.Windows.Media.Brush color = null)
        {
            StatusText.Text = text;
            StatusText.Foreground = color ?? (System.Windows.Media.Brush)FindResource("Subtle");
        }

        private async System.Threading.Tasks.Task ReloadAsync()
        {
            // A second call while a load is running returns at once. A reload requested after a
            // write in ReleaseAsync is then skipped if another reload is still going.
            if (_busy) return;
            _busy = true;
            RefreshButton.IsEnabled = false;
            Status("Читаю папку обновлений и таблицу выпусков…");
            try
            {
                // All folder loads start before the table is read, so they run alongside it; their
                // results are only collected after WhenAll.
                var folderTasks = Products.ToDictionary(p => p, p => ReleaseFolder.LoadAsync(p));
                Dictionary<string, ReleaseOps.ReleaseRow> released = null;
                string releasedError = null;
                // A missing or unreadable table does not abort the reload. Its text is carried
                // into every card, where it replaces the released line and disables both buttons.
                if (!ReleaseOps.IsConfigured(_db))
                {
                    releasedError = "таблица выпусков (DORVILOR_Releases) ещё не заведена на сервере";
                }
                else
                {
                    try { released = await ReleaseOps.ReadAllAsync(_db); }
                    catch (Exception ex) { releasedError = "таблица выпусков не прочиталась: " + ex.Message; }
                }
                // After WhenAll, the Result reads below do not block. An exception from any folder
                // load goes to the outer catch before the panel is cleared, so the old cards stay
                // on screen.
                await System.Threading.Tasks.Task.WhenAll(folderTasks.Values);

                ProductsPanel.Children.Clear();
                foreach (var product in Products)
                {
                    var (manifest, error) = folderTasks[product].Result;
                    ReleaseOps.ReleaseRow row = null;
                    // With no table data, row stays null and the card shows "not yet released".
                    released?.TryGetValue(product, out row);
                    ProductsPanel.Children.Add(BuildCard(product, manifest, error, row, releasedError));
                }
                Status(releasedError == null ? "Готово." : "Внимание: " + releasedError + ".",
                    releasedError == null ? null : (System.Windows.Media.Brush)FindResource("Warning"));
            }
            catch (Exception ex)
            {
                MARS.Services.Log.Error("Окно выпусков", ex);
                Status("Не загрузилось: " + ex.Message, (System.Windows.Media.Brush)FindResource("Danger"));
            }
            finally
            {
                // Runs on failure too, so Refresh never stays disabled.
                _busy = false;
                RefreshButton.IsEnabled = true;
            }
        }

        private Border BuildCard(string product, ReleaseManifest manifest, string folderError,
            ReleaseOps.ReleaseRow row, string releasedError)
        {
            string title = ReleaseProducts.Title(product);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("Text"),
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Tells "no manifest yet" apart from a real read error by matching part of the error
            // text. That case gets muted text instead of Danger and hides the rollback button, so
            // it depends on the wording of ReleaseFolder's message.
            bool noManifest = manifest == null && folderError != null &&
                              folderError.Contains("нет update-", StringComparison.OrdinalIgnoreCase);
            if (manifest != null)
            {
                // Empty parts are dropped. If Date is empty and SizeText gives "12 MB", the line
                // reads "version  (12 MB)"; if both are empty, no parentheses appear.
                string tail = string.Join(", ", new[] { manifest.Date, ReleaseOps.SizeText(manifest.Size) }.Where(s => s.Length > 0));
                AddLine(stack, "В папке:", manifest.Version + (tail.Length > 0 ? "  (" + tail + ")" : ""), "Text");
                if (manifest.Changelog.Length > 0) AddLine(stack, "", manifest.Changelog, "Subtle");
            }
            else if (noManifest)
            {
                AddLine(stack, "В папке:", product == "scanner" ? "ещё не выпускался" : "манифеста нет — версию ещё не собирали", "Subtle");
            }
            else AddLine(stack, "В папке:", folderError ?? "не прочиталось", "Danger");

            if (releasedError != null) AddLine(stack, "Выпущено на кассы:", releasedError, "Warning");
            else AddLine(stack, "Выпущено на кассы:", row?.Describe() ?? "ещё не выпускали", row == null ? "Subtle" : "Text");

            if (product == "ktoid" && _agentVersions.Count > 0)
            {
                // Newest version first. Keys that TryVersion cannot parse sort as 0.0, so they
                // fall to the end; each pair prints as "key — value".
                string where = string.Join(", ", _agentVersions.OrderByDescending(p => ReleaseOps.TryVersion(p.Key) ?? new Version(0, 0)).Select(p => $"{p.Key} — {p.Value}"));
                AddLine(stack, "На кассах:", where, "Text");
            }

            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // Both actions write to the releases table, so neither is offered while it is
            // unavailable; the tooltip then shows the table error instead.
            bool canWork = releasedError == null;
            if (manifest != null)
            {
                // The release button is disabled only when the folder version equals the current
                // non-rollback release after Normalize. If the current row is a rollback to that
                // same version, the button stays enabled and writes a normal release.
                bool sameAsReleased = row != null && !row.Rollback && ReleaseOps.TryVersion(row.Version) is { } v
                                       && manifest.ParsedVersion is { } pv
                                       && ReleaseOps.Normalize(v) == ReleaseOps.Normalize(pv);
                var release = new Button
                {
                    Content = sameAsReleased ? manifest.Version + " уже выпущена" : "Выпустить на кассы " + manifest.Version,
                    Style = (Style)FindResource("Btn3D.Primary"), Margin = new Thickness(0, 0, 10, 0),
                    IsEnabled = canWork && !sameAsReleased,
                    ToolTip = canWork ? "Кассы поставят эту версию ночью, каждая в своё время" : releasedError
                };
                // The row read at card build time is passed on as the "before" state shown in the
                // confirmation.
                release.Click += async (_, _) => await ReleaseAsync(product, manifest.Version, rollback: false, row);
                buttons.Children.Add(release);
            }
            // Rollback is still offered when the folder read failed for another reason, because
            // RollbackAsync reads the folder again by itself.
            if (!noManifest)
            {
                var rollback = new Button
                {
                    Content = "Откатить…", IsEnabled = canWork,
                    ToolTip = canWork ? "Выбрать версию из папки — кассы поставят её ночью, даже если у них новее" : releasedError
                };
                rollback.Click += async (_, _) => await RollbackAsync(product, row);
                buttons.Children.Add(rollback);
            }
            if (buttons.Children.Count > 0) stack.Children.Add(buttons);

            return new Border
            {
                Background = (System.Windows.Media.Brush)FindResource("Panel"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Border"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 12, 16, 14), Margin = new Thickness(0, 0, 0, 12),
                Child = stack
            };
        }

        /// <summary>
        /// Adds one two-column row: a muted 150-pixel label and a wrapping value whose brush is
        /// looked up by colorKey among the window's resources.
        /// </summary>
        private void AddLine(Panel panel, string label, string value, string colorKey)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock { Text = label, Foreground = (System.Windows.Media.Brush)FindResource("Subtle") });
            var val = new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource(colorKey) };
            Grid.SetColumn(val, 1);
            grid.Children.Add(val);
            panel.Children.Add(grid);
        }

        // Выпуск — явное действие человека, поэтому перед записью показываем, что сейчас стоит,
        // и требуем подтверждения: это не «нажал и ушло», кассы вытащят эту версию ночью.
        private async System.Threading.Tasks.Task ReleaseAsync(string product, string version, bool rollback, ReleaseOps.ReleaseRow before)
        {
            string title = ReleaseProducts.Title(product);
            string message = rollback
                ? $"Откатить {title} на кассах до {version}?\n\n" +
                  "Кассы поставят эту версию ночью, каждая в своё время, — даже те, где стоит новее."
                : $"Выпустить {title} {version} на кассы?\n\n" +
                  "Кассы поставят её ночью, каждая в своё время (если у них старее).";
            // Adds the current release (or "nothing") so the user compares before confirming.
            message += "\n\nСейчас выпущено: " + (before?.Describe() ?? "ничего") + ".";
            bool confirmed = MarsMessage.Show(this, message, "MARS — выпуск",
                MessageBoxButton.YesNo, rollback ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!confirmed) return;

            Status("Записываю выпуск…");
            try
            {
                await ReleaseOps.WriteAsync(_db, product, version, rollback, _who, rollback ? "откат из MARS" : "выпуск из MARS");
                MARS.Services.Log.Info($"Выпуск {product} {version}{(rollback ? " (откат)" : "")}: {_who}");
                // Reloads before setting the success text, because ReloadAsync writes its own
                // "Done" status, which would otherwise overwrite it.
                await ReloadAsync();
                Status($"{title} {version} {(rollback ? "— откат выпущен" : "выпущена на кассы")}. Кассы поставят ночью.",
                    (System.Windows.Media.Brush)FindResource("Success"));
            }
            catch (Exception ex)
            {
                MARS.Services.Log.Error("Запись выпуска", ex);
                Status("Не записалось: " + ex.Message + " (нет связи или у ключа MARS нет права на DORVILOR_Releases).",
                    (System.Windows.Media.Brush)FindResource("Danger"));
            }
        }

        // Откат — на выбор любой *проверенной* версии из папки, а не только «предыдущая».
        private async System.Threading.Tasks.Task RollbackAsync(string product, ReleaseOps.ReleaseRow row)
        {
            string title = ReleaseProducts.Title(product);
            Status("Читаю версии из папки и проверяю подписи…");
            List<ReleaseOps.FolderVersion> versions;
            // A folder that can't be reached aborts here. Versions that fail the signature check
            // come back as entries with Ok false instead.
            try { versions = await ReleaseOps.LoadFolderVersionsAsync(product, 30); }
            catch (Exception ex)
            {
                Status("Папка обновлений недоступна: " + ex.Message, (System.Windows.Media.Brush)FindResource("Danger"));
                return;
            }

            var ok = versions.Where(v => v.Ok).ToList();
            var broken = versions.Where(v => !v.Ok).ToList();
            if (ok.Count == 0)
            {
                Status($"В папке нет проверенных версий {title}." +
                    (broken.Count > 0 ? " Не прошли проверку: " + broken[0].Error : ""),
                    (System.Windows.Media.Brush)FindResource("Warning"));
                return;
            }
            // Clears the status when every version passed. Otherwise it shows the failure count
            // and at most three error messages.
            Status(broken.Count == 0 ? ""
                : $"Не прошли проверку подписи ({broken.Count}): " + string.Join("; ", broken.Take(3).Select(b => b.Error)),
                broken.Count == 0 ? null : (System.Windows.Media.Brush)FindResource("Warning"));

            // Entries keep the order of ok, so an index into entries maps straight back to ok.
            var entries = ok.Select(v => new AppCatalog.Entry(
                title + " " + v.Version, v.Manifest.FileUrl,
                $"{title} {v.Version}" + (row != null && v.Version == row.Version ? "  — выпущена сейчас" : "") +
                (v.Manifest.Date.Length > 0 ? "  · " + v.Manifest.Date : ""))).ToList();
            // The second entry is preselected when there are at least two, otherwise the only one.
            var pick = new SelectAppDialog("кассы", entries.Count > 1 ? entries[1] : entries[0], entries, false)
            {
                Owner = this
            };
            pick.Title = "Откатить " + title;
            pick.HeaderText.Text = "Версия " + title + ", которую кассы поставят ночью (даже если у них новее):";
            pick.OkButton.Content = "Выбрать";
            if (pick.ShowDialog() != true || pick.Selected == null) return;

            // Relies on pick.Selected being one of the entries built above; IndexOf then finds the
            // matching verified version.
            string version = ok[entries.IndexOf(pick.Selected)].Version;
            await ReleaseAsync(product, version, rollback: true, row);
        }

        /// <summary>
        /// async void is used only as the button's event handler.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
