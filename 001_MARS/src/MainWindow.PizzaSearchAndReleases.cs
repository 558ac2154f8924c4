/*
 * Runs the pizzeria tab, which shows three linked lists (clients, then sites, then devices) and
 * lets the user edit devices. It also provides a Ctrl+K quick-search window and version pickers
 * for product releases. PizzaReloadAsync loads one snapshot from the sync service, trims it to the
 * allowed clients and stores it in shared fields. The lists, the search, the agent picker and the
 * version counts all read those fields. Selection is held by Id in _selectedClient, _selectedSite
 * and _selectedDevice, and PizzaFillLists re-resolves it against the fresh objects after each
 * reload. The release helpers combine an optional published version from a release table with the
 * verified versions found in a release folder.
 */
using MARS.Dialogs;
using MARS.Models;
using MARS.Services;
using MARS.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MARS
{
    // ==========  УСТРОЙСТВА  ==========
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolves the site by Id, then its client, and sends "business:" plus the BrandOf result
        /// to the trimmed machine name. It returns silently on a blank machine name or an unknown
        /// site. A false send result or any exception is only logged as a warning, so callers never
        /// see the failure.
        /// </summary>
        private async Task SendBusinessToAgentAsync(string machineName, Guid siteId)
        {
            if (string.IsNullOrWhiteSpace(machineName)) return;
            try
            {
                var site = _pizzaSites.FirstOrDefault(s => s.Id == siteId);
                if (site == null) return;
                var client = _pizzaClients.FirstOrDefault(c => c.Id == site.ClientId);
                // client stays null when no client has the site's ClientId, and it is passed to
                // BrandOf as is.
                var brand = BrandOf(site, client);

                var ok = await GetOrCreateSync().SendCommandAsync(machineName.Trim(), $"business:{brand}");
                if (!ok)
                    MARS.Services.Log.Warn($"Вид оборудования ({brand}) агенту «{machineName}» не отправлен");
            }
            catch (Exception ex)
            {
                MARS.Services.Log.Warn($"Вид оборудования агенту «{machineName}» не отправлен: {ex.Message}");
            }
        }

        /// <summary>Клиенты, объекты, устройства и паспорта одним чтением. Ошибка уходит вызывающему.</summary>
        private async Task PizzaReloadAsync()
        {
            // The generation counter is bumped before the await, so when reloads overlap only the
            // last one started applies its data. For example, if reload 6 starts while reload 5 is
            // pending, the later reply of reload 5 sees _pizzaGeneration == 6 and is dropped.
            var generation = ++_pizzaGeneration;
            var snap = await GetOrCreateSync().LoadPizzaSnapshotAsync();
            if (generation != _pizzaGeneration) return;   // пришёл ответ новее

            var clients = snap.Clients;
            var sites = snap.Sites;
            var devices = snap.Devices;
            // Filtering runs in this order because devices only carry a SiteId: first the clients,
            // then the sites of those clients, then the devices of those sites. Schedules, agents
            // and passports are stored unfiltered.
            if (_allowedClients != null)
            {
                clients = clients.Where(c => _allowedClients.Contains(c.Id)).ToList();
                sites = sites.Where(s => _allowedClients.Contains(s.ClientId)).ToList();
                var siteIds = sites.Select(s => s.Id).ToHashSet();
                devices = devices.Where(d => siteIds.Contains(d.SiteId)).ToList();
            }
            _pizzaClients = clients;
            _pizzaSites = sites;
            _pizzaDevices = devices;
            _pizzaSchedules = snap.Schedules;
            _pizzaAgents = snap.Agents;
            _pizzaPassports = snap.Passports;
            // The lookup is built from the filtered devices and keyed by SiteId, so a site with no
            // devices yields an empty sequence rather than an error.
            _devicesBySite = devices.ToLookup(d => d.SiteId);

            // The old search index refers to the replaced lists, so it is dropped here.
            // QuickSearch rebuilds it on demand through EnsureSearchIndex.
            InvalidateSearchIndex();
            BuildSiteFilter();
            ApplyFilterToAllTabs();
            RefreshCardAfterReload();
            UpdateKpis();
            PizzaFillLists();
        }

        /// <summary>Вкладка «Пиццерии»: данные читаются один раз, дальше списки берутся из них.</summary>
        private async Task PizzaTabActivatedAsync()
        {
            // Only the first activation loads from the server. Later activations rebuild the lists
            // from cached data, so fresh data needs an explicit reload.
            if (!_pizzaInitialized) { _pizzaInitialized = true; await PizzaReloadAsync(); }
            else PizzaFillLists();
        }

        /// <summary>Списки вкладки: клиенты → объекты выбранного клиента → устройства выбранного объекта.
        /// Выбор держится по Id — после перезагрузки экземпляры новые.</summary>
        private void PizzaFillLists()
        {
            // _pizzaFilling makes PizzaList_SelectionChanged ignore events raised while
            // ItemsSource and SelectedItem are set here. Without it, each assignment would
            // re-enter this method and overwrite the stored selections with intermediate values.
            // The finally block clears the flag even when filling throws.
            _pizzaFilling = true;
            try
            {
                PizzaClientsList.ItemsSource = _pizzaClients.OrderBy(c => c.Name, NaturalComparer.Instance).ToList();
                // After a reload, the old client object is not in the new list, so it is looked up
                // again by Id. The result is null when nothing was selected or the client no
                // longer exists.
                _selectedClient = _pizzaClients.FirstOrDefault(c => c.Id == _selectedClient?.Id);
                PizzaClientsList.SelectedItem = _selectedClient;

                PizzaSitesList.ItemsSource = _selectedClient == null ? null
                    : _pizzaSites.Where(s => s.ClientId == _selectedClient.Id).OrderBy(s => s.Name, NaturalComparer.Instance).ToList();
                // The site is kept only if it still exists and belongs to the current client.
                // Choosing another client therefore clears the site, and the cleared site then
                // clears the device.
                _selectedSite = _selectedClient == null ? null
                    : _pizzaSites.FirstOrDefault(s => s.Id == _selectedSite?.Id && s.ClientId == _selectedClient.Id);
                PizzaSitesList.SelectedItem = _selectedSite;

                // Devices are grouped by Type, then ordered by name with the natural comparer. The
                // same SiteDevices call then re-resolves the selected device by Id.
                PizzaDevicesList.ItemsSource = _selectedSite == null ? null
                    : SiteDevices(_selectedSite.Id).OrderBy(d => d.Type).ThenBy(d => d.Name, NaturalComparer.Instance).ToList();
                _selectedDevice = _selectedSite == null ? null
                    : SiteDevices(_selectedSite.Id).FirstOrDefault(d => d.Id == _selectedDevice?.Id);
                PizzaDevicesList.SelectedItem = _selectedDevice;

                // The edit boxes mirror the selected device and are emptied when no device is
                // selected.
                DevMachineBox.Text = _selectedDevice?.MachineName ?? "";
                DevRustDeskBox.Text = _selectedDevice?.RustDeskId ?? "";
                DevNotesBox.Text = _selectedDevice?.Notes ?? "";
            }
            finally { _pizzaFilling = false; }
        }

        /// <summary>Выбор в любом из трёх списков вкладки «Пиццерии».</summary>
        private void PizzaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Events raised while PizzaFillLists assigns values are ignored.
            if (_pizzaFilling) return;
            // Only the list that raised the event updates its own selection. PizzaFillLists then
            // cascades the change: a new client re-checks the site, and the site re-checks the
            // device.
            if (sender == PizzaClientsList) _selectedClient = PizzaClientsList.SelectedItem as Client;
            else if (sender == PizzaSitesList) _selectedSite = PizzaSitesList.SelectedItem as Site;
            else if (sender == PizzaDevicesList) _selectedDevice = PizzaDevicesList.SelectedItem as Device;
            PizzaFillLists();
        }

        /// <summary>
        /// Deletes the selected device after a Yes confirmation. A false result shows a warning and
        /// leaves the data untouched. On success the selection is cleared before the reload, so the
        /// edit boxes come back empty. Exceptions from the delete or the reload appear in an error
        /// box.
        /// </summary>
        private async void PizzaDeleteDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDevice == null) return;
            if (MarsMessage.Show(
                $"Удалить устройство «{_selectedDevice.Name}»? Расписания тоже будут удалены.",
                "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                if (!await GetOrCreateSync().DeleteDeviceAsync(_selectedDevice.Id))
                {
                    MarsMessage.Show("Не удалось удалить устройство.", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _selectedDevice = null;
                await PizzaReloadAsync();
            }
            catch (Exception ex) { MarsMessage.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Отвязать агента от устройства: поля MachineName и RustDesk ID очищаются.
        /// </summary>
        private async void PizzaUnbindAgent_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDevice == null) return;
            // If both binding fields are blank, there is nothing to unbind, so only a status line
            // is shown.
            if (string.IsNullOrWhiteSpace(_selectedDevice.MachineName) &&
                string.IsNullOrWhiteSpace(_selectedDevice.RustDeskId))
            {
                DevStatusText.Foreground = System.Windows.Media.Brushes.Goldenrod;
                DevStatusText.Text = "К устройству не привязан агент.";
                return;
            }
            // The prompt names MachineName, or RustDeskId only when MachineName is null. An empty
            // MachineName string is shown as empty, because ?? tests only for null.
            if (MarsMessage.Show(
                $"Отвязать агента «{_selectedDevice.MachineName ?? _selectedDevice.RustDeskId}» " +
                $"от устройства «{_selectedDevice.Name}»?\n\n" +
                $"Поля MachineName и RustDesk ID будут очищены. Устройство останется, " +
                $"DORVILOR ID на машине продолжит работать.",
                "Отвязать агента", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The fields are cleared on the in-memory object before saving. The reload
                // afterwards replaces that object with what the server holds.
                _selectedDevice.MachineName = null;
                _selectedDevice.RustDeskId = null;
                var ok = await GetOrCreateSync().UpdateDeviceAsync(_selectedDevice);
                DevStatusText.Foreground = ok ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.IndianRed;
                DevStatusText.Text = ok ? "Агент отвязан от устройства." : "Не удалось сохранить — проверьте связь с Baserow.";
                // The reload runs whether or not the save succeeded, so the lists show the stored
                // state.
                await PizzaReloadAsync();
            }
            catch (Exception ex)
            {
                DevStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                DevStatusText.Text = "Ошибка: " + ex.Message;
            }
        }

        private async void PizzaSaveDevice_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDevice == null) return;
            try
            {
                // NullIfEmpty stores blank boxes as null and trims the rest; for example, "
                // POS-01 " becomes "POS-01".
                _selectedDevice.MachineName = NullIfEmpty(DevMachineBox.Text);
                _selectedDevice.RustDeskId = NullIfEmpty(DevRustDeskBox.Text);
                _selectedDevice.Notes = NullIfEmpty(DevNotesBox.Text);
                bool ok = await GetOrCreateSync().UpdateDeviceAsync(_selectedDevice);
                DevStatusText.Foreground = ok ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.IndianRed;
                DevStatusText.Text = ok ? "Настройки устройства сохранены." : "Не удалось сохранить — проверьте связь с Baserow.";

                // Вид оборудования шлём только машине этого устройства.
                if (ok)
                    await SendBusinessToAgentAsync(_selectedDevice.MachineName, _selectedDevice.SiteId);
                // The agent command is awaited before the reload, and its failures are only
                // logged, so the status text reflects the save alone.
                await PizzaReloadAsync();
            }
            catch (Exception ex)
            {
                DevStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                DevStatusText.Text = "Ошибка: " + ex.Message;
            }
        }

        private async void PizzaCreateTicket_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDevice == null) return;
            // The ticket key is the RustDeskId, then the machine name, then the device name, and
            // blank values count as missing. For example, RustDeskId "" with MachineName "POS1"
            // gives "POS1".
            var deviceKey = NullIfEmpty(_selectedDevice.RustDeskId)
                            ?? NullIfEmpty(_selectedDevice.MachineName)
                            ?? _selectedDevice.Name;
            var title = PromptDialog.Show(
                this, "Новая заявка", "Заголовок заявки (устройство: " + _selectedDevice.Name + "):",
                "", $"Будет привязана к RustDesk ID «{_selectedDevice.RustDeskId ?? "—"}» " +
                    $"(машина: {_selectedDevice.MachineName ?? "—"}).");
            // A null title ends the handler without creating a ticket.
            if (title == null) return;
            try
            {
                bool ok = await GetOrCreateSync().CreateTicketAsync(title, deviceKey);
                DevStatusText.Foreground = ok ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.IndianRed;
                DevStatusText.Text = ok ? "Заявка создана и привязана к «" + deviceKey + "». Смотрите вкладку «Заявки»."
                                          : "Не удалось создать заявку — проверьте связь с сервером MARS.";
            }
            catch (Exception ex)
            {
                DevStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                DevStatusText.Text = "Ошибка: " + ex.Message;
            }
        }

        /// <summary>Выбор агента для устройства; привязка сохраняется кнопкой «Сохранить».</summary>
        private async void PizzaPickAgent_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedDevice == null) return;
            // The agent list is re-read each time the picker opens and replaces the cached
            // _pizzaAgents. If the read fails, the cached list stays and no picker is shown.
            try { _pizzaAgents = await GetOrCreateSync().LoadAgentsAsync(); }
            catch (Exception ex)
            {
                MarsMessage.Show("Не удалось прочитать список агентов: " + ex.Message, "MARS", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // BuildAgentPickerItems drops agents without a machine name, so an empty list can also
            // mean that no agent has one.
            var items = BuildAgentPickerItems();
            if (items.Count == 0)
            {
                MarsMessage.Show("Список агентов пуст — ещё ни один агент DORVILOR ID не зарегистрировался в листе ID.",
                    "Нет агентов", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var picked = SelectAgentDialog.Show(this, items,
                $"Выбранный агент будет привязан к «{_selectedDevice.Name}». Не забудьте сохранить.");
            if (picked == null) return;

            // The picker only fills the edit boxes. Nothing is stored until PizzaSaveDevice_Click
            // reads them.
            DevMachineBox.Text = picked.MachineName;
            DevRustDeskBox.Text = picked.RustDeskId;
            DevStatusText.Foreground = System.Windows.Media.Brushes.Goldenrod;
            DevStatusText.Text = $"Агент «{picked.MachineName}» выбран. Нажмите «Сохранить», чтобы привязать.";
        }

        /// <summary>Агенты с именем машины + имя устройства, к которому агент уже привязан.
        /// Так агент, выбранный для другого устройства, сразу виден как занятый.</summary>
        private List<AgentPickerItem> BuildAgentPickerItems()
        {
            // Maps each machine name to the name of the first other device using it, ignoring
            // case. The selected device is left out, so its own agent is not marked as taken. For
            // example, if devices A and B both use "POS1" and A is selected, the map holds "POS1"
            // → "B".
            var devicesByMachine = _pizzaDevices
                .Where(d => !string.IsNullOrEmpty(d.MachineName))
                .Where(d => _selectedDevice == null || d.Id != _selectedDevice.Id)   // это же устройство — не «другое»
                .GroupBy(d => d.MachineName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);

            // Agents without a machine name are skipped. The lookup ignores case, so agent "pos1"
            // is reported as bound to the device whose machine is "POS1".
            return _pizzaAgents
                .Where(a => !string.IsNullOrEmpty(a.MachineName))
                .Select(a => new AgentPickerItem(
                    a, devicesByMachine.TryGetValue(a.MachineName, out var nm) ? nm : null))
                .ToList();
        }

        /// <summary>
        /// Null, empty or whitespace-only input becomes null; anything else is returned trimmed.
        /// </summary>
        private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        // ==================== БЫСТРЫЙ ПОИСК (Ctrl+K) ====================
        // Один поиск по точкам и устройствам.
        private void InitQuickSearch()
        {
            // A new RoutedCommand is bound to this window, so Ctrl+K opens the search from any
            // focused control inside it.
            var cmd = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(cmd, (_, _) => ShowQuickSearch()));
            InputBindings.Add(new KeyBinding(cmd, Key.K, ModifierKeys.Control));
        }

        private void ShowQuickSearch()
        {
            var app = Application.Current;
            // This local helper reads brushes from the application resources; FindResource throws
            // if a key is missing.
            System.Windows.Media.Brush Brush(string key) => (System.Windows.Media.Brush)app.FindResource(key);
            var win = new Window
            {
                Title = "Поиск по MARS", Width = 640, Height = 520, Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = Brush("WindowBg"), FontFamily = new FontFamily("Segoe UI"), FontSize = 13,
                Style = (Style)app.FindResource("ChromeWindow")
            };
            var box = new TextBox { FontSize = 15, Margin = new Thickness(0, 0, 0, 10) };
            var help = new TextBlock
            {
                Text = "Точка, устройство, имя машины, DORVILOR ID, РНМ, адрес, IP… Enter — открыть, Esc — закрыть",
                Foreground = Brush("Muted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };
            var list = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brush("Text") };
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            var empty = new TextBlock { Foreground = Brush("Subtle"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Text = "Начните вводить" };

            // The item template is built in code: a StackPanel with a semibold Title line over a
            // smaller Subtitle line, both bound to QuickHit properties.
            var tpl = new DataTemplate();
            var sp = new FrameworkElementFactory(typeof(StackPanel));
            sp.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 4, 4, 4));
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            var sub = new FrameworkElementFactory(typeof(TextBlock));
            sub.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Subtitle"));
            sub.SetValue(TextBlock.ForegroundProperty, Brush("Subtle"));
            sub.SetValue(TextBlock.FontSizeProperty, 12.0);
            sp.AppendChild(title); sp.AppendChild(sub);
            tpl.VisualTree = sp;
            list.ItemTemplate = tpl;

            var listBorder = new Border
            {
                Background = Brush("Panel"), BorderBrush = Brush("Border"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(4)
            };
            // The list and the "start typing" placeholder share one Grid cell, so the placeholder
            // overlays the list; RefreshHits toggles its visibility.
            var inner = new Grid(); inner.Children.Add(list); inner.Children.Add(empty);
            listBorder.Child = inner;

            // Row 0 is sized to the TitleBar, and row 1 takes the remaining height for the search
            // content.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(new TitleBar());

            var rootInner = new DockPanel { Margin = new Thickness(20, 6, 20, 20) };
            // The box and the help text dock at the top. listBorder is added last and, by the
            // DockPanel default, fills the rest.
            DockPanel.SetDock(box, Dock.Top);
            DockPanel.SetDock(help, Dock.Top);
            rootInner.Children.Add(box); rootInner.Children.Add(help); rootInner.Children.Add(listBorder);
            Grid.SetRow(rootInner, 1);
            root.Children.Add(rootInner);
            win.Content = root;

            // Reruns QuickSearch on every text change. The placeholder shows only for blank text,
            // and the first hit is preselected so Enter opens it directly.
            void RefreshHits()
            {
                var hits = QuickSearch(box.Text);
                list.ItemsSource = hits;
                empty.Visibility = string.IsNullOrWhiteSpace(box.Text) ? Visibility.Visible : Visibility.Collapsed;
                if (hits.Count > 0) list.SelectedIndex = 0;
            }
            box.TextChanged += (_, _) => RefreshHits();
            box.PreviewKeyDown += (_, e) =>
            {
                // Down or PageDown moves focus to the first hit when there are hits. Marking the
                // event handled stops the text box from also processing the key.
                if (e.Key is Key.Down or Key.PageDown && list.Items.Count > 0) { list.SelectedIndex = 0; list.Focus(); e.Handled = true; }
            };
            list.MouseDoubleClick += (_, _) => OpenPick();
            // The handler sits at window level, so Escape and Enter work whether focus is in the
            // box or in the list.
            win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); else if (e.Key == Key.Enter && list.SelectedItem is QuickHit) OpenPick(); };

            void OpenPick()
            {
                if (list.SelectedItem is QuickHit h)
                {
                    // The search window closes first, then the chosen site or device is opened in
                    // the main window.
                    win.Close();
                    OpenQuickHit(h);
                }
            }

            // Focus, select-all and the first search run once the window has loaded; ShowDialog
            // blocks until the window closes.
            win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); RefreshHits(); };
            win.ShowDialog();
        }

        /// <summary>Точки — пока совпадений меньше 30, затем устройства — пока меньше 60;
        /// полный отбор остаётся на вкладках.</summary>
        private List<QuickHit> QuickSearch(string text)
        {
            // A blank query returns an empty list without building the index.
            var q = new SearchQuery(text);
            if (q.IsEmpty) return new List<QuickHit>();
            EnsureSearchIndex();
            // ToDictionary throws if two sites, or two clients, share an Id.
            var siteById = _pizzaSites.ToDictionary(s => s.Id);
            var clientById = _pizzaClients.ToDictionary(c => c.Id);
            var hits = new List<QuickHit>();

            // Sites are collected first, stopping at 30 hits, and devices then fill up to 60 in
            // total. For example, 45 matching sites give 30 site hits and up to 30 device hits,
            // while 5 matching sites leave room for up to 55 devices.
            foreach (var s in _pizzaSites)
            {
                if (hits.Count >= 30) break;
                if (!_siteSearchIndex.Matches(s.Id, q)) continue;
                clientById.TryGetValue(s.ClientId, out var c);
                // The subtitle joins the label, client name, city and address with " · ", skipping
                // blank parts. A site with no client and no city gets only the label and the
                // address.
                var sub = string.Join(" · ", new[] { "Объект", c?.Name, s.City, s.Address }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                hits.Add(new QuickHit(s.Name, sub, s, null));
            }
            foreach (var d in _pizzaDevices)
            {
                if (hits.Count >= 60) break;
                if (!_deviceSearchIndex.Matches(d.Id, q)) continue;
                siteById.TryGetValue(d.SiteId, out var site);
                // A device subtitle is its type label, site name and machine name, with blank
                // parts skipped the same way.
                var sub = string.Join(" · ", new[] { Constants.DeviceTypes.Label(d.Type), site?.Name, d.MachineName }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                hits.Add(new QuickHit(d.Name, sub, null, d));
            }
            return hits;
        }

        private void OpenQuickHit(QuickHit hit)
        {
            // QuickSearch sets exactly one of Device or Site on each hit. A device opens its card
            // on the devices tab, and a site opens on the objects tab.
            if (hit.Device != null)
            { MainTabs.SelectedItem = DevicesTab; OpenDeviceCard(hit.Device); return; }
            if (hit.Site != null)
            { MainTabs.SelectedItem = ObjectsTab; OpenObjSite(hit.Site); }
        }

        // ==================== ВЫПУСКИ ПРОДУКТОВ ====================
        private static Dorvilor.Baserow.BaserowSheets ReleasesDb() => ReleasesClient.Value.BaserowFor("DORVILOR_Releases");

        /// <summary>Окно «Выпуски продуктов»: сколько агентов стоит на каждой версии.</summary>
        private void OpenReleases_Click(object sender, RoutedEventArgs e)
        {
            // Counts cached agents per trimmed version, ignoring case and skipping blank versions.
            // For example, "1.2 ", "1.2" and "1.2" give {"1.2": 3}. The counts come from
            // _pizzaAgents as last loaded.
            var deviceVersions = _pizzaAgents
                .Where(a => !string.IsNullOrWhiteSpace(a.Version))
                .GroupBy(a => a.Version.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            new MARS.Dialogs.ReleasesDialog(ReleasesDb(), deviceVersions, App.Who) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Выбор версии продукта в момент отправки обновления. Показываются проверенные
        /// версии из папки выпусков (до 30). Если папка недоступна или проверенных версий нет —
        /// возвращается признак перехода на хранилище DORVILOR IT files.
        /// Опубликованная и стоящая сейчас версии лишь помечаются в списке.
        /// </summary>
        private async Task<(DORVILOR.License.Releases.ReleaseManifest Manifest, bool UseFallback)>
            PickFromReleasesAsync(string product, string deviceName, string? current, Action<string> status)
        {
            // Three outcomes are possible: (manifest, false) when the user picks a version, (null,
            // true) to switch to the fallback store, and (null, false) when the dialog is
            // cancelled.
            var title = DORVILOR.License.Releases.ReleaseProducts.Title(product);
            status($"Читаю версии {title} из папки выпусков…");
            List<Dorvilor.Releases.ReleaseCatalog.FolderVersion> all;
            // Up to 30 folder versions are read, and any exception sends the caller to the
            // fallback store.
            try { all = await Dorvilor.Releases.ReleaseCatalog.LoadFolderVersionsAsync(product, 30); }
            catch (Exception ex)
            {
                Log.Warn($"Папка выпусков недоступна ({product}): {ex.Message}");
                status($"Папка выпусков недоступна — беру хранилище DORVILOR IT files…");
                return (null, true);
            }
            var verified = all.Where(v => v.Ok).ToList();
            if (verified.Count == 0)
            {
                // The error of the first listed version is logged as a sample when none passed
                // verification.
                if (all.Count > 0) Log.Warn($"Папка выпусков {product}: ни одна версия не прошла проверку — {all[0].Error}");
                status($"В папке выпусков нет проверенных версий {title} — беру хранилище DORVILOR IT files…");
                return (null, true);
            }
            // Опубликованная — читаем таблицу выпусков, но пометкой, не решением.
            Dorvilor.Releases.ReleaseCatalog.ReleaseRow? released = null;
            // The published version only adds a mark to the list. A missing configuration or a
            // failed read leaves released null, and the list is still shown.
            try
            {
                var tbl = ReleasesDb();
                if (Dorvilor.Releases.ReleaseCatalog.IsConfigured(tbl))
                    released = await Dorvilor.Releases.ReleaseCatalog.ReadAsync(tbl, product);
            }
            catch (Exception ex) { Log.Warn($"Таблица выпусков не прочиталась: {ex.Message}"); }

            // When the current version cannot be parsed, cur is null and no newer, older or
            // current marks are added.
            var cur = Dorvilor.Releases.ReleaseCatalog.TryVersion(current);
            var entries = verified.Select(v =>
            {
                var notes = new List<string>();
                if (released is not null && v.Version == released.Version) notes.Add("выпущена на кассы");
                if (cur is not null)
                {
                    var vv = v.Manifest.ParsedVersion;
                    if (vv is not null)
                    {
                        // The normalized versions are compared. For example, candidate 2.1 against
                        // current 2.3 gives order < 0, which produces the rollback mark.
                        var order = Dorvilor.Releases.ReleaseCatalog.Normalize(vv)
                            .CompareTo(Dorvilor.Releases.ReleaseCatalog.Normalize(cur));
                        notes.Add(order == 0 ? "стоит сейчас"
                            : order < 0 ? "старее стоящей — откат" : "новее стоящей");
                    }
                }
                if (v.Manifest.Size > 0) notes.Add(Dorvilor.Releases.ReleaseCatalog.SizeText(v.Manifest.Size));
                return new AppCatalog.Entry(
                    $"{title} {v.Version}", v.Manifest.FileUrl,
                    $"{title} {v.Version}" + (notes.Count > 0 ? "  · " + string.Join(" · ", notes) : ""));
            }).ToList();
            // The published version is preselected when it is among the verified ones. Otherwise
            // FindIndex returns -1, and Math.Max below clamps it to the first entry.
            var preselect = released is null ? 0
                : verified.FindIndex(v => v.Version == released.Version);

            var dlg = new MARS.Dialogs.SelectAppDialog(deviceName, entries[Math.Max(preselect, 0)], entries, false)
            {
                Owner = this,
                Title = $"{title} — версия из папки выпусков",
            };
            dlg.HeaderText.Text = $"Какую версию {title} поставить на «{deviceName}» сейчас (подпись выпуска проверена):";
            dlg.OkButton.Content = "Далее";
            if (dlg.ShowDialog() != true || dlg.Selected is null) return (null, false);
            // entries were built one-to-one from verified in the same order, so the index of the
            // chosen entry maps back to its manifest.
            return (verified[entries.IndexOf(dlg.Selected)].Manifest, false);
        }

        /// <summary>Опубликованный выпуск продукта; если не задан или таблица выпусков недоступна —
        /// последняя версия из папки выпусков.</summary>
        private static async Task<(DORVILOR.License.Releases.ReleaseManifest? Manifest, string? Error)> DefaultReleaseAsync(string product)
        {
            // version stays null when the table is not configured, has no row, or cannot be read;
            // a blank version is also passed on as null.
            string? version = null;
            try
            {
                var tbl = ReleasesDb();
                if (Dorvilor.Releases.ReleaseCatalog.IsConfigured(tbl))
                {
                    var r = await Dorvilor.Releases.ReleaseCatalog.ReadAsync(tbl, product);
                    version = r?.Version;
                }
            }
            catch (Exception ex) { Log.Warn($"Таблица выпусков не прочиталась: {ex.Message}"); }

            // Exceptions from the folder load are not caught here and reach the caller.
            return await DORVILOR.License.Releases.ReleaseFolder.LoadAsync(product,
                string.IsNullOrWhiteSpace(version) ? null : version);
        }

        /// <summary>
        /// Builds a suffix from the lowercase hash; for example, Sha256 "ABC" gives "|sha256=abc".
        /// </summary>
        private static string ReleaseHash(DORVILOR.License.Releases.ReleaseManifest m) => "|sha256=" + m.Sha256.ToLowerInvariant();

        /// <summary>
        /// Scanner module failures are recognized by the same rule used for the KKT module.
        /// </summary>
        private static bool IsScannerModuleFailure(string resp) => IsKktModuleFailure(resp);

        // ==========  УСТАНОВКА МОДУЛЯ DORVILOR Scanner  ==========
        /// <summary>Установить (или обновить/восстановить) DORVILOR Scanner на выбранное устройство.</summary>
        private async void SchedScannerModule_Click(object sender, RoutedEventArgs e)
        {
            // _schedDevice is read at click time and passed to the install task, which runs under
            // RunBusyAsync.
            await RunBusyAsync("Установка модуля DORVILOR Scanner", () => SchedScannerModuleAsync(_schedDevice));
        }
    }
}
