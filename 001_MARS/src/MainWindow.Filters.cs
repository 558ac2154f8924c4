/*
 * Narrows the collected agents, tickets and metrics, and the network, legal-entity and site
 * dropdowns, to the scope the user has chosen. Selection and search handlers update the scope
 * fields _filterNetwork, _filterClientId, _filterSiteId, _clientSearch and _siteSearch, then
 * rebuild the dependent dropdowns. ApplyFilterToAllTabs then refreshes each tab and ends with
 * ApplyLiveViews. The live views take their device scope from FilterDevices, go through the
 * FilterMachines gate, and use two lookups that turn machine keys into readable location and
 * ticket names. While dropdowns are being refilled, _filterBuilding is set so that the selection
 * events this raises are ignored.
 */
using DORVILOR.Scanner;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using MARS.UI;

namespace MARS
{
    public partial class MainWindow : Window
    {
        // Применить текущие фильтры к данным сбора и обновить живые объекты
        private void ApplyLiveViews()
        {
            var agents = _pizzaAgents;
            var tickets = _liveTickets;
            var metrics = _liveMetrics;
            // A null set means no scope is active, so every row passes. An empty set means a scope
            // is active but holds no machines, and then every agent and metric row is dropped.
            var machines = FilterMachines();
            if (machines != null)
            {
                agents  = agents.Where(a => a.MachineName != null && machines.Contains(a.MachineName)).ToList();
                metrics = metrics.Where(m => m.Agent?.MachineName != null && machines.Contains(m.Agent.MachineName)).ToList();
                // заявка заведена на RustDesk ID, имя машины или имя устройства
                var ticketKeys = FilterDevices().SelectMany(d => new[] { d.RustDeskId, d.MachineName, d.Name })
                    .Where(k => !string.IsNullOrWhiteSpace(k)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                tickets = tickets.Where(t => t.SiteName != null && ticketKeys.Contains(t.SiteName)).ToList();
            }

            // Agents are sorted by heartbeat, newest first. Tickets are limited to the 200 newest
            // and metrics to the 100 newest before syncing, so rows beyond those limits disappear
            // from the views.
            var agentList = agents.OrderByDescending(a => a.LastHeartbeatAt).ToList();
            var ticketList = tickets.OrderByDescending(t => t.CreatedAt).Take(200).ToList();
            var metricList = metrics.OrderByDescending(m => m.CollectedAt).Take(100).ToList();

            // Объекты живут между обновлениями: строки обновляются на месте,
            // таблица не перемонтируется
            CollectionSync.Apply(_agentsView, agentList,
                a => a.MachineName ?? "", v => v.MachineName, a => new AgentRow(a), (vm, a) => vm.ApplyFrom(a));

            // The lookup is built once and used for both agents and metrics. It runs after the
            // sync so that newly added rows get a location too.
            var locs = BuildLocationLookup();
            foreach (var vm in _agentsView)
            {
                // When a machine has no match, its location is cleared explicitly, so a row that
                // stays in the view after the filter changes keeps no stale site.
                if (!string.IsNullOrEmpty(vm.MachineName) && locs.TryGetValue(vm.MachineName, out var lc))
                    vm.SetLocation(lc.Site, lc.Display);
                else vm.SetLocation(null, null);
            }

            CollectionSync.Apply(_ticketsView, ticketList,
                t => t.Id, v => v.Id, t => new TicketRow(t), (vm, t) => vm.ApplyFrom(t));

            // Заявка приходит с идентификатором компьютера вместо объекта;
            // подменяем его в SiteName на понятное «клиент · устройство»
            var byTicketObj = BuildTicketObjectLookup();
            // The lookup ignores case, so a ticket whose SiteName differs from the device key only
            // in case is still replaced. Values with no match are left as they came in.
            foreach (var vm in _ticketsView)
            {
                if (!string.IsNullOrEmpty(vm.SiteName) && byTicketObj.TryGetValue(vm.SiteName, out var disp))
                    vm.SiteName = disp;
            }

            // Metric rows are keyed by machine name, with an agent-less metric falling back to "",
            // so all metrics for one machine map to the same key.
            CollectionSync.Apply(_metricsView, metricList,
                m => m.Agent?.MachineName ?? "", v => v.MachineName, m => new MetricRow(m), (vm, m) => vm.ApplyFrom(m));

            foreach (var vm in _metricsView)
            {
                if (!string.IsNullOrEmpty(vm.MachineName) && locs.TryGetValue(vm.MachineName, out var lc))
                    vm.SetLocation(lc.Site, lc.Display);
                else vm.SetLocation(null, null);
            }

            UpdateKpis();
        }

        /// <summary>
        /// Refills the three dropdowns in dependency order: network, then legal entity, then site.
        /// Each level reads the value just normalised at the level above.
        /// </summary>
        private void BuildSiteFilter()
        {
            // Setting ItemsSource and SelectedItem below raises SelectionChanged, and this flag
            // makes those handlers return early.
            _filterBuilding = true;

            // Сети: только в текущем бренде, алфавитным списком
            var networks = new List<FilterItem>
            {
                new() { Id = null, Name = "Все сети" }
            };
            var clientById = _pizzaClients.ToDictionary(c => c.Id);
            // Network names are grouped after trimming and ignoring case, so " North" and "north"
            // become one entry shown with the trimmed spelling of the first group member.
            // Guid.Empty marks a real network, and a null Id marks the "all" item.
            networks.AddRange(_pizzaSites
              .Where(s => !string.IsNullOrWhiteSpace(s.Network))
              .GroupBy(s => s.Network.Trim(), StringComparer.OrdinalIgnoreCase)
              .Where(g => _selectedBrand == "all" || NetworkBrandMatches(g, clientById, _selectedBrand))
              .Select(g => g.Key).OrderBy(n => n, NaturalComparer.Instance)
              .Select(n => new FilterItem { Id = Guid.Empty, Name = n }));
            FilterNetworkCombo.ItemsSource = networks;
            var net = networks.FirstOrDefault(n => SameNetwork(n.Name, _filterNetwork)) ?? networks[0];
            FilterNetworkCombo.SelectedItem = net;
            // If the remembered network is no longer listed, for example after a brand change, the
            // "all" item is selected and the network filter becomes null.
            _filterNetwork = net.Id == null ? null : net.Name;

            // Юр. лица - только выбранной сети и бренда, алфавит
            var clients = new List<FilterItem>
            {
                new() { Id = null, Name = "Все юр. лица" }
            };
            // A legal entity is listed only if it passes the brand, network and search tests. In
            // the network test, the entity needs at least one site in the chosen network.
            clients.AddRange(_pizzaClients
              .Where(ClientMatchesBrand)
              .Where(c => _filterNetwork == null || _pizzaSites.Any(s => s.ClientId == c.Id && SameNetwork(s.Network, _filterNetwork)))
              .Where(c => MatchesSearch(c.Name, _clientSearch))
              .OrderBy(c => c.Name, NaturalComparer.Instance)
              .Select(c => new FilterItem { Id = c.Id, Name = c.Name }));
            FilterClientCombo.ItemsSource = clients;
            // The previous legal entity is kept only if it survived the filters above. Otherwise
            // the filter falls back to "all" (null).
            var cli = clients.FirstOrDefault(c => c.Id == _filterClientId) ?? clients[0];
            FilterClientCombo.SelectedItem = cli;
            _filterClientId = cli.Id;

            BuildSiteCombo(_filterSiteId);
            _filterBuilding = false;
        }

        // сеть принадлежит бренду, если объектов бренда в ней не меньше, чем прочих
        private static bool NetworkBrandMatches(IEnumerable<Models.Site> sites,
            Dictionary<Guid, Models.Client> clients, string brand)
        {
            int mine = 0, other = 0;
            foreach (var s in sites)
            {
                var b = BrandOf(s, clients.GetValueOrDefault(s.ClientId));
                if (b == brand) mine++; else other++;
            }
            // Ties count for the brand. For example, 2 sites of the brand and 2 of other brands
            // gives true, and a network split evenly between two brands matches both. A network
            // with no site of the brand never matches.
            return mine > 0 && mine >= other;
        }

        /// <summary>
        /// keepSite is reselected if it is still listed. Otherwise the selection and _filterSiteId
        /// reset to "all".
        /// </summary>
        private void BuildSiteCombo(Guid? keepSite)
        {
            // Если выбрано юр. лицо - только его объекты, затем только выбранной сети
            var sites = (_filterClientId is { } cid
                ? _pizzaSites.Where(s => s.ClientId == cid) : _pizzaSites)
                .Where(InNetwork);

            // Бренд и строка поиска дополнительно отбирают объекты;
            // поиск работает по уже имеющимся данным и не ходит в сеть
            var clientById = _pizzaClients.ToDictionary(c => c.Id);
            sites = sites.Where(s => _selectedBrand == "all" || BrandOf(s, clientById.GetValueOrDefault(s.ClientId)) == _selectedBrand)
                         .Where(s => MatchesSearch(s.Name, _siteSearch));

            List<FilterItem> items =
            [
                new() { Id = null, Name = "Все объекты" },
                ..sites.OrderBy(s => s.Name, NaturalComparer.Instance)
                       .Select(s => new FilterItem { Id = s.Id, Name = s.Name })
            ];
            FilterSiteCombo.ItemsSource = items;

            var site = items.FirstOrDefault(i => i.Id == keepSite) ?? items[0];
            FilterSiteCombo.SelectedItem = site;
            _filterSiteId = site.Id;
        }

        /// <summary>
        /// Maps a machine name, ignoring case, to its site name and device name. The first device
        /// with a given machine name wins, and later duplicates are skipped. The site shows as "—"
        /// when the site is unknown or has an empty name.
        /// </summary>
        private Dictionary<string, (string Site, string Display)> BuildLocationLookup()
        {
            var siteById = _pizzaSites.ToDictionary(s => s.Id);
            var result = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in _pizzaDevices)
            {
                if (string.IsNullOrWhiteSpace(d.MachineName) || result.ContainsKey(d.MachineName)) continue;
                string siteName = "—";
                if (siteById.TryGetValue(d.SiteId, out var site) && !string.IsNullOrEmpty(site.Name))
                    siteName = site.Name;
                result[d.MachineName] = (siteName, d.Name);
            }
            return result;
        }

