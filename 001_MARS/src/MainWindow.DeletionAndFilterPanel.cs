/*
 * Handles the filter panel and the delete buttons of the status tab. Each filter combo keeps a
 * search box in its template: opening the list moves focus into it, and closing the list clears it
 * and resets the list filter. Every delete handler follows the same path: it needs a selected row
 * and a Yes, calls the shared sheets sync object, and runs a full refresh only when that call
 * reports success. Filter state lives in window fields; a reset clears them, rebuilds the site
 * filter and reapplies it to every tab, and the badge counts the filters in use. GetOrCreateSync
 * builds the single sync object on first use and attaches its event handlers once.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MARS.Models;
using MARS.Services;
using MARS.UI;

namespace MARS
{
    public partial class MainWindow : Window
    {
        // ==================== UI СОБЫТИЯ: ФИЛЬТРЫ ====================

        /// <summary>Первый клик по ComboBox: когда раскрываем список — переносим курсор в поиск.</summary>
        private void FilterCombo_DropDownOpened(object sender, EventArgs e)
        {
            // Returns quietly when no search box is found, for example when the template has no
            // such part.
            var search = FindSearchBox(sender);
            if (search == null) return;
            // Даём выпадающему списку стать видимым, затем ставим фокус в поиск.
            search.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // SelectAll makes the first keystroke replace any query left in the box.
                search.Focus();
                search.SelectAll();
            }));
        }

        /// <summary>
        /// Закрытие выпадающего списка: чистим поиск комбо, чтобы следующее открытие
        /// показало полный список, а не остаток прошлого запроса.
        /// </summary>
        private void FilterCombo_DropDownClosed(object sender, EventArgs e)
        {
            var search = FindSearchBox(sender);
            // The list filter is reset below in any case, because the sender is checked as a
            // ComboBox on its own, whether or not a search box was found.
            if (search != null && !string.IsNullOrEmpty(search.Text))
                search.Text = "";
            // Сбрасываем фильтр списка пустой строкой.
            if (sender is ComboBox cb)
                ApplyComboFilter(cb, "");
        }

        /// <summary>Ищет TextBox поиска внутри шаблона ComboBox.</summary>
        private static TextBox FindSearchBox(object sender)
        {
            if (sender is not ComboBox cb) return null;
            // Template is null until the combo has one, FindName gives null when the template has
            // no part of that name, and the as cast gives null for a part that is not a TextBox,
            // so all three cases end as null.
            return cb.Template?.FindName("PART_SearchBox", cb) as TextBox;
        }

        // ---- удаление строк таблиц ----

        private async void DeleteAgent_Click(object sender, RoutedEventArgs e)
        {
            // All delete handlers share this pattern. Nothing is removed without a selected row
            // and a Yes. A false result from the sync call shows a warning and skips the refresh,
            // and an exception from either the call or the refresh is shown by its message.
            if (AgentsGrid.SelectedItem is not AgentRow r)
            {
                MarsMessage.Show("Выделите агента в таблице.", "Удаление");
                return;
            }
            if (MarsMessage.Show(
                    $"Удалить агента «{r.MachineName}» из листа ID?\n\nВнимание: если DORVILOR ID на этой машине всё ещё запущен, он вернёт строку в течение ~30 секунд (heartbeat).",
                    "Удаление агента", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                // The full refresh runs only after the sheet confirms the delete, so the grid is
                // not reloaded after a delete that failed.
                if (!await GetOrCreateSync().DeleteAgentAsync(r.MachineName))
                { MarsMessage.Show("Не удалось удалить агента.", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                await RefreshAsync(full: true);
            }
            catch (Exception ex) { MarsMessage.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void DeleteMetric_Click(object sender, RoutedEventArgs e)
        {
            if (MetricsGrid.SelectedItem is not MetricRow r)
            {
                MarsMessage.Show("Выделите запись метрик в таблице.", "Удаление");
                return;
            }
            string machine = r.MachineName;
            // A row without a machine name cannot identify which metrics to delete, so the click
            // ends without asking anything.
            if (string.IsNullOrEmpty(machine)) return;
            if (MarsMessage.Show(
                    $"Удалить метрики машины «{machine}»? DORVILOR ID перезапишет их через ~1 мин.",
                    "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                if (!await GetOrCreateSync().DeleteMetricAsync(machine))
                { MarsMessage.Show("Не удалось удалить метрику.", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                await RefreshAsync(full: true);
            }
            catch (Exception ex) { MarsMessage.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void ClearMetrics_Click(object sender, RoutedEventArgs e)
        {
            if (MarsMessage.Show(
                    "Очистить весь лист Fwinda_Metrics? Все строки будут удалены; DORVILOR ID допишет свежие значения при следующих циклах.",
                    "Очистка метрик", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                // Clears the whole metrics sheet rather than the selected row, so this handler
                // needs no selection.
                if (!await GetOrCreateSync().ClearMetricsAsync())
                { MarsMessage.Show("Не удалось очистить метрики.", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                await RefreshAsync(full: true);
            }
            catch (Exception ex) { MarsMessage.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void DeleteTicket_Click(object sender, RoutedEventArgs e)
        {
            if (TicketsGrid.SelectedItem is not TicketRow r)
            {
                MarsMessage.Show("Выделите заявку в таблице.", "Удаление");
                return;
            }
            if (MarsMessage.Show($"Удалить заявку «{r.Title}»?", "Удаление", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                // The ticket is deleted by its Id, not by the title shown in the confirmation, so
                // tickets with the same title are still told apart.
                if (!await GetOrCreateSync().DeleteTicketAsync(r.Id))
                { MarsMessage.Show("Не удалось удалить заявку.", "MARS", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                await RefreshAsync(full: true);
            }
            catch (Exception ex) { MarsMessage.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Both tasks run at the same time. Awaiting WhenAll rethrows the first of their
            // exceptions, and that message is shown, while the other task still runs to its end.
            try
            {
                // Перезагрузка паспортов + обновление таблиц панели.
                await Task.WhenAll(PizzaReloadAsync(), RefreshAsync(true));
            }
            catch (Exception ex) { MarsMessage.Show(ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ==================== ВКЛАДКА «ПИЦЦЕРИИ» ====================

        private void OpenPizzaTab_Click(object sender, RoutedEventArgs e)
        {
            // The activation task is not awaited, so the click returns at once while the tab goes
            // on loading.
            MainTabs.SelectedItem = PizzaTab;
            _ = PizzaTabActivatedAsync();
        }

        // ==================== ФИЛЬТРЫ: КЛИЕНТ / СЕТЬ / ПИЦЦЕРИЯ ====================

        private void ToggleFilters_Click(object sender, RoutedEventArgs e)
        {
            // This flag is the toggle's only state. ApplyFiltersCollapsed reads it to show or hide
            // the filter body with animation, and then refreshes the badge.
            _filtersCollapsed = !_filtersCollapsed;
            ApplyFiltersCollapsed();
        }

        /// <summary>Применяет видимость блока фильтров и обновляет счётчик активных фильтров.</summary>
        private void ApplyFiltersCollapsed()
        {
            ApplyFilterBodyVisibility(animate: true);
            UpdateFilterBadge();
        }

        private void UpdateFilterBadge()
        {
            // Returns when the badge control is null, and in that case the reset button and the
            // active-filter text are not updated either.
            if (FilterToggleCount == null) return;
            int n = 0;
            // A locked brand is not the user's choice, so it is not counted. For example, an
            // unlocked brand plus a chosen network gives n = 2: the badge shows 2 and the reset
            // button appears. With n = 0 the badge text is empty and the reset button is
            // collapsed.
            if (_selectedBrand != "all" && _lockedBrand == null) n++;
            if (_filterNetwork != null) n++;
            if (_filterClientId != null) n++;
            if (_filterSiteId != null) n++;
            if (_objDeviceType != "all") n++;
            FilterToggleCount.Text = n > 0 ? n.ToString() : "";
            if (ResetFiltersButton != null)
                ResetFiltersButton.Visibility = n > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            UpdateFilterActiveText(n);
        }

        /// <summary>Кнопка «Сброс» справа от заголовка фильтров: бренд/тип/клиент/сеть/пиццерия → «все».</summary>
        private void ResetFilters_Click(object sender, RoutedEventArgs e)
        {
            // A locked brand survives the reset; an unlocked one goes back to all. The client and
            // site search texts are cleared together with the selections.
            _selectedBrand = _lockedBrand ?? "all";
            _objDeviceType = "all";
            _clientSearch = "";
            _siteSearch = "";
            _filterNetwork = null;
            _filterClientId = null;
            _filterSiteId = null;
            // The flag is raised only while the two combo indexes are set. It is lowered before
            // the site filter is rebuilt, and the filter is then applied to all tabs once.
            _filterBuilding = true;
            FilterBrandCombo.SelectedIndex = 0;
            FilterDeviceTypeCombo.SelectedIndex = 0;
            _filterBuilding = false;
            BuildSiteFilter();
            ApplyFilterToAllTabs();
        }

        // ==================== ВКЛАДКА «СТАТУС» + ФИЛЬТРЫ ====================

        private MarsSheetsSync GetOrCreateSync()
        {
            // Created on first use and kept in _sheetsSync, so every later call returns the same
            // instance with the same four handlers attached.
            if (_sheetsSync != null) return _sheetsSync;
            _sheetsSync = new MarsSheetsSync();
            _sheetsSync.PassportSaved += OnPassportSaved;
            _sheetsSync.RustDeskIdFor = RustDeskIdForMachine;
            _sheetsSync.SendWarning += OnCommandSendWarning;
            _sheetsSync.CommandBlocked += OnCommandBlocked;
            return _sheetsSync;
        }

        private void OnPassportSaved(Guid siteId, SitePassport passport)
        {
            // When the event arrives off the UI thread, the method re-posts itself to the
            // dispatcher, so the cache and the panels are changed only on the UI thread.
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(() => OnPassportSaved(siteId, passport));
            else
            {
                // The saved passport replaces the cached one for its site, and the search index is
                // invalidated so that later searches see the new data.
                _pizzaPassports[siteId] = passport;
                InvalidateSearchIndex();
                // Пока открыта карточка — панель объектов не перестраиваем.
                if (_objOpenedSite == null) ObjectsRebuild();
            }
        }
    }
}
