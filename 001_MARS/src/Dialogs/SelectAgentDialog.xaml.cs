/*
 * Lets the user pick one agent from a list, filtered by a case-insensitive match on each item's
 * ToString. Bound agents are hidden unless the checkbox is ticked. Each change to the filter or
 * checkbox rebuilds the list in RefreshList and selects its first row. OK or double-click stores
 * the pick and closes with DialogResult true. The static Show wraps building the dialog, the
 * optional hint and ShowDialog, and returns null on cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DORVILOR.License;
using MARS.UI;

namespace MARS.Dialogs
{
    /// <summary>
    /// Диалог выбора агента.
    /// Один xaml на всю MARS — вызываем с разными текстами подсказки.
    /// </summary>
    public partial class SelectAgentDialog : Window
    {
        private readonly List<AgentPickerItem> _all;
        /// <summary>
        /// False at start, so bound agents are hidden when the dialog opens; ShowBoundCheck_Click
        /// keeps it equal to the checkbox.
        /// </summary>
        private bool _showBound;

        public AgentPickerItem? Selected { get; private set; }

        public SelectAgentDialog(IEnumerable<AgentPickerItem> agents)
        {
            InitializeComponent();
            _all = agents.ToList();
            FilterBox.Text = "";
            ShowBoundCheck.IsChecked = false;
            RefreshList();
            Loaded += (_, _) => FilterBox.Focus();
        }

        private void RefreshList()
        {
            string filter = (FilterBox.Text ?? "").Trim();
            IEnumerable<AgentPickerItem> q = _all;
            // Ordering by IsBound puts false first, which only matters when bound agents are
            // shown. Agents with no heartbeat sort last within each group.
            if (!_showBound) q = q.Where(a => !a.IsBound);
            if (!string.IsNullOrEmpty(filter))
                q = q.Where(a => a.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase));

            // Свободных — сверху; среди них — сначала самые активные (по дате хартбита).
            var ordered = q.OrderBy(a => a.IsBound)
                .ThenByDescending(a => a.Source.LastHeartbeatAt ?? DateTime.MinValue)
                .ToList();
            AgentList.ItemsSource = ordered;
            // Selecting the first row lets OK work at once; an empty list leaves nothing selected,
            // and Ok_Click then shows a hint instead of closing.
            if (ordered.Count > 0) AgentList.SelectedIndex = 0;
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshList();

        private void ShowBoundCheck_Click(object sender, RoutedEventArgs e)
        {
            _showBound = ShowBoundCheck.IsChecked == true;
            RefreshList();
        }

        private void AgentList_DoubleClick(object sender, RoutedEventArgs e) => Ok_Click(sender, e);

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (AgentList.SelectedItem is AgentPickerItem item)
            {
                Selected = item;
                // Setting DialogResult closes the modal window, and ShowDialog returns true.
                DialogResult = true;
                return;
            }
            MarsMessage.Show("Выберите агента из списка.", "MARS", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Показать диалог и вернуть выбранного агента или null.
        /// hint — текст над списком.
        /// </summary>
        public static AgentPickerItem? Show(Window owner, IEnumerable<AgentPickerItem> agents,
            string? hint = null)
        {
            var dlg = new SelectAgentDialog(agents) { Owner = owner };
            if (hint != null) dlg.HintText.Text = hint;
            // Selected is returned only on a true result; closing the window any other way gives
            // null.
            return dlg.ShowDialog() == true ? dlg.Selected : null;
        }
    }
}