        // Заявки ссылаются на компьютер по RustDesk ID, имени машины или устройства;
        // для каждого из этих ключей готовим привычное «клиент · устройство»
        private Dictionary<string, string> BuildTicketObjectLookup()
        {
            var siteById = _pizzaSites.ToDictionary(s => s.Id);
            var clientById = _pizzaClients.ToDictionary(c => c.Id);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in _pizzaDevices)
            {
                // Fallback order is client name, then site name, then "—". For example, client
                // "Alpha" with device "PC1" gives "Alpha · PC1". Each key is claimed by the first
                // device that has it.
                string client = "—";
                if (siteById.TryGetValue(d.SiteId, out var site))
                    client = clientById.GetValueOrDefault(site.ClientId)?.Name
                        ?? (string.IsNullOrEmpty(site.Name) ? "—" : site.Name);
                string display = client + " · " + d.Name;
                foreach (var key in new[] { d.RustDeskId, d.MachineName, d.Name })
                    if (!string.IsNullOrWhiteSpace(key) && !result.ContainsKey(key))
                        result[key] = display;
            }
            return result;
        }

        /// <summary>
        /// A chosen site overrides the legal-entity and network filters. Without a site, the
        /// devices on sites matching both the entity and the network are returned. With neither
        /// set, every device is returned.
        /// </summary>
        private IEnumerable<Models.Device> FilterDevices()
        {
            IEnumerable<Models.Device> src = _pizzaDevices;
            if (_filterSiteId is { } sid)
                return src.Where(d => d.SiteId == sid);

            if (_filterClientId != null || _filterNetwork != null)
            {
                var siteIds = _pizzaSites
                    .Where(s => _filterClientId == null || s.ClientId == _filterClientId)
                    .Where(InNetwork)
                    .Select(s => s.Id).ToHashSet();
                return src.Where(d => siteIds.Contains(d.SiteId));
            }
            return src;
        }

