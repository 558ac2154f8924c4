/*
 * Runs the Objects tab as a three-level drill-down: a filtered list of sites, then the devices of
 * one opened site, then a device card whose single visual block is shared with the Devices tab.
 * The fields _objOpenedSite, _cardDevice and _cardInDevicesTab decide which level shows.
 * ObjectsRebuild re-resolves them against freshly loaded data, builds only the grid of the current
 * level, and ShowObjLevel toggles views and the header from the same fields. Agent polling changes
 * counts and online flags in place without re-sorting. A network scan report can also be written
 * into a site passport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MARS.Models;
using MARS.UI;
using MARS.Services;

namespace MARS
{
    public partial class MainWindow
    {
        /// <summary>
        /// Loads the site passport and replaces its "network" section with one row per scanned
        /// host: IP, name, MAC, vendor, kind, ports, shares and scan time. The outcome is always
        /// returned as (ok, message) for display, and exceptions are turned into a failed result
        /// instead of propagating.
        /// </summary>
        private async Task<(bool ok, string why)> SaveNetScanToPassportAsync(Guid siteId, DORVILOR.Scanner.NetScanReport report)
        {
            try
            {
                var sync = GetOrCreateSync();
                var passport = await sync.LoadSitePassportAsync(siteId);
                // Every row gets the same stamp, the scan start converted to local time and
                // formatted as day.month.year hour:minute.
                var when = report.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                // The previous network rows are overwritten, not merged, so a report with no hosts
                // leaves an empty section. Null or empty shares become an empty cell, and ports
                // are mapped through PortName and comma-joined.
                passport.Data["network"] = report.Hosts.Select(h => new[]
                {
                    DORVILOR.Scanner.NetHostRow.SafeCell(h.Ip),
                    DORVILOR.Scanner.NetHostRow.SafeCell(h.Name),
                    DORVILOR.Scanner.NetHostRow.SafeCell(h.Mac),
                    DORVILOR.Scanner.NetHostRow.SafeCell(h.Vendor),
                    DORVILOR.Scanner.NetHostRow.SafeCell(h.Kind),
                    string.Join(", ", h.Ports.Select(DORVILOR.Scanner.DeviceGuess.PortName)),
                    DORVILOR.Scanner.NetHostRow.SafeCell(h.Shares != null && h.Shares.Length > 0
                        ? string.Join(", ", h.Shares) : ""),
                    when
                }).ToList();
                // A false save result is reported as a failure with a retry hint; success reports
                // the host count from the report.
                var ok = await sync.SaveSitePassportAsync(siteId, passport);
                return ok
                    ? (true, $"Записано в паспорт объекта: {report.Hosts.Count} устройств (раздел «Сеть (DORVILOR Scanner)»).")
                    : (false, "Паспорт не сохранился — повторите позже.");
            }
            catch (Exception ex)
            {
                // Failures from both loading and saving land here, with the exception message
                // appended to the text.
                return (false, "Паспорт не сохранился: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Вкладка «Объекты»: три уровня — точки → устройства → карточка прямо тут.
        // ------------------------------------------------------------------
        private void ObjectsInit()
        {
            // The grids are bound once; later rebuilds only change the contents of these
            // collections, so the bindings never need resetting.
            ObjSitesGrid.ItemsSource = _objSitesView;
            ObjDevicesGrid.ItemsSource = _objDevicesView;
        }

        private void ObjectsRebuild()
        {
            if (ObjSitesGrid == null) return; // вкладка ещё не открывалась
            // The opened site is looked up again by Id in the reloaded list; if it was removed it
            // becomes null and the tab falls back to the site list.
            if (_objOpenedSite != null)
                _objOpenedSite = _pizzaSites.FirstOrDefault(s => s.Id == _objOpenedSite.Id);
            // A card whose device vanished after a reload is closed without rebuilding, because
            // this method renders the correct level itself at the end.
            if (_cardDevice != null && _pizzaDevices.All(d => d.Id != _cardDevice.Id))
                CloseCard(rebuild: false);
            // && binds tighter than ||, so this reads: a site is open AND (a client filter
            // excludes its client OR it is outside the selected network).
            if (_objOpenedSite != null
                && (_filterClientId.HasValue && _objOpenedSite.ClientId != _filterClientId
                    || !InNetwork(_objOpenedSite)))
            {
                // Открытый объект отпал (выбрали другого клиента или сеть) — наружу.
                // Карточка, открытая из «Устройств», остаётся.
                _objOpenedSite = null;
                if (!_cardInDevicesTab) CloseCard(rebuild: false);
            }
            // Only the grid of the visible level is rebuilt; the device grid of an unopened site
            // is left untouched.
            if (_objOpenedSite == null) BuildObjSites();
            else BuildObjDevices();
            ShowObjLevel();
        }

        private void ShowObjLevel()
        {
            // Level 3 means a card opened from this tab; a card opened from the Devices tab
            // doesn't count here. For example, an open site plus a card from the Devices tab still
            // gives level 2.
            int level = _cardDevice != null && !_cardInDevicesTab ? 3 : _objOpenedSite != null ? 2 : 1;
            ObjListView.Visibility = level == 1 ? Visibility.Visible : Visibility.Collapsed;
            ObjDeviceView.Visibility = level == 2 ? Visibility.Visible : Visibility.Collapsed;
            ObjCardView.Visibility = level == 3 ? Visibility.Visible : Visibility.Collapsed;
            ObjBackButton.Visibility = level == 1 ? Visibility.Collapsed : Visibility.Visible;
            // The passport button is offered only on the device level, and the tab header is
            // hidden while the card fills the view.
            ObjPassportButton.Visibility = level == 2 ? Visibility.Visible : Visibility.Collapsed;
            ObjHeaderBorder.Visibility = level == 3 ? Visibility.Collapsed : Visibility.Visible;
            UpdateObjHeader();
        }

        // ---- Уровень 1: точки -----------------------------------------
        private void BuildObjSites()
        {
            // Forgetting which site the device grid was built for makes the next BuildObjDevices
            // clear it, even when the same site is reopened.
            _objDevicesBuiltFor = null;
            // The client lookup is built once per rebuild, so each site resolves its client
            // without scanning the list.
            var clientById = _pizzaClients.ToDictionary(c => c.Id);
            var rows = _pizzaSites.Where(SiteMatchesQuery)
                .Select(s =>
                {
                    // A site whose client is missing gets "—" as client name and no INN, and its
                    // brand is decided from the site name alone.
                    clientById.TryGetValue(s.ClientId, out var client);
                    _pizzaPassports.TryGetValue(s.Id, out var passport);
                    return new SiteRow(s, client?.Name ?? "—", BrandOf(s, client), passport, client?.Inn);
                })
                .Where(r => _selectedBrand == "all" || r.Brand == _selectedBrand)
                .Where(r => !_filterClientId.HasValue || r.Source.ClientId == _filterClientId)
                .Where(r => InNetwork(r.Source))
                .Where(r => MatchesSearch(r.ClientName, _clientSearch))
                .Where(r => MatchesSearch(r.Name, _siteSearch))
                .OrderBy(r => r.Name, NaturalComparer.Instance)
                .ThenBy(r => r.ClientName, NaturalComparer.Instance)
                .ToList();

            // The view is synchronised in place, keyed by site Id: existing row objects are
            // updated with CopyFrom instead of being recreated.
            CollectionSync.Apply(_objSitesView, rows, r => r.Source.Id, v => v.Source.Id,
                r => r, (vm, r) => vm.CopyFrom(r));
            // Device totals and online counts are recomputed for every row after the sync,
            // covering both new and updated rows.
            foreach (var r in _objSitesView) ApplyCounts(r);

            ObjSitesEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (rows.Count == 0) ShowSitesEmptyState();
        }

        private void ShowSitesEmptyState()
        {
            // The empty-state message picks the first matching cause in order: no sites at all,
            // then an active brand filter, then any search text, then a generic hint about the
            // filters.
            bool any = _pizzaSites.Count > 0;
            bool brandFilterActive = _selectedBrand != "all";
            bool searchActive = !string.IsNullOrWhiteSpace(_objSearch)
                                || !string.IsNullOrWhiteSpace(_clientSearch)
                                || !string.IsNullOrWhiteSpace(_siteSearch);

            if (!any)
            {
                ObjSitesEmptyTitle.Text = "Объектов нет";
                ObjSitesEmptyHint.Text = "Новые точки и клиентов заводят в Sun";
                return;
            }

            if (brandFilterActive)
            {
                ObjSitesEmptyTitle.Text = "Объектов бренда «" + Constants.Brands.Label(_selectedBrand) + "» не найдено";
                // The brand hint explains that the brand is guessed from names, which is what
                // BrandOf below does.
                ObjSitesEmptyHint.Text =
                    "Признака бренда в таблицах нет: он определяется по названию группы компаний и объекта " +
                    "(«Solrilor» / «Valralix» — Solrilor, остальное — Norlalor). " +
                    "Чтобы фильтр стал точным, заведите колонку с брендом в листе MARS_Sites.";
                return;
            }

            if (searchActive)
            {
                ObjSitesEmptyTitle.Text = "Под поиск ничего не подошло";
                ObjSitesEmptyHint.Text = "Очистите поиск в списках слева или в шапке таблицы";
                return;
            }

            ObjSitesEmptyTitle.Text = "Объектов нет";
            ObjSitesEmptyHint.Text = "Проверьте фильтры слева";
        }

        // ---- Уровень 2: устройства --------------------------------------
        private void BuildObjDevices()
        {
            if (_objOpenedSite == null) return;

            // The unfiltered device count is kept separately; it drives both the empty-state
            // wording and the "hidden" count in the header.
            var devices = SiteDevices(_objOpenedSite.Id).ToList();
            // Rows are sorted by type and then naturally by name. The online flag is captured now
            // and refreshed later by ObjectsUpdateOnline.
            var rows = devices
                .Where(MatchesDeviceType)
                .Where(d => DeviceMatchesQuery(d, _objQuery))
                .OrderBy(d => d.Type)
                .ThenBy(d => d.Name, NaturalComparer.Instance)
                .Select(d => new ObjectDeviceRow(d, IsMachineOnline(d.MachineName)))
                .ToList();

            var total = devices.Count;

            // When the view was built for a different site it is cleared first, so rows of the
            // previous site never linger; for the same site the sync updates existing rows in
            // place.
            bool sameSite = _objDevicesBuiltFor.HasValue && _objDevicesBuiltFor.Value == _objOpenedSite.Id;
            if (!sameSite) _objDevicesView.Clear();

            CollectionSync.Apply(_objDevicesView, rows, r => r.Source.Id, v => v.Source.Id,
                r => r, (vm, r) => vm.CopyFrom(r));
            _objDevicesBuiltFor = _objOpenedSite.Id;

            ShowDevicesEmptyState(rows.Count, total);
            // Select-all and the status line are reset only when the site changes, so a rebuild of
            // the same site keeps them.
            if (!sameSite)
            {
                ObjSelectAllCheck.IsChecked = false;
                ObjStatusText.Text = "";
            }
            // The tri-state select-all and the mass-action button are recomputed from the rows
            // just synced.
            UpdateObjSelection();
        }

        private void ShowDevicesEmptyState(int shown, int total)
        {
            if (shown > 0) { ObjDevicesEmpty.Visibility = Visibility.Collapsed; return; }
            ObjDevicesEmpty.Visibility = Visibility.Visible;

            // Example: 5 devices in the site, a type filter set and nothing shown gives "devices
            // of this type are not registered (total: 5)" plus the reset button. With 0 devices
            // the "no devices" text wins whatever the filter.
            bool filteredByType = total > 0 && _objDeviceType != "all";
            ObjDevicesEmptyTitle.Text = total == 0
                ? "В объекте нет устройств"
                : filteredByType
                    ? $"Устройства этого типа в объекте не заведены (всего в объекте: {total})"
                    : "Под строку поиска ничего не подошло";
            ObjDevicesEmptyHint.Text = total == 0
                ? "Добавьте устройство во вкладке «Пиццерии»"
                : filteredByType
                    ? "Сейчас показываются только «" + DeviceTypeLabel() + "»"
                    : "Очистите поиск в шапке таблицы";
            ObjResetTypeButton.Visibility = filteredByType ? Visibility.Visible : Visibility.Collapsed;
        }

        private string DeviceTypeLabel()
        {
            return _objDeviceType == "all" ? "Все типы" : Constants.DeviceTypes.Label(_objDeviceType);
        }

        private void ObjResetDeviceType_Click(object sender, RoutedEventArgs e)
        {
            FilterDeviceTypeCombo.SelectedIndex = 0;
        }

        private IEnumerable<Device> SiteDevices(Guid siteId)
        {
            return _devicesBySite[siteId];
        }

        private bool MatchesDeviceType(Device device)
        {
            // Type matching is ordinal and case-sensitive against the stored type code.
            return _objDeviceType == "all"
                   || string.Equals(device.Type, _objDeviceType, StringComparison.Ordinal);
        }

        private void ApplyCounts(SiteRow row)
        {
            // Total counts every device of the site; online counts only those whose agent machine
            // is currently reported online.
            int total = 0, online = 0;
            foreach (var d in SiteDevices(row.Source.Id))
            {
                total++;
                if (IsMachineOnline(d.MachineName)) online++;
            }
            row.SetCounts(total, online);
        }

        /// <summary>Бренд объекта. Отдельного признака в таблицах нет — определяем
        /// по названию объекта, а если не вышло, по названию клиента.</summary>
        private static string BrandOf(Site site, Client client)
        {
            // The site name wins: a site recognised as the first brand stays so whatever its
            // client. Otherwise the client name decides, and any other result, including a null
            // client, falls to the default brand code.
            if (Constants.Brands.Detect(site.Name) == "solrilor") return "solrilor";
            return Constants.Brands.Detect(client?.Name) == "solrilor" ? "solrilor" : "norlalor";
        }

        private void UpdateObjHeader()
        {
            string brand = Constants.Brands.Code(_selectedBrand);
            string client = _filterClientId.HasValue
                ? _pizzaClients.FirstOrDefault(c => c.Id == _filterClientId.Value)?.Name
                : null;
            UpdateClientNightButton();

            if (_objOpenedSite == null)
            {
                // The breadcrumb is brand › network › client, and the network and client parts are
                // omitted when those filters are not set.
                var level = _filterNetwork == null ? brand : brand + "   ›   " + _filterNetwork;
                ObjCrumbText.Text = client == null ? level : level + "   ›   " + client;
                ObjTitleText.Text = "Объекты";
                ObjSubtitleText.Text = client == null
                    ? "Двойной клик по строке — войти в объект, «Информация» — карточка клиента"
                    : "Юр. лицо: " + client + "  ·  двойной клик по строке — войти в объект";

                // These counts come from the view, so they describe only the sites that passed the
                // filters.
                var online = _objSitesView.Count(r => r.AnyOnline);
                var empty = _objSitesView.Count(r => r.DeviceCount == 0);
                ObjCountText.Text = _objSitesView.Count == 0
                    ? "нет объектов"
                    : $"{_objSitesView.Count} объектов  ·  {online} на связи"
                      + (empty > 0 ? $"  ·  {empty} без устройств" : "");
                return;
            }

            var ownerClient = _pizzaClients.FirstOrDefault(c => c.Id == _objOpenedSite.ClientId)?.Name ?? "—";
            ObjCrumbText.Text = $"{brand}   ›   {ownerClient}   ›   {_objOpenedSite.Name}";
            ObjTitleText.Text = _objOpenedSite.Name;
            ObjSubtitleText.Text = string.IsNullOrWhiteSpace(_objOpenedSite.City)
                ? "Подключённые устройства объекта"
                : _objOpenedSite.City + "  ·  подключённые устройства объекта";

            var onlineDevices = _objDevicesView.Count(r => r.IsOnline);
            // Hidden means devices of the site that the type or search filters removed. Example: 8
            // devices with 5 shown reads "5 devices · N online · hidden: 3"; with 0 shown it reads
            // "hidden by filter: 8".
            var hidden = SiteDevices(_objOpenedSite.Id).Count() - _objDevicesView.Count;
            ObjCountText.Text = _objDevicesView.Count == 0
                ? (SiteDevices(_objOpenedSite.Id).Count() == 0 ? "нет устройств" : "скрыто фильтром: " + hidden)
                : $"{_objDevicesView.Count} устройств  ·  {onlineDevices} на связи"
                  + (hidden > 0 ? $"  ·  скрыто: {hidden}" : "");
        }

        /// <summary>Шапка карточки: цифры с живого агента устройства. Это снимок с прошлого
        /// обновления, не живой поток — время ставим рядом, чтобы не выдать прошлое за сейчас.</summary>
        private void UpdateCardMetrics()
        {
            // The agent is matched by machine name ignoring case, and the first match wins; no
            // machine name means no lookup at all.
            var machine = _cardDevice?.MachineName;
            var metric = string.IsNullOrWhiteSpace(machine)
                ? null
                : _liveMetrics.FirstOrDefault(m =>
                    string.Equals(m.Agent?.MachineName, machine, StringComparison.OrdinalIgnoreCase));

            SetMetricText(CardCpuText, metric?.CpuPercent);
            SetMetricText(CardRamText, metric?.RamPercent);
            SetMetricText(CardDiskText, metric?.DiskPercent);
            SetMetricBar(CardCpuBar, metric?.CpuPercent);
            SetMetricBar(CardRamBar, metric?.RamPercent);
            SetMetricBar(CardDiskBar, metric?.DiskPercent);

            // The collection time is shown in local hours and minutes so the values are read as a
            // snapshot, not as live data.
            CardMetricsAt.Text = metric != null
                ? $"снято {metric.CollectedAt.ToLocalTime():HH:mm}"
                : (string.IsNullOrWhiteSpace(machine) ? "агент не привязан" : "метрик нет");
        }

        /// <summary>Шапка карточки: имя устройства и связь его агента, затем метрики.</summary>
        private void UpdateCardHeader()
        {
            if (_cardDevice == null) return;
            SchedDeviceTitle.Text = _cardDevice.Name
                + (IsMachineOnline(_cardDevice.MachineName) ? "  · на связи" : "  · не на связи");
            UpdateCardMetrics();
        }

        private void SetMetricText(System.Windows.Controls.TextBlock target, double? value)
        {
            // Thresholds: 90 and above is danger, 70 and above warning, otherwise success.
            // Example: 72.6 shows as "73%" in the warning colour.
            if (value == null) { target.Text = "—"; target.Foreground = Brush("Muted"); return; }
            target.Text = $"{value.Value:0}%";
            target.Foreground = Brush(value.Value >= 90 ? "Danger" : value.Value >= 70 ? "Warning" : "Success");
        }

        private void SetMetricBar(System.Windows.Controls.Border bar, double? value)
        {
            // A missing value draws an empty bar, and the value is clamped to 0–100 before scaling
            // to the 44-unit width, so 50 gives a width of 22.
            var v = Math.Clamp(value ?? 0, 0, 100);
            bar.Width = 44 * v / 100;
            bar.Background = Brush(v >= 90 ? "Danger" : v >= 70 ? "Warning" : "Success");
        }

        /// <summary>Кисть по ключу из ресурсов окна.</summary>
        private Brush Brush(string key) => (Brush)FindResource(key);

        private void ObjectsUpdateOnline()
        {
            // Same guard as in ObjectsRebuild: nothing to update before the tab's grids exist.
            if (ObjSitesGrid == null) return;

            // Пересортировку при каждом опросе агентов не делаем: строки меняются на месте.
            foreach (var r in _objSitesView) ApplyCounts(r);
            // Only the online flag is rewritten, so row order and checked state stay as they are
            // between polls.
            foreach (var r in _objDevicesView)
                r.IsOnline = IsMachineOnline(r.Source.MachineName);
            UpdateObjHeader();
            // An open card also refreshes its online label and metrics on each poll.
            if (_cardDevice != null) UpdateCardHeader();
        }

        /// <summary>После каждого живого обновления — отметки «на связи» на вкладках «Объекты» и «Устройства».</summary>
        private void UpdatePizzaOnlineStatus()
        {
            ObjectsUpdateOnline();
            DevicesUpdateOnline();
        }

        /// <summary>Отмеченные устройства: «выбрать все» в три состояния, массовые кнопки — при отмеченных.</summary>
        private void UpdateObjSelection()
        {
            var picked = _objDevicesView.Count(r => r.IsChecked);
            // None checked gives false, all checked gives true, and a partial selection gives
            // null, the indeterminate state; an empty view counts as none.
            ObjSelectAllCheck.IsChecked = picked == 0 ? false : picked == _objDevicesView.Count ? true : null;
            // Mass actions need at least one checked device.
            ObjKktModuleButton.IsEnabled = picked > 0;
        }

        // ---- Навигация --------------------------------------------------
        private void ObjSitesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicks outside a row, on controls inside a row or with another button return null
            // and leave the event unhandled.
            var row = RowUnderMouse<SiteRow>(ObjSitesGrid, e);
            if (row == null) return;
            e.Handled = true;
            OpenObjSite(row.Source);
        }

        /// <summary>Строка таблицы под кликом левой кнопки; клики по кнопкам,
        /// полосам прокрутки и полям ввода строкой не считаются.</summary>
        private static T RowUnderMouse<T>(System.Windows.Controls.DataGrid grid, System.Windows.Input.MouseButtonEventArgs e) where T : class
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return null;
            var node = e.OriginalSource as DependencyObject;
            // The walk goes from the clicked element up to the grid. Visuals use the visual tree;
            // other elements, such as text content elements, have no visual parent, so the logical
            // tree is used for them.
            while (node != null && node != grid)
            {
                if (node is System.Windows.Controls.Primitives.ButtonBase
                    || node is System.Windows.Controls.Primitives.ScrollBar
                    || node is System.Windows.Controls.Primitives.TextBoxBase)
                    return null;
                // The first row met is the one clicked; its bound item is returned only if it is
                // of the requested type.
                if (node is System.Windows.Controls.DataGridRow row) return row.Item as T;
                node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return null;
        }

        private void OpenObjSite(Site site)
        {
            // The site is set before any rebuild so both paths below render the device level.
            _objOpenedSite = site;
            if (!_cardInDevicesTab) CloseCard(rebuild: false);
            // The device search is cleared and its pending timer stopped, so a query typed for the
            // site list doesn't filter the new site's devices.
            if (ObjSearchBox.Text.Length > 0)
            {
                _objSearchTimer?.Stop();
                _objSearch = "";
                _objQuery = SearchQuery.Empty;
                ObjSearchBox.Text = "";
            }

            // Открытая точка — та же локация, что в фильтре: выставляем её там
            // и применяем фильтр ко всем вкладкам.
            if (_filterSiteId != site.Id && SelectFilterSite(site.Id))
                ApplyFilterToAllTabs();
            else
                ObjectsRebuild();
            // The fade runs after the rebuild, so the device level is already filled when it
            // appears.
            FadeIn(ObjDeviceView);
        }

        /// <summary>Ставит в фильтре локацию с точкой (без лишней перестройки).</summary>
        private bool SelectFilterSite(Guid? siteId)
        {
            // False when the combo holds no filter items or the Id isn't listed; callers then
            // rebuild only this tab.
            if (!(FilterSiteCombo.ItemsSource is IEnumerable<FilterItem> items)) return false;
            var target = items.FirstOrDefault(i => i.Id == siteId);
            if (target == null) return false;
            // The building flag is raised only while SelectedItem is set and restored to its
            // earlier value even if that throws, so an outer build in progress keeps its flag.
            bool wasBuilding = _filterBuilding;
            _filterBuilding = true;
            try { FilterSiteCombo.SelectedItem = target; }
            finally { _filterBuilding = wasBuilding; }
            _filterSiteId = siteId;
            return true;
        }

        /// <summary>Из фильтра: открываем точку, выбранную в списке.</summary>
        private void ObjOpenFromFilter()
        {
            // Only the state is set here; rendering is left to the caller's rebuild.
            if (!_cardInDevicesTab) CloseCard(rebuild: false);
            _objOpenedSite = _filterSiteId == null
                ? null
                : _pizzaSites.FirstOrDefault(s => s.Id == _filterSiteId.Value);
        }

        private void ObjBack_Click(object sender, RoutedEventArgs e)
        {
            // Back from a card of this tab returns to the device level; only otherwise does it go
            // up to the site list.
            if (_cardDevice != null && !_cardInDevicesTab) { CloseCard(); return; }
            _objOpenedSite = null;
            // Вернулись на общий список — локацию в фильтре снимаем на всех вкладках.
            if (_filterSiteId.HasValue && SelectFilterSite(null)) ApplyFilterToAllTabs();
            else ObjectsRebuild();
            FadeIn(ObjListView);
        }

        private void ObjPassport_Click(object sender, RoutedEventArgs e)
        {
            var site = _objOpenedSite;
            if (site == null) return;
            var client = _pizzaClients.FirstOrDefault(c => c.Id == site.ClientId);
            OpenClientInfo(site, BrandOf(site, client), true);
        }

        private void ObjEnterDevice_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is ObjectDeviceRow row)
                OpenCard(row.Source, inDevicesTab: false);
        }

        private void ObjDevicesGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var row = RowUnderMouse<ObjectDeviceRow>(ObjDevicesGrid, e);
            if (row == null) return;
            e.Handled = true;
            OpenCard(row.Source, inDevicesTab: false);
        }

        // ---- Уровень 3 -----------------------------------------------
        private void OpenCard(Device device, bool inDevicesTab)
        {
            // Where the card was opened from is stored so CloseCard and ShowObjLevel know which
            // tab owns it.
            _cardDevice = device;
            _cardInDevicesTab = inDevicesTab;

            // Блок карточки один — переносим его в вид той вкладки, откуда его открыли.
            var target = inDevicesTab ? DevicesCardView : ObjCardView;
            // The one card block is moved only when it currently sits in a different panel;
            // reopening in the same tab leaves it where it is.
            if (DeviceCardBlock.Parent is System.Windows.Controls.Panel oldPanel && oldPanel != target)
            {
                oldPanel.Children.Remove(DeviceCardBlock);
                target.Children.Add(DeviceCardBlock);
            }

            ShowCardContent();
            // A newly opened card starts scrolled to the top, not at the previous device's
            // position.
            SchedEditorPanel.ScrollToTop();
            if (inDevicesTab)
            {
                DevicesListView.Visibility = Visibility.Collapsed;
                DevicesCardView.Visibility = Visibility.Visible;
            }
            else
            {
                // On this tab the card is shown through the level logic, which yields level 3 now
                // that _cardDevice is set.
                ShowObjLevel();
            }
        }

        private void CardBack_Click(object sender, RoutedEventArgs e) => CloseCard();

        private void CloseCard(bool rebuild = true)
        {
            // The origin is captured before the fields are reset, since it decides which view to
            // restore.
            bool fromDevicesTab = _cardInDevicesTab;
            _cardDevice = null;
            _cardInDevicesTab = false;

            if (fromDevicesTab)
            {
                DevicesCardView.Visibility = Visibility.Collapsed;
                DevicesListView.Visibility = Visibility.Visible;
                // The device list is rebuilt only if it was marked dirty while the card covered
                // it.
                if (_allDevicesDirty) BuildAllDevices();
                FadeIn(DevicesListView);
                return;
            }

            // Callers that render the tab themselves pass rebuild: false, so the views are not
            // switched here twice.
            if (rebuild)
            {
                ShowObjLevel();
                FadeIn(ObjDeviceView);
            }
        }

        private void ShowCardContent()
        {
            if (_cardDevice == null) return;
            // После перезагрузки экземпляр устройства мог смениться — берём текущий по Id.
            _cardDevice = _pizzaDevices.FirstOrDefault(d => d.Id == _cardDevice.Id) ?? _cardDevice;
            // The schedule editor works on the same device as the card, so both must be set before
            // ShowSchedEditor.
            _schedDevice = _cardDevice;
            ShowSchedEditor();
            UpdateCardHeader();
        }

        /// <summary>Карточка остаётся под ногами: после перезагрузки пицц устройство
        /// уже другой экземпляр — переподставляем данные, сохраняя строку статуса.</summary>
        private void RefreshCardAfterReload()
        {
            if (_cardDevice == null) return;
            // The status text and colour are saved and restored around the refresh, so whatever
            // ShowCardContent writes there is discarded and the user's last status stays visible.
            var status = SchedStatusText.Text;
            var color = SchedStatusText.Foreground;
            ShowCardContent();
            SchedStatusText.Text = status;
            SchedStatusText.Foreground = color;
        }
    }
}
