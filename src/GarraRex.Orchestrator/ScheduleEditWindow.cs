/*
 * Builds an add/edit dialog for one schedule entry entirely in code, with combo boxes for hour,
 * minute, day and action, plus an idle-threshold box and an Active checkbox. The constructor lays
 * out the controls and then copies an existing entry's values into them. _SyncIdlePanel swaps the
 * time row for the idle-threshold row whenever Smart Reset is chosen. SaveAndClose turns the combo
 * indices back into the stored day and action encodings, puts a new item in Result and closes with
 * DialogResult true. Cancel closes with false and leaves Result as an empty default item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarraRex.Orchestrator
{
    /// <summary>
    /// Modal dialog for adding or editing a ScheduleItem from the
    /// Control Panel.
    ///
    /// Returns the populated ScheduleItem via DialogResult + Result on save,
    /// or DialogResult = false on cancel. Day-of-week combobox uses the
    /// -1 (every day) / 0-6 (Sunday-Saturday) encoding.
    /// </summary>
    public class ScheduleEditWindow : Window
    {
        /// <summary>
        /// Replaced only by SaveAndClose, so Result is meaningful only after a true DialogResult.
        /// </summary>
        public ControlPanelWindow.ScheduleItem Result { get; private set; } = new();

        private readonly ComboBox _hour;
        private readonly ComboBox _minute;
        private readonly ComboBox _day;
        private readonly ComboBox _action;
        private readonly CheckBox _active;
        private readonly TextBox _idleThreshold;
        private readonly StackPanel _idlePanel;
        /// <summary>
        /// Kept as fields so that _SyncIdlePanel can hide the whole time row for Smart Reset.
        /// </summary>
        private readonly StackPanel _timePanel;
        private readonly TextBlock _timeLabel;

        public ScheduleEditWindow(ControlPanelWindow.ScheduleItem? existing)
        {
            Title = existing == null ? "New schedule" : "Edit schedule";
            Width = 460;
            // The width is fixed and the height follows the content, so the window grows or
            // shrinks as the idle panel appears or collapses.
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC));
            FontFamily = new FontFamily("Segoe UI");

            var stack = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };

            // Title banner
            var title = new TextBlock
            {
                Text = existing == null ? "Add a new schedule" : "Edit schedule",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A)),
                Margin = new Thickness(0, 0, 0, 14)
            };
            stack.Children.Add(title);

            // Time row
            _timePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            _timeLabel = _Label("TIME");
            _timePanel.Children.Add(_timeLabel);
            var timeRowInner = new StackPanel { Orientation = Orientation.Horizontal };
            _hour = _MakeCombo(_TimeHours(), 4);  // default 04
            // Only quarter hours are offered. When a stored time such as 04:10 is edited, the
            // minute finds no match and stays at 00.
            _minute = _MakeCombo(new[] { "00", "15", "30", "45" }, 0);
            timeRowInner.Children.Add(_hour);
            timeRowInner.Children.Add(new TextBlock { Text = ":", FontSize = 16, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            timeRowInner.Children.Add(_minute);
            _timePanel.Children.Add(timeRowInner);
            stack.Children.Add(_timePanel);

            // Day row
            stack.Children.Add(_Label("DAY"));
            // Index 0 is Every day and indices 1 to 7 are Sunday to Saturday. The constructor and
            // SaveAndClose shift by one to convert to the stored -1 and 0–6 values.
            _day = _MakeCombo(new[] { "Every day", "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" }, 0);
            _day.Width = 220;
            _day.Margin = new Thickness(0, 0, 0, 14);
            stack.Children.Add(_day);

            // Action row
            stack.Children.Add(_Label("ACTION"));
            // Order matters: indices 0–4 map to the action strings in both switches, and
            // _SyncIdlePanel treats index 1 as Smart Reset.
            _action = _MakeCombo(new[] { "Reset (Uneekor + GSPro)", "Smart Reset", "Restart PC", "Shutdown PC", "Power on / start kiosk" }, 0);
            _action.Width = 260;
            _action.Margin = new Thickness(0, 0, 0, 14);
            // The handler is attached before pre-population, so selecting a non-zero action for an
            // existing entry already fires it.
            _action.SelectionChanged += (_, __) => _SyncIdlePanel();
            stack.Children.Add(_action);

            // Idle threshold row -- only shown when Smart Reset is selected.
            _idlePanel = new StackPanel { Margin = new Thickness(0, 0, 0, 14), Visibility = Visibility.Collapsed };
            _idlePanel.Children.Add(_Label("IDLE THRESHOLD (MINUTES)"));
            // Free text here. SaveAndClose replaces any non-numeric value or value below 1 with
            // 15.
            _idleThreshold = new TextBox
            {
                Text = "15",
                Width = 100,
                Height = 32,
                FontSize = 13,
                Padding = new Thickness(8, 4, 8, 4)
            };
            _idlePanel.Children.Add(_idleThreshold);
            _idlePanel.Children.Add(new TextBlock
            {
                Text = "Smart Reset only runs when the kiosk has been idle for the chosen number of minutes AND a player session has occurred since the last reset — so it never loops on an empty bay.",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            stack.Children.Add(_idlePanel);

            // Enabled checkbox
            _active = new CheckBox
            {
                Content = "Active",
                IsChecked = true,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 18)
            };
            stack.Children.Add(_active);

            // Buttons
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = new Button
            {
                Content = "Cancel",
                Width = 90,
                Height = 34,
                Margin = new Thickness(0, 0, 8, 0)
            };
            cancel.Click += (_, __) => { DialogResult = false; Close(); };
            var save = new Button
            {
                Content = "Save schedule",
                Width = 130,
                Height = 34,
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x0F, 0x51, 0x32)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x0F, 0x51, 0x32))
            };
            save.Click += (_, __) => SaveAndClose();
            btnRow.Children.Add(cancel);
            btnRow.Children.Add(save);
            stack.Children.Add(btnRow);

            Content = stack;

            // Pre-populate from `existing`
            if (existing != null)
            {
                try
                {
                    // Only a time with exactly one colon is applied. Parts are matched as text, so
                    // "4:00" doesn't match "04" and the hour keeps its default.
                    var parts = existing.Time.Split(':');
                    if (parts.Length == 2)
                    {
                        var h = parts[0]; var m = parts[1];
                        foreach (ComboBoxItem item in _hour.Items) if (item.Content?.ToString() == h) { _hour.SelectedItem = item; break; }
                        foreach (ComboBoxItem item in _minute.Items) if (item.Content?.ToString() == m) { _minute.SelectedItem = item; break; }
                    }
                }
                catch { /* fallback to defaults */ }
                _day.SelectedIndex = existing.DayOfWeek == -1 ? 0 : existing.DayOfWeek + 1; // -1→0 (every day), 0..6 → 1..7
                // An unknown action string shows as Reset, and saving the entry then rewrites it
                // as "reset".
                _action.SelectedIndex = existing.Action switch
                {
                    "reset" => 0,
                    "smart_reset" => 1,
                    "restart" => 2,
                    "shutdown" => 3,
                    "power_on" => 4,
                    _ => 0
                };
                _active.IsChecked = existing.IsActive;
                // A zero or negative stored threshold leaves 15 in the box.
                if (existing.IdleThresholdMinutes > 0) _idleThreshold.Text = existing.IdleThresholdMinutes.ToString();
            }
            // Needed when the action index stays 0, because no SelectionChanged fires then and the
            // rows would not be synced.
            _SyncIdlePanel();
        }

        private void _SyncIdlePanel()
        {
            // Keyed on the index rather than the label, so Smart Reset must stay at position 1 in
            // the action list.
            var isSmart = _action.SelectedIndex == 1;
            _idlePanel.Visibility = isSmart ? Visibility.Visible : Visibility.Collapsed;
            _timePanel.Visibility = isSmart ? Visibility.Collapsed : Visibility.Visible;
        }

        private static TextBlock _Label(string text) => new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
            Margin = new Thickness(0, 0, 0, 4)
        };

        private static ComboBox _MakeCombo(string[] items, int selectedIndex)
        {
            var combo = new ComboBox { Width = 80, Height = 34, FontSize = 13 };
            foreach (var item in items) combo.Items.Add(new ComboBoxItem { Content = item });
            // An out-of-range default is clamped to the last item, and an empty list gives -1,
            // meaning no selection.
            combo.SelectedIndex = Math.Min(selectedIndex, items.Length - 1);
            return combo;
        }

        private static string[] _TimeHours()
        {
            var hours = new string[24];
            // D2 pads single digits, so 4 becomes "04", the form used in the stored HH:mm time.
            for (int i = 0; i < 24; i++) hours[i] = i.ToString("D2");
            return hours;
        }

        private void SaveAndClose()
        {
            // With no selection, each part falls back to "00".
            var hour = (_hour.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "00";
            var min = (_minute.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "00";
            // Smart Reset uses an idle threshold rather than a clock time.
            // The time fields are hidden in this mode so force a placeholder
            // value.
            if (_action.SelectedIndex == 1)
            {
                hour = "00";
                min = "00";
            }
            var dayIndex = _day.SelectedIndex;
            var actionIndex = _action.SelectedIndex;
            var actionKind = actionIndex switch
            {
                0 => "reset",
                1 => "smart_reset",
                2 => "restart",
                3 => "shutdown",
                4 => "power_on",
                _ => "reset"
            };
            // Parse the idle threshold for smart_reset rules; default 15.
            int idleThreshold = 0;
            if (actionKind == "smart_reset")
            {
                // "30" stays 30, while "", "abc" or "0" becomes 15. Every other action stores 0.
                if (!int.TryParse(_idleThreshold.Text, out idleThreshold) || idleThreshold < 1) idleThreshold = 15;
            }
            Result = new ControlPanelWindow.ScheduleItem
            {
                Time = $"{hour}:{min}",
                DayOfWeek = dayIndex == 0 ? -1 : dayIndex - 1,
                Action = actionKind,
                IsActive = _active.IsChecked ?? true,
                IdleThresholdMinutes = idleThreshold
            };
            DialogResult = true;
            Close();
        }
    }
}
