/*
 * Small helper classes that hold state for MainWindow's predicates, popup handlers and parallel
 * tasks. They cover machine-name matching, a keyboard-driven quick search popup, a status reporter
 * with a fixed prefix, and filter scopes over brand, network, client and site. They also carry the
 * state of a bulk software install across devices. Most keep a back reference to the window and
 * read its private filter fields at call time, so a predicate follows the filters as they are when
 * it runs. The install run is shared by concurrent per-device tasks that meet at a semaphore and
 * report progress through the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MARS.Models;
using MARS.Services;

namespace MARS;

public partial class MainWindow : Window
{
    // Устройство той машины: имя без крайних пробелов, регистр не важен.
    private static bool MachineMatches(Device? d, string machine)
        => d != null && string.Equals(d.MachineName?.Trim(), machine.Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed partial class MachineMatch
    {
        public string machine = "";
        /// <summary>
        /// Same rule as MachineMatches: both names are trimmed and compared ignoring case, and a
        /// device with a null machine name never matches a non-null target.
        /// </summary>
        internal bool Matches(MARS.Models.Device d) => d != null && string.Equals(d.MachineName?.Trim(), this.machine.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds the controls of the quick search window, and the handlers below must be attached to
    /// those controls. The owner window supplies both the hits and the action taken for the chosen
    /// hit.
    /// </summary>
    private sealed class QuickSearchDialog
    {
        public Application app;
        public MARS.MainWindow owner;
        public TextBox box;
        public ListBox list;
        public TextBlock empty;
        public Window win;

        /// <summary>
        /// FindResource throws when the key is missing, and the cast fails if the resource is not a
        /// Brush.
        /// </summary>
        internal Brush Res(string key) => (Brush)this.app.FindResource(key);

        internal void Refresh()
        {
            // Each keystroke runs a fresh search on the owner and replaces the whole list; the
            // first hit is preselected so Enter opens it without using the arrows.
            List<MARS.MainWindow.QuickHit> hits = this.owner.QuickSearch(this.box.Text);
            this.list.ItemsSource = hits;
            if (hits.Count > 0)
                this.list.SelectedIndex = 0;
            // The empty-state text depends on whether anything was typed, but it is visible only
            // when there are no hits.
            this.empty.Text = this.box.Text.Trim().Length == 0 ? "Начните вводить" : "Ничего не найдено";
            this.empty.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OpenSelected()
        {
            if (this.list.SelectedItem is not MARS.MainWindow.QuickHit hit)
                return;
            // The popup closes before the hit is opened, so the owner acts with the popup already
            // gone.
            this.win.Close();
            this.owner.OpenQuickHit(hit);
        }

        internal void OnTextChanged(object sender, TextChangedEventArgs e) => this.Refresh();

        internal void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && this.list.Items.Count > 0)
            {
                // Arrow keys move the list selection from inside the text box, clamped to the list
                // bounds; from no selection (-1), Down goes to 0 and Up also gives 0. Marking the
                // event handled keeps the key from reaching the text box.
                this.list.SelectedIndex = Math.Min(this.list.SelectedIndex + 1, this.list.Items.Count - 1);
                this.list.ScrollIntoView(this.list.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up && this.list.Items.Count > 0)
            {
                this.list.SelectedIndex = Math.Max(this.list.SelectedIndex - 1, 0);
                this.list.ScrollIntoView(this.list.SelectedItem);
                e.Handled = true;
                return;
            }
            // With nothing selected, OpenSelected returns early and the popup stays open.
            if (e.Key == Key.Enter)
            {
                this.OpenSelected();
                e.Handled = true;
            }
        }

        internal void OnListMouseDoubleClick(object sender, MouseButtonEventArgs e) => this.OpenSelected();

        internal void OnListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                this.OpenSelected();
        }

        internal void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.win.Close();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focus goes to the box first, then an initial refresh shows the empty-query state
            // before any typing.
            this.box.Focus();
            this.Refresh();
        }
    }

    private sealed class SchedStatusReporter
    {
        public string prefix;
        public MARS.MainWindow owner;

        /// <summary>
        /// Writes straight to a WPF control, so it must be called on the UI thread.
        /// </summary>
        internal void Report(string t) => this.owner.SchedStatusText.Text = this.prefix + t;
    }

    private sealed class NameMatch
    {
        public string name;

        /// <summary>
        /// Throws if the argument is null; a null stored name matches nothing.
        /// </summary>
        internal bool Matches(string a) => a.Equals(this.name, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class ClientFilterScope
    {
        public MARS.MainWindow owner;
        public Dictionary<Guid, MARS.Models.Client> clientById;

        /// <summary>
        /// Brand "all" shows every network; any other brand is checked by NetworkBrandMatches using
        /// the client map.
        /// </summary>
        internal bool NetworkVisible(IGrouping<string, MARS.Models.Site> g) => this.owner._selectedBrand == "all" || MainWindow.NetworkBrandMatches(g, this.clientById, this.owner._selectedBrand);

        internal bool IsSelectedNetworkItem(MARS.MainWindow.FilterItem i)
        {
            // Only items that carry an id can be marked as the selected network.
            return i.Id.HasValue && MainWindow.SameNetwork(i.Name, this.owner._filterNetwork);
        }

        internal bool ClientInSelectedNetwork(MARS.Models.Client c)
        {
            MARS.MainWindow.ClientNetworkCheck check = new MARS.MainWindow.ClientNetworkCheck();
            check.scope = this;
            check.client = c;
            // With no network filter every client passes. Otherwise the client needs at least one
            // loaded site of its own that InNetwork accepts. A new ClientNetworkCheck is made per
            // call to bind the client for Any.
            return this.owner._filterNetwork == null || this.owner._pizzaSites.Any(check.Belongs);
        }

        internal bool ClientMatchesSearch(MARS.Models.Client c) => MainWindow.MatchesSearch(c.Name, this.owner._clientSearch);

        internal bool IsSelectedClientItem(MARS.MainWindow.FilterItem i)
        {
            return i.Id == this.owner._filterClientId;
        }
    }

    private sealed class ClientNetworkCheck
    {
        public MARS.Models.Client client;
        public MARS.MainWindow.ClientFilterScope scope;

        internal bool Belongs(MARS.Models.Site s) => s.ClientId == this.client.Id && this.scope.owner.InNetwork(s);
    }

    private sealed class SiteFilterScope
    {
        public Guid clientId;
        public MARS.MainWindow owner;
        public Dictionary<Guid, MARS.Models.Client> clientById;
        public Guid? keepSite;

        internal bool SiteOfClient(MARS.Models.Site s) => s.ClientId == this.clientId;

        /// <summary>
        /// A site whose client is missing from the map is passed to BrandOf with a null client.
        /// </summary>
        internal bool SiteBrandMatches(MARS.Models.Site s) => this.owner._selectedBrand == "all" || MainWindow.BrandOf(s, this.clientById.GetValueOrDefault(s.ClientId)) == this.owner._selectedBrand;

        internal bool SiteMatchesSearch(MARS.Models.Site s) => MainWindow.MatchesSearch(s.Name, this.owner._siteSearch);

        internal bool IsKeptSiteItem(MARS.MainWindow.FilterItem i)
        {
            // Both sides are nullable Guids, so with keepSite null only an item without an id
            // matches.
            return i.Id == this.keepSite;
        }
    }

    /// <summary>
    /// State of one bulk install. The plan maps each device to its entries, gate limits how many
    /// devices install at once, lines collects per-program results from parallel tasks, and done
    /// counts finished devices.
    /// </summary>
    private sealed class AppInstallRun
    {
        public List<MARS.Services.MarsSheetsSync.AppSet> sets;
        public MARS.MainWindow owner;
        public Dictionary<string, MARS.Services.AppCatalog.Entry> byUrl;
        public SemaphoreSlim gate;
        public ConcurrentBag<(string Машина, string Программа, bool Ok, string Результат)> lines;
        public int done;
        public Dictionary<MARS.Models.Device, List<MARS.Services.AppCatalog.Entry>> plan;
        public Func<MARS.Services.MarsSheetsSync.AppSetItem, MARS.Services.AppCatalog.Entry> toEntry;

        /// <summary>
        /// A device qualifies only if a set for its brand and type exists and has at least one
        /// item; a missing set yields null, and the null comparison is false.
        /// </summary>
        internal bool HasAppSet(MARS.Models.Device d) => MainWindow.FindSet(this.sets, this.owner.DeviceBrand(d), d.Type)?.Items.Count > 0;

        /// <summary>
        /// Items whose URL is in the catalog take the catalog entry; the rest get an entry built
        /// from the set's own title and URL.
        /// </summary>
        internal MARS.Services.AppCatalog.Entry ToEntry(MARS.Services.MarsSheetsSync.AppSetItem i) => this.byUrl.GetValueOrDefault(i.Url) ?? new MARS.Services.AppCatalog.Entry(i.Title, i.Url, null);

        internal async Task InstallOnDeviceAsync(KeyValuePair<MARS.Models.Device, List<MARS.Services.AppCatalog.Entry>> p)
        {
            // The wait sits outside try, so Release in finally runs only after a slot was actually
            // taken.
            await this.gate.WaitAsync();
            try
            {
                string machine = p.Key.MachineName;
                // Programs on one device run one after another, and each waits for the agent's
                // answer before the next command is sent.
                foreach (MARS.Services.AppCatalog.Entry entry in p.Value)
                {
                    // The suffix from InstallerHash is appended after the label, and its progress
                    // callback is ignored.
                    string suffix = await InstallerHash.SuffixAsync(entry.Url, _ => { });
                    string command = $"installurl:{entry.Url}|{MainWindow.CommandLabel(entry.Title)}{suffix}";
                    // Each program is given up to 40 minutes for the agent to answer.
                    string result = await this.owner.SendAndWaitAsync(machine, command, TimeSpan.FromMinutes(40.0), true, null, _ => { }, default, true);
                    // Success is judged by text alone. No answer, a leading error word, or the
                    // failure or cancel phrase anywhere marks the line failed; anything else
                    // counts as installed.
                    bool failed = result == null
                        || result.StartsWith("Ошибка", StringComparison.OrdinalIgnoreCase)
                        || result.Contains("Не удалось", StringComparison.OrdinalIgnoreCase)
                        || result.Contains("отменена", StringComparison.OrdinalIgnoreCase);
                    // ConcurrentBag lets parallel device tasks add lines without a lock, so the
                    // order of lines is not kept.
                    this.lines.Add((p.Key.Name, entry.Title, !failed, result ?? "агент не сообщил результат"));
                }
            }
            finally
            {
                MainWindow.AppInstallProgress progress = new MainWindow.AppInstallProgress();
                progress.scope = this;
                // The slot is freed before progress is reported, so another device can start while
                // the UI updates; Interlocked keeps the count right when tasks finish together.
                this.gate.Release();
                progress.n = Interlocked.Increment(ref this.done);
                // Invoke blocks until the status is set on the UI thread. A device counts as done
                // even when its installs failed or threw.
                this.owner.Dispatcher.Invoke(new Action(progress.Report));
            }
        }
    }

    private sealed class AppInstallProgress
    {
        public int n;
        public MARS.MainWindow.AppInstallRun scope;

        /// <summary>
        /// Example: when the third device finishes in a plan of 10 devices, the text reads 3 of 10.
        /// </summary>
        internal void Report() => this.scope.owner.SetObjStatus(Brushes.Goldenrod, $"Установка ПО: готово устройств {this.n} из {this.scope.plan.Count}…");
    }
}