        // Сеть объекта сверяется без учёта регистра и крайних пробелов:
        // данные несут незначимые различия оформления, из-за которых
        // объект выпадал из своей сети
        private bool InNetwork(Models.Site site)
            => _filterNetwork == null || SameNetwork(site.Network, _filterNetwork);

        /// <summary>
        /// If either side is null the result is false, so a site with no network never falls inside
        /// a chosen network.
        /// </summary>
        private static bool SameNetwork(string a, string b)
            => a != null && b != null &&
               string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        // Машины устройств в выбранной области; null, если область ничем не сужена
        private HashSet<string> FilterMachines()
        {
            // An access restriction alone also counts as a narrowed scope. In that case
            // FilterDevices applies no further filter, so the set holds the machine names of every
            // device.
            if (_filterClientId == null && _filterSiteId == null && _filterNetwork == null && _allowedClients == null) return null;
            return FilterDevices()
                .Where(d => !string.IsNullOrWhiteSpace(d.MachineName))
                .Select(d => d.MachineName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // Доступ только к одному бренду: бренд фиксируется, его выбор скрывается
        public void ApplyBrandAccess(bool norlalor, bool solrilor)
        {
            // The brand is locked only when exactly one flag is set. With both flags or neither,
            // nothing else changes.
            _lockedBrand = (norlalor && !solrilor) ? "norlalor" : (solrilor && !norlalor ? "solrilor" : null);
            if (_lockedBrand == null) return;
            _selectedBrand = _lockedBrand;
            FilterBrandLabel.Visibility = Visibility.Collapsed;
            FilterBrandCombo.Visibility = Visibility.Collapsed;
            // Title is appended to, not replaced, so calling this again adds the suffix again.
            Title += " — " + Constants.Brands.Label(_lockedBrand);
        }

        // Доступ к клиентам; null - без ограничения
        public void ApplyClientAccess(HashSet<Guid> clients)
        {
            // Like ApplyBrandAccess, this appends to Title on each non-null call.
            _allowedClients = clients;
            if (clients != null)
                Title += $" — клиентов: {clients.Count}";
        }
        private void FilterBrand_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while the client combo is still null, which can happen if the event fires
            // during window construction, and while lists are being rebuilt.
            if (_filterBuilding || FilterClientCombo == null) return;
            if (FilterBrandCombo.SelectedItem is not ComboBoxItem ci || _pizzaClients == null) return;

            var label = ci.Content?.ToString() ?? "";
            // The brand is chosen by the item's exact display text, and any other text means
            // "all".
            _selectedBrand = label switch
            {
                "🍕 Norlalor" => "norlalor",
                "🥤 Solrilor" => "solrilor",
                _ => "all"
            };

            // The whole scope is cleared before rebuilding, because a network, entity or site from
            // the previous brand may not exist in the new one.
            _filterNetwork = null;
            _filterClientId = null;
            _filterSiteId = null;
            BuildSiteFilter();
            ApplyFilterToAllTabs();
        }

        private void FilterNetwork_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filterBuilding) return;
            if (FilterNetworkCombo.SelectedItem is not FilterItem net) return;
            // A change of network invalidates the chosen entity and site, so both are reset.
            // BuildSiteFilter then refills the lists for the new network.
            _filterNetwork = net.Id == null ? null : net.Name;
            _filterClientId = null;
            _filterSiteId = null;
            BuildSiteFilter();
            ApplyFilterToAllTabs();
        }

        private void FilterClient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filterBuilding) return;
            if (FilterClientCombo.SelectedItem is not FilterItem clientItem) return;
            // BuildSiteCombo does not set the guard flag itself. It is set here so that the site
            // combo's selection change, triggered by the refill, is ignored. The site resets to
            // "all" because null is passed.
            _filterBuilding = true;
            _filterClientId = clientItem.Id;
            BuildSiteCombo(null);
            _filterBuilding = false;
            ApplyFilterToAllTabs();
        }

        private void FilterSite_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_filterBuilding) return;
            if (FilterSiteCombo.SelectedItem is not FilterItem siteItem) return;
            _filterSiteId = siteItem.Id;
            ObjOpenFromFilter();

            ApplyFilterToAllTabs();
        }

        /// <summary>
        /// Each tab is rebuilt from the scope fields. The live tables come last and are narrowed
        /// from data already in memory.
        /// </summary>
        private void ApplyFilterToAllTabs()
        {
            BuildSchedDevices();
ObjectsRebuild();
            BuildAllDevices();
            KktHealthReapplyFilter();
            UpdateFilterBadge();
            // Фильтр сразу сужает живые таблицы локально, без обращения к БД
            ApplyLiveViews();
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors such as combo boxes inside the
            // tabs, so only events raised by MainTabs itself are handled.
            if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;
            // The device list is rebuilt only when it is marked dirty, which happens on the first
            // visit after it has gone stale.
            if (ReferenceEquals(MainTabs.SelectedItem, DevicesTab) && _allDevicesDirty)
            {
                BuildAllDevices();
            }
            // Сразу обновляем данные при переходе на вкладку с живыми данными
            if (ReferenceEquals(MainTabs.SelectedItem, TicketsTab) || ReferenceEquals(MainTabs.SelectedItem, MetricsTab))
                _ = SafeRefreshAsync();
        }

        /// <summary>
        /// A client matches if its own name is detected as the brand, or if any of its sites
        /// resolves to the brand.
        /// </summary>
        private bool ClientMatchesBrand(Models.Client client)
        {
            if (_selectedBrand == "all") return true;
            if (Constants.Brands.Detect(client.Name) == _selectedBrand) return true;
            return _pizzaSites.Any(s => s.ClientId == client.Id && BrandOf(s, client) == _selectedBrand);
        }


        /// <summary>
        /// An empty query matches everything, including null values. A non-empty query never
        /// matches a null value.
        /// </summary>
        private static bool MatchesSearch(string value, string query)
            => string.IsNullOrWhiteSpace(query) ||
               (value != null && value.Contains(query, StringComparison.OrdinalIgnoreCase));

        private void ComboSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_filterBuilding || sender is not TextBox box) return;
            // The sender is the text box inside a combo's template, and its TemplatedParent
            // identifies which combo it belongs to.
            var q = box.Text?.Trim() ?? "";
            // ReSharper disable once ReferenceEqualsWithIncompatibleTypes
            if (ReferenceEquals(box.TemplatedParent, FilterNetworkCombo))
            {
                // Network search only hides items in the dropdown. It stores no query and does not
                // rebuild objects, unlike the entity and site searches below, whose stored text
                // BuildSiteFilter and BuildSiteCombo reuse.
                ApplyComboFilter(FilterNetworkCombo, q);
                KeepFocus(box);
                return;
            }
            // ReSharper disable once ReferenceEqualsWithIncompatibleTypes
            if (ReferenceEquals(box.TemplatedParent, FilterClientCombo)) { _clientSearch = q; ApplyComboFilter(FilterClientCombo, q); }
            else if (ReferenceEquals(box.TemplatedParent, FilterSiteCombo)) { _siteSearch = q; ApplyComboFilter(FilterSiteCombo, q); }
            else return;
            ObjectsRebuild();
            KeepFocus(box);
        }

        private void ApplyComboFilter(ComboBox combo, string query)
        {
            // The filter goes on the default collection view, so ItemsSource stays unchanged and
            // clearing the query brings every item back.
            var view = CollectionViewSource.GetDefaultView(combo.ItemsSource);
            if (view == null) return;
            var selected = combo.SelectedItem;
            // The previous flag value is restored rather than cleared, so a call made inside a
            // rebuild does not end the outer guard early.
            var was = _filterBuilding;
            _filterBuilding = true;
            try
            {
                // The "all" item and the current selection always stay visible, so typing cannot
                // hide the selected item. Hiding it could leave the combo without a selection and
                // change the filter.
                view.Filter = query.Length == 0 ? null : (o =>
                    o is FilterItem fi && (fi.Id == null || ReferenceEquals(fi, selected) ||
                                           fi.Name.Contains(query, StringComparison.OrdinalIgnoreCase)));
                // If the view change dropped the selection anyway, it is put back while the guard
                // is on, so the handlers see no change.
                if (selected != null && !ReferenceEquals(combo.SelectedItem, selected))
                    combo.SelectedItem = selected;
            }
            finally
            {
                _filterBuilding = was;
            }
        }

        private static void KeepFocus(TextBox box)
        {
            var caret = box.CaretIndex;
            // Focus is restored later, at input priority, so it runs after the combo's own
            // handling of the change. The caret is clamped in case the text has become shorter.
            box.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!box.IsKeyboardFocusWithin) box.Focus();
                box.CaretIndex = Math.Min(caret, box.Text.Length);
            }), DispatcherPriority.Input);
        }

        private void ComboSearch_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The first click on an unfocused search box only gives it focus. Marking the event
            // handled keeps it from reaching further handlers.
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                tb.Focus();
            }
        }
    }
}
