/*
 * Drives the main window's layout and summary strip. A left navigation rail is kept in step with
 * the tab control. A sliding filter flyout forces the rail narrow while it is open. A client-info
 * card is embedded over the tabs in place of the tab area. KPI tiles are recomputed from the
 * window's sites, agents and tickets plus the figures pushed in for registers and service status.
 * The rail, flyout and card share the _navCollapsed, _navUserCollapsed, _filtersCollapsed and
 * _infoShown flags, so each recomputes the rail width from those flags rather than flipping it.
 * DesignInit must run before the navigation, tab and closing handlers do anything.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MARS;

public partial class MainWindow
{
    /// <summary>
    /// Logs the text, then posts it to the UI thread through BeginInvoke, so it can be called from
    /// any thread. Only the first visible status line among schedule, objects and devices receives
    /// it. If none of them is visible, the message ends up only in the log.
    /// </summary>
    private void OnCommandSendWarning(string text)
    {
        Services.Log.Warn($"Отправка команды: {text}");

        Dispatcher.BeginInvoke(() =>
        {
            if (SchedStatusText.IsVisible) SchedStatusText.Text = text;
            else if (ObjStatusText.IsVisible) ObjStatusText.Text = text;
            else if (DevStatusText.IsVisible) DevStatusText.Text = text;

        });
    }
    /// <summary>
    /// Wires navigation in both directions: each rail button maps to one tab, checking a button
    /// selects its tab, and selecting a tab checks its button.
    /// </summary>
    private void DesignInit()
    {
        _navTabs = new Dictionary<RadioButton, TabItem>
        {
            [NavObjects] = ObjectsTab,
            [NavDevices] = DevicesTab,
            [NavPizza] = PizzaTab,
            [NavKkt] = KktHealthTab,
            [NavTickets] = TicketsTab,
            [NavNorlalor] = NorlalorTab,
        };

        foreach (var (button, tab) in _navTabs)
        {
            // Checking a button moves the pill first. The tab is set only when this check did not
            // come from the SelectionChanged handler below, which raises _navSyncing while it
            // checks the button.
            button.Checked += (_, _) =>
            {
                MoveNavPill(animate: true);
                if (!_navSyncing && MainTabs.SelectedItem != tab)
                    MainTabs.SelectedItem = tab;
            };
        }

        MainTabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a bubbling routed event, so selection changes in lists or combo
            // boxes inside a tab arrive here too. Only changes of MainTabs itself are handled.
            if (e.OriginalSource != MainTabs) return;
            // Переключение вкладки закрывает экран карточки.
            if (_infoShown is not null) CloseClientInfoInside(confirmed: false);
            // FirstOrDefault on a dictionary yields a default pair when no button maps to the tab.
            // The button is then null and nothing gets checked.
            var button = _navTabs.FirstOrDefault(p => p.Value == MainTabs.SelectedItem).Key;
            if (button is not null && button.IsChecked != true)
            {
                // The flag stays up only during the synchronous Checked handler raised by the
                // assignment, so that handler skips re-selecting the tab.
                _navSyncing = true;
                button.IsChecked = true;
                _navSyncing = false;
            }
        };

        // Positions the pill without animation once the rail is laid out, so it starts under the
        // initially checked button.
        NavItems.Loaded += (_, _) => MoveNavPill(animate: false);

        // Закрытие окна при открытой карточке — просим подтверждение.
        Closing += (_, e) =>
        {
            // Without an open card the window closes normally. Otherwise a refusal in ConfirmLeave
            // cancels the close, and on consent the card is closed directly rather than through
            // CloseClientInfoInside, which would ask again.
            if (_infoShown is null) return;
            if (!_infoShown.ConfirmLeave()) { e.Cancel = true; return; }
            _infoShown.Close();
        };

        // Filters start collapsed. Applying that without animation also sets the starting rail
        // width through SetNavCollapsed.
        _filtersCollapsed = true;
        ApplyFilterBodyVisibility(animate: false);
    }

    /// <summary>
    /// The pill position comes from the order of NavItems children: every child before the first
    /// checked RadioButton adds one step. Example: the third child checked gives index 2 and a
    /// target of 2 × NavItemStep. With nothing checked, index equals the child count.
    /// </summary>
    private void MoveNavPill(bool animate)
    {
        var index = 0;
        foreach (var child in NavItems.Children)
        {
            if (child is RadioButton { IsChecked: true }) break;
            index++;
        }
        var target = index * NavItemStep;

        if (!animate)
        {
            // The running or finished animation must be removed first, because it holds the
            // property and the plain assignment below would not show.
            NavPillShift.BeginAnimation(TranslateTransform.YProperty, null);
            NavPillShift.Y = target;
            return;
        }

        // A 320 ms slide with a slight overshoot (BackEase amplitude 0.25) that settles on the
        // target.
        NavPillShift.BeginAnimation(TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(target, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new System.Windows.Media.Animation.BackEase
                {
                    Amplitude = 0.25,
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
                },
            });
    }

    private void NavToggle_Click(object sender, RoutedEventArgs e)
    {
        // The requested state is the opposite of the current rail state. That can differ from the
        // user's last choice, because open filters or the card force the rail narrow.
        _navUserCollapsed = !_navCollapsed;
        // Пользователь явно раскрывает левую панель — закрываем фильтры, чтобы
        // ширины хватило (иначе её не хватит обеим).
        if (!_navUserCollapsed && !_filtersCollapsed)
        {
            // Instead of widening the rail here, the filters are closed; the rail's width then
            // follows from the filter state and the user's choice.
            _filtersCollapsed = true;
            ApplyFiltersCollapsed();
            return;
        }
        SetNavCollapsed(_navUserCollapsed, true);
    }

    /// <summary>Левая панель как единый блок: рельса + имя + кнопка раскрытия в одном.
    /// Кнопка визуально внутри панели, поэтому Width панели анимируется одной анимацией.</summary>
    private void SetNavCollapsed(bool collapsed, bool animate)
    {
        // The state is stored before the width changes, so callers that read _navCollapsed (such
        // as the card) see the new value while the animation is still running.
        _navCollapsed = collapsed;
        var target = collapsed ? NavNarrowWidth : NavWideWidth;

        NavToggleButton.Tag = collapsed ? "»" : "«";
        // Hidden rather than Collapsed keeps the caption's layout space while the rail changes
        // width.
        NavCaption.Visibility = collapsed ? Visibility.Hidden : Visibility.Visible;

        if (!animate)
        {
            // As in MoveNavPill, the held animation is cleared first so the assigned width takes
            // effect.
            NavRail.BeginAnimation(WidthProperty, null);
            NavRail.Width = target;
            return;
        }

        NavRail.BeginAnimation(WidthProperty, new System.Windows.Media.Animation.DoubleAnimation(
            target, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut,
            },
        });
    }

    /// Тап по самой строке «Фильтры» — то же, что по шеврону.
    private void FilterHeader_Click(object sender, RoutedEventArgs e) => ToggleFilters_Click(sender, e);

    /// Анимация панели фильтров: ширина + прозрачность. Открытые фильтры
    /// сворачивают левую панель.
    private void ApplyFilterBodyVisibility(bool animate)
    {
        // Returns while the flyout element is not yet assigned, which covers calls made during
        // window construction.
        if (FilterFlyout is null) return;

        var open = !_filtersCollapsed;
        FilterChevron.Text = open ? "‹" : "›";
        // Open filters always force the rail narrow, and closed filters return it to the user's
        // own choice. Example: the user left the rail wide, filters open and it goes narrow,
        // filters close and it goes wide again.
        SetNavCollapsed(open || _navUserCollapsed, animate);   // фильтры → левая панель собирается

        // Zero width hides the closed flyout completely, and its opacity fades to 0 alongside.
        var target = open ? FlyoutWidth : 0;

        if (!animate)
        {
            FilterFlyout.BeginAnimation(WidthProperty, null);
            FilterFlyout.BeginAnimation(OpacityProperty, null);
            FilterFlyout.Width = target;
            FilterFlyout.Opacity = open ? 1 : 0;
            return;
        }

        // Width and opacity share one 300 ms duration, so they finish together.
        var duration = TimeSpan.FromMilliseconds(300);
        FilterFlyout.BeginAnimation(WidthProperty, new System.Windows.Media.Animation.DoubleAnimation(
            target, duration)
        {
            EasingFunction = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut,
            },
        });
        FilterFlyout.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(open ? 1 : 0, duration));
    }

    private void SegBrand_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the combo index as text. A missing or non-numeric Tag leaves the
        // selection unchanged.
        if (sender is RadioButton rb && rb.Tag is string tag
            && int.TryParse(tag, out var index))
            FilterBrandCombo.SelectedIndex = index;
    }

    private void ChipDev_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string tag
            && int.TryParse(tag, out var index))
            FilterDeviceTypeCombo.SelectedIndex = index;
    }

    /// Подсветка сегментов/чипов по текущим ComboBox. Есть отдельно, потому
    /// что фильтр ставят не только клики, но и «Сбросить фильтры».
    private void SyncFilterButtons()
    {
        // Returns while the buttons are not yet assigned.
        if (SegBrandAll is null) return;

        RadioButton[] brands = [SegBrandAll, SegBrandNorlalor, SegBrandDrinkit];
        // The combo index is clamped into the button array. A combo with no selection (index -1)
        // lights the first, "all" button, and an index past the end lights the last one.
        var b = Math.Clamp(FilterBrandCombo.SelectedIndex, 0, brands.Length - 1);
        brands[b].IsChecked = true;

        RadioButton[] devices = [ChipDevAll, ChipDevRest, ChipDevDelivery, ChipDevManager, ChipDevKiosk];
        var d = Math.Clamp(FilterDeviceTypeCombo.SelectedIndex, 0, devices.Length - 1);
        devices[d].IsChecked = true;
    }

    /// Сколько фильтров включено — показываем человеческое
    /// «включён 1 фильтр» / «показано всё».
    private void UpdateFilterActiveText(int active)
    {
        if (FilterActiveText is null) return;

        // Picks the Russian plural form: 0 shows everything, 1 uses the singular, 2 to 4 the
        // paucal form, and larger counts the genitive plural. Example: 3 gives "включено 3
        // фильтра" and 7 gives "включено 7 фильтров".
        FilterActiveText.Text = active switch
        {
            0 => "показано всё",
            1 => "включён 1 фильтр",
            <= 4 => $"включено {active} фильтра",
            _ => $"включено {active} фильтров",
        };
        // Active filters are shown in the theme accent, and zero uses a fixed frozen grey.
        FilterActiveText.Foreground = active > 0
            ? (SolidColorBrush)FindResource("AccentHi")
            : Frozen("#6E7896");

        // The button highlights are resynced here too, so every path that recounts active filters
        // also updates the segments and chips.
        SyncFilterButtons();
    }

    // ------------------------ Карточка торговой точки внутри окна

    /// Показать экран «Информация о торговой точке», не открывая отдельное
    /// окно: разметка диалога пересаживается сюда, в панель поверх вкладок.
    private void ShowClientInfoInside(MARS.Dialogs.ClientInfoDialog dlg, string clientName, string siteName)
    {
        // Открытая карточка закрывается с подтверждением несохранённых правок.
        if (_infoShown is not null && !CloseClientInfoInside())
            return;

        // Палитры приложения нужны всему поддереву карточки.
        InfoHost.Resources.MergedDictionaries.Clear();
        // The dialog's resources are merged into the host because the detached content still draws
        // on them. Clearing first leaves only the current dialog's dictionary.
        InfoHost.Resources.MergedDictionaries.Add(dlg.Resources);
        InfoHost.Content = dlg.DetachForEmbedding();
        // Выход по кнопке внутри карточки — то же, что «Назад».
        dlg.EmbeddedCloseRequested += () => InfoBack_Click(this, new RoutedEventArgs());

        _infoShown = dlg;

        // Вкладки карточки — в шапку.
        InfoTabHost.Resources.MergedDictionaries.Clear();
        InfoTabHost.Resources.MergedDictionaries.Add(dlg.Resources);
        InfoTabHost.Content = dlg.EmbeddedTabSwitch;
        // Подсказка «i» — текст про Excel.
        InfoHintIcon.ToolTip = dlg.ExcelHintText;

        // В крошке — текущая вкладка, в заголовке — клиент и точка.
        InfoCrumbSection.Text = ((MainTabs.SelectedItem as TabItem)?.Header?.ToString()?.Trim()) ?? "Объекты";
        InfoCrumbTitle.Text = $"{clientName}  ·  {siteName}";
        InfoSummary.Text = dlg.SummaryLine;

        // Полноэкранный вид карточки: свёрнута левая панель, свёрнуты фильтры.
        _infoNavWasCollapsed = _navCollapsed;
        // The rail state from before the card is saved on the line above, so closing the card can
        // restore it. The rail then snaps narrow without animation.
        SetNavCollapsed(collapsed: true, animate: false);   // сразу и до конца
        if (!_filtersCollapsed)
        {
            _filtersCollapsed = true;
            ApplyFilterBodyVisibility(animate: false);
        }

        // The KPI strip and the tab area are collapsed so the card fills their space.
        KpiRow.Visibility = Visibility.Collapsed;
        ((FrameworkElement)MainTabs.Parent).Visibility = Visibility.Collapsed;
        InfoHostPanel.Visibility = Visibility.Visible;

        // A fresh transform is created for each opening. The card fades in over 220 ms while
        // sliding up from 18 px below its place over 260 ms.
        InfoHostPanel.RenderTransform = new TranslateTransform(0, 18);
        InfoHostPanel.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        ((TranslateTransform)InfoHostPanel.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new System.Windows.Media.Animation.DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(260))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
                },
            });
    }

    /// Плавное появление: прозрачность 0→1, как у панели карточки.
    private static void FadeIn(UIElement element)
        => element.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));

    /// Вернуть вкладки из карточки. true — закрыть можно (или её не
    /// было); false — пользователь отказался закрывать. На закрытие окна
    /// ConfirmLeave опрашивается отдельно.
    private bool CloseClientInfoInside(bool confirmed = false)
    {
        // A card that is not open counts as closed, so callers can always call this before showing
        // something else.
        if (_infoShown is null)
            return true;
        // Passing confirmed: true skips the unsaved-changes prompt.
        if (!confirmed && !_infoShown.ConfirmLeave())
            return false;

        // Content and merged dictionaries are detached from both hosts before the dialog is closed
        // and forgotten.
        InfoHost.Content = null;
        InfoHost.Resources.MergedDictionaries.Clear();
        InfoTabHost.Content = null;
        InfoTabHost.Resources.MergedDictionaries.Clear();
        _infoShown.Close();
        _infoShown = null;

        InfoHostPanel.Visibility = Visibility.Collapsed;
        KpiRow.Visibility = Visibility.Visible;
        ((FrameworkElement)MainTabs.Parent).Visibility = Visibility.Visible;
        // Левая панель возвращается в том виде, в каком была до входа в карточку.
        SetNavCollapsed(_infoNavWasCollapsed || _navUserCollapsed, animate: true);
        return true;
    }

    /// Выход назад из карточки.
    private void InfoBack_Click(object sender, RoutedEventArgs e)
        => CloseClientInfoInside();

    // ------------------------------------------------- Сводные показатели

    /// Клики по KPI — переход в соответствующую вкладку.
    private void KpiObjects_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = ObjectsTab;
    private void KpiDevices_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = DevicesTab;
    private void KpiTickets_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = TicketsTab;
    private void KpiKkt_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = KktHealthTab;
    private void KpiNorlalor_Click(object sender, RoutedEventArgs e) => MainTabs.SelectedItem = NorlalorTab;

    /// Вызывается KktHealthTab.
    internal void SetKktKpi(int crit, int warn, int total)
    {
        // Values are stored first and then the whole KPI strip is recomputed; the caller does not
        // update any tile itself.
        _kpiKktCrit = crit;
        _kpiKktWarn = warn;
        _kpiKktTotal = total;
        UpdateKpis();
    }

    /// Вызывается NorlalorIntegrationTab.
    internal void SetNorlalorKpi(int active, bool noLink)
    {
        _kpiNorlalorActive = active;
        _kpiNorlalorNoLink = noLink;
        UpdateKpis();
    }

    /// <summary>
    /// Parses a colour string into a brush and freezes it, which makes the brush read-only and
    /// usable from any thread.
    /// </summary>
    private static SolidColorBrush Frozen(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    /// Пересчет сводных показателей.
    private void UpdateKpis()
    {
        if (KpiObjectsValue is null) return;   // окно ещё строится

        // Client Ids must be unique, because ToDictionary throws on a duplicate key.
        var clientById = _pizzaClients.ToDictionary(c => c.Id);

        // Торговые точки = объекты: отсев по бренду, клиенту и сети.
        var sites = _pizzaSites
            .Where(s => _selectedBrand == "all" || BrandOf(s, clientById.GetValueOrDefault(s.ClientId)) == _selectedBrand)
            .Where(s => !_filterClientId.HasValue || s.ClientId == _filterClientId)
            .Where(InNetwork)
            .ToList();

        // The site count uses the brand, client and network filters. The subtitle counts distinct
        // clients among those sites.
        KpiObjectsValue.Text = sites.Count.ToString("N0");
        KpiObjectsSub.Text = $"юр. лиц: {sites.Select(s => s.ClientId).Distinct().Count()}";

        var agents = _agentsView.Count;
        var online = _agentsView.Count(a => a.IsOnline);
        KpiAgentsValue.Text = online.ToString("N0");
        KpiAgentsTotal.Text = agents > 0 ? $" / {agents:N0}" : "";
        // Example: 30 of 40 agents online gives a bar scale of 0.75. With no agents the bar is
        // empty instead of dividing by zero.
        KpiAgentsBarScale.ScaleX = agents > 0 ? (double)online / agents : 0;   // полоска доли онлайн

        // Тикеты. Открытые — не закрытые/решённые.
        var openTickets = _ticketsView.Count(t => !IsClosedTicket(t.Status));
        // A ticket counts as open when IsClosedTicket rejects its status. "New" counts tickets
        // created today in local time, whether open or not.
        KpiTicketsValue.Text = openTickets.ToString("N0");
        var day = _ticketsView.Count(t => t.CreatedAt.ToLocalTime().Date == DateTime.Today);
        KpiTicketsSub.Text = $"открыто · новых {day}";
        // Открытые — бейджем на иконке тикетов в боковой панели.
        NavTicketsCount.Visibility = openTickets > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Above 99 the badge shows "99+"; for example, 120 open tickets shows "99+".
        NavTicketsCountText.Text = openTickets > 99 ? "99+" : openTickets.ToString();

        // ККТ — из вкладки «ККТ и ДО» (SetKktKpi).
        if (_kpiKktTotal < 0)
        {
            // A negative total means SetKktKpi has not pushed figures yet, so a dash and a waiting
            // note are shown.
            KpiKktValue.Text = "—";
            KpiKktSub.Text = "ждём данные агентов";
        }
        else
        {
            KpiKktValue.Text = _kpiKktCrit.ToString();
            KpiKktSub.Text = _kpiKktWarn > 0
                ? $"с проблемами · внимание {_kpiKktWarn}"
                : $"с проблемами · всего {_kpiKktTotal}";
        }
        // The icon colour escalates: any critical register gives bad, otherwise any warning gives
        // warn, otherwise good.
        KpiKktIcon.Background = _kpiKktCrit > 0 ? KpiBad : _kpiKktWarn > 0 ? KpiWarn : KpiGood;
        KpiKktValue.Foreground = _kpiKktCrit > 0
            ? (Brush)FindResource("Danger")
            : (Brush)FindResource("Text");
        // Красная цифра на иконке ККТ в боковой панели — критичные ККТ.
        NavKktCount.Visibility = _kpiKktCrit > 0 ? Visibility.Visible : Visibility.Collapsed;
        NavKktCountText.Text = _kpiKktCrit.ToString();

        // Norlalor Service Status — сводка из вкладки NorlalorIntegrationTab.
        if (_kpiNorlalorNoLink)
        {
            // A lost link takes priority over every count, and a negative count means the check is
            // still running. Otherwise zero outages reads as normal, and any outage shows its
            // count in red.
            KpiNorlalorValue.Text = "нет связи";
            KpiNorlalorSub.Text = "status.dodois.io";
            KpiNorlalorIcon.Background = KpiWarn;
        }
        else if (_kpiNorlalorActive < 0)
        {
            KpiNorlalorValue.Text = "—";
            KpiNorlalorSub.Text = "проверяем…";
            KpiNorlalorIcon.Background = KpiGood;
        }
        else
        {
            KpiNorlalorValue.Text = _kpiNorlalorActive == 0 ? "норма" : $"сбоев: {_kpiNorlalorActive}";
            KpiNorlalorSub.Text = _kpiNorlalorActive == 0 ? "сбоев нет" : "открыть подробности";
            KpiNorlalorIcon.Background = _kpiNorlalorActive == 0 ? KpiGood : KpiBad;
        }
        KpiNorlalorValue.Foreground = _kpiNorlalorActive > 0
            ? (Brush)FindResource("Danger")
            : (Brush)FindResource("Text");
        // Количество сбоев — на иконке Norlalor в боковой панели.
        NavNorlalorCount.Visibility = _kpiNorlalorActive > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Math.Max keeps the negative "still checking" value out of the badge text.
        NavNorlalorCountText.Text = Math.Max(0, _kpiNorlalorActive).ToString();
    }

    private static bool IsClosedTicket(string status)
    {
        // A blank status counts as open.
        if (string.IsNullOrWhiteSpace(status)) return false;
        // Matching is by lowercase substring, so both Russian stems and English words like
        // "Closed" or "Resolved" close a ticket regardless of case.
        var s = status.ToLowerInvariant();
        return s.Contains("закры") || s.Contains("решен") || s.Contains("выполн")
            || s.Contains("closed") || s.Contains("done") || s.Contains("resolved");
    }

    // ------------------- Все устройства сети (вкладка «Устройства»)

    /// <summary>
    /// Привязать список один раз при старте окна.
    /// </summary>
    private void DevicesInit()
    {
        // The grid stays bound to this one collection. BuildAllDevices edits the collection in
        // place, so the binding never has to be replaced.
        DevicesGrid.ItemsSource = _allDevicesView;
    }

    /// <summary>
    /// Перестроить <see cref="_allDevicesView"/> по фильтрам вкладки «Устройства».
    /// </summary>
    private void BuildAllDevices()
    {
        if (DevicesGrid is null) return;

        // Не на экране вкладки — не строим, только помечаем как устаревшее.
        if (MainTabs.SelectedItem != DevicesTab || DevicesListView.Visibility != Visibility.Visible)
        {
            // While the Devices tab or its list is off screen, the rebuild is skipped and only
            // marked dirty.
            _allDevicesDirty = true;
            return;
        }
        _allDevicesDirty = false;

        // Lookups by Id; duplicate site or client Ids would make ToDictionary throw.
        var siteById = _pizzaSites.ToDictionary(s => s.Id);
        var clientById = _pizzaClients.ToDictionary(c => c.Id);

        var rows = FilterDevices()
            .Where(MatchesDeviceType)
            .Where(d => DeviceMatchesQuery(d, _devicesQuery))
            .Select(d =>
            {
                // A device whose site is unknown, or whose site's client is unknown, still gets a
                // row, just with null location names.
                siteById.TryGetValue(d.SiteId, out var site);
                Models.Client? client = null;
                if (site is not null)
                    clientById.TryGetValue(site.ClientId, out client);
                return new UI.ObjectDeviceRow(d, IsMachineOnline(d.MachineName))
                    .WithLocation(site?.Name, client?.Name);
            })
            .OrderBy(r => r.SiteName, UI.NaturalComparer.Instance)
            .ThenBy(r => r.Name, UI.NaturalComparer.Instance)
            .ToList();

        // Обновить строки на месте: совпавшие по Id строки копируют новые
        // значения, а не пересоздаются.
        UI.CollectionSync.Apply(_allDevicesView, rows, r => r.Source.Id, v => v.Source.Id, r => r,
            (vm, r) => vm.CopyFrom(r));

        // Counts come from the filtered rows, not the whole device list. Example: 12 rows with 9
        // online gives "12 устройств · 9 на связи".
        DevicesEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var online = rows.Count(r => r.IsOnline);
        DevicesCountText.Text = rows.Count == 0
            ? "нет устройств"
            : $"{rows.Count} устройств  ·  {online} на связи";
    }
}
