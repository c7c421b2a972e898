/*
 * Shows the recorder's main window: the address to enter in VelneRia, any server start error, the
 * recordings folder, the wake and startup options, and a list of recordings with Stop, Show and
 * Delete actions. Settings are read from and written to RecorderSettings, and user actions go to
 * RecordingManager.Shared, whose Changed event triggers a coalesced list refresh posted to the UI
 * thread. RefreshAll redraws every part from current state and runs at construction, on handle
 * creation and after a folder change; RefreshWake also runs each time the window is activated.
 * List rows and the _shown snapshot share indices, which is how Selected maps a row back to a
 * Recording. A close by the user only hides the window unless AllowClose is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DalleRia
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Hidden from the designer and its serialization. When true, OnFormClosing lets a user
        /// close go ahead instead of only hiding the window.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public bool AllowClose { get; set; }

        private readonly Label _addressLabel = new()
            { AutoSize = true, Font = new Font("Consolas", 14F, FontStyle.Bold) };
        private readonly Label _serverStatus = new() { AutoSize = true, ForeColor = Color.Firebrick };
        private readonly Label _folderLabel = new()
            { AutoSize = true, ForeColor = SystemColors.GrayText, AutoEllipsis = true };
        private readonly CheckBox _wakeCheck = new() { Text = "Wake the PC for recordings", AutoSize = true };
        private readonly Label _wakeStatus = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
        private readonly LinkLabel _powerLink = new() { Text = "Power settings", AutoSize = true };
        private readonly CheckBox _startupCheck = new() { Text = "Start with Windows", AutoSize = true };

        private readonly ListView _list = new()
            { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
        private readonly Button _stopButton = new() { Text = "Stop", AutoSize = true };
        private readonly Button _revealButton = new() { Text = "Show in Explorer", AutoSize = true };
        private readonly Button _deleteButton = new() { Text = "Delete", AutoSize = true };

        /// <summary>
        /// Snapshot behind the list view: row i of _list shows _shown[i], so both must be replaced
        /// together, as RefreshList does.
        /// </summary>
        private List<Recording> _shown = new();

        public MainForm()
        {
            Text = "VelneRia Recorder";
            Icon = TrayIcons.WindowIcon;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 600);
            MinimumSize = new Size(760, 440);
            Font = new Font("Segoe UI", 9.75F);
            BuildInterface();

            // Changed may fire in bursts; QueueRefresh folds them into a single refresh posted
            // with BeginInvoke.
            RecordingManager.Shared.Changed += QueueRefresh;
            // Re-reading the wake status on activation picks up power plan changes made while the
            // window was in the background, such as through the Power settings link.
            Activated += (_, _) => RefreshWake();
            RefreshAll();
        }

        private void BuildInterface()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16), AutoSize = false
            };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Address
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Server status
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Folder
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Wake
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Startup
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Caption
            // The list row takes all height left over by the auto-sized rows, so it is the only
            // row that grows with the window.
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // List
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // Actions

            var copy = new Button { Text = "Copy", AutoSize = true };
            copy.Click += (_, _) => Clipboard.SetText(RecorderSettings.LocalAddress);
            panel.RowCount = 8;
            panel.Controls.Add(Row(Caption("In VelneRia, go to Settings › Recording Server and enter:"), _addressLabel, copy), 0, 0);
            panel.Controls.Add(_serverStatus, 0, 1);

            var change = new Button { Text = "Change…", AutoSize = true };
            change.Click += (_, _) => ChooseFolder();
            var open = new Button { Text = "Open", AutoSize = true };
            open.Click += (_, _) =>
            {
                // The folder is created first, so Explorer is always given an existing folder to
                // open.
                Directory.CreateDirectory(RecorderSettings.RecordingsFolder);
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{RecorderSettings.RecordingsFolder}\"")
                    { UseShellExecute = true });
            };
            panel.Controls.Add(Row(Caption("Recordings folder:"), _folderLabel, change, open), 0, 2);

            _wakeCheck.CheckedChanged += (_, _) =>
            {
                // RefreshWake sets Checked from the setting, which raises this event again;
                // returning when the two already match keeps that programmatic update from
                // rewriting the setting and notifying the manager a second time.
                if (_wakeCheck.Checked == RecorderSettings.WakeEnabled) return;
                RecorderSettings.WakeEnabled = _wakeCheck.Checked;
                RecordingManager.Shared.WakeSettingsDidChange();
                RefreshWake();
            };
            // Opens the Power Options control panel through control.exe.
            _powerLink.LinkClicked += (_, _) => Process.Start(
                new ProcessStartInfo("control.exe", "powercfg.cpl,,3") { UseShellExecute = true });
            panel.Controls.Add(Row(_wakeCheck, _wakeStatus, _powerLink), 0, 3);

            _startupCheck.CheckedChanged += (_, _) =>
            {
                // Same guard as the wake checkbox: RefreshAll assigns Checked from the setting,
                // and that assignment must not write the setting back.
                if (_startupCheck.Checked == RecorderSettings.StartWithWindows) return;
                RecorderSettings.StartWithWindows = _startupCheck.Checked;
            };
            panel.Controls.Add(Row(_startupCheck), 0, 4);

            var recordings = new Label
            {
                Text = "Recordings", AutoSize = true,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Margin = new Padding(0, 12, 0, 4)
            };
            panel.Controls.Add(recordings, 0, 5);

            _list.Columns.Add("Programme", 260);
            _list.Columns.Add("Channel", 150);
            _list.Columns.Add("Time", 190);
            _list.Columns.Add("Status", 230);
            _list.Columns.Add("Size", 80, HorizontalAlignment.Right);
            _list.SelectedIndexChanged += (_, _) => UpdateButtons();
            _list.DoubleClick += (_, _) => RevealSelected();
            panel.Controls.Add(_list, 0, 6);

            // Acts only when a recording is selected; UpdateButtons labels this button Cancel for
            // pending recordings and enables it only for pending or running ones.
            _stopButton.Click += (_, _) => { if (Selected is { } s) RecordingManager.Shared.Stop(s.Id); };
            _revealButton.Click += (_, _) => RevealSelected();
            _deleteButton.Click += (_, _) => DeleteSelected();
            // The hint shares the action row with the buttons.
            var hint = Caption("Schedule recordings in VelneRia: hold OK (or press and hold) on a programme in the TV guide.");
            hint.ForeColor = SystemColors.GrayText;
            panel.Controls.Add(Row(_stopButton, _revealButton, _deleteButton, hint), 0, 7);

            Controls.Add(panel);
        }

        private static Label Caption(string text) => new()
        {
            Text = text, AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 8, 6)
        };

        /// <summary>
        /// Lays the controls out left to right on one line without wrapping, sized to their
        /// content. Labels get a left-only anchor, which in a flow row centres them vertically
        /// against the taller buttons.
        /// </summary>
        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                Margin = new Padding(0, 2, 0, 2)
            };
            foreach (var control in controls)
            {
                if (control is Label label) label.Anchor = AnchorStyles.Left;
                row.Controls.Add(control);
            }

            return row;
        }

        private bool _refreshQueued;

        private void QueueRefresh()
        {
            // While a refresh is queued, further calls do nothing; the flag is cleared inside the
            // posted callback just before the list is rebuilt. Calls made before the handle exists
            // or after disposal are dropped, because BeginInvoke needs a live handle, and
            // OnHandleCreated then refreshes everything anyway.
            if (_refreshQueued || IsDisposed || !IsHandleCreated) return;
            _refreshQueued = true;
            BeginInvoke(() => { _refreshQueued = false; RefreshList(); });
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Covers any Changed events that QueueRefresh dropped before the handle existed.
            RefreshAll();
        }

        private void RefreshAll()
        {
            _addressLabel.Text = RecorderSettings.LocalAddress;
            // StartError is null when the server started, and the label is shown only when there
            // is text.
            _serverStatus.Text = RecordingServer.Shared.StartError ?? "";
            _serverStatus.Visible = _serverStatus.Text.Length > 0;
            _folderLabel.Text = RecorderSettings.RecordingsFolder;
            _startupCheck.Checked = RecorderSettings.StartWithWindows;
            RefreshWake();
            RefreshList();
        }

        /// <summary>
        /// Syncs the checkbox with the setting and explains its effect. When waking is off, a fixed
        /// grey text is shown. When it is on, the text and colour follow the system wake timer
        /// setting: orange where waking will not always happen, and a plain On for any value not
        /// listed.
        /// </summary>
        private void RefreshWake()
        {
            _wakeCheck.Checked = RecorderSettings.WakeEnabled;
            if (!RecorderSettings.WakeEnabled)
            {
                _wakeStatus.Text = "Off. The PC stays awake while a recording is scheduled.";
                _wakeStatus.ForeColor = SystemColors.GrayText;
                return;
            }

            switch (WakeTimers.WakeTimersAllowed())
            {
                case WakeTimers.WakeTimerSetting.Allowed:
                    _wakeStatus.Text = "On. The PC may sleep; it wakes a minute before each recording.";
                    _wakeStatus.ForeColor = SystemColors.GrayText;
                    break;
                case WakeTimers.WakeTimerSetting.OnlyOnPower:
                    _wakeStatus.Text = "On, but only when plugged in (\"Allow wake timers\" is off on battery).";
                    _wakeStatus.ForeColor = Color.DarkOrange;
                    break;
                case WakeTimers.WakeTimerSetting.Blocked:
                    _wakeStatus.Text = "Blocked: turn on \"Allow wake timers\" in the power settings.";
                    _wakeStatus.ForeColor = Color.DarkOrange;
                    break;
                default:
                    _wakeStatus.Text = "On.";
                    _wakeStatus.ForeColor = SystemColors.GrayText;
                    break;
            }
        }

        /// <summary>
        /// The first selected row mapped into _shown, or null when nothing is selected or the index
        /// lies beyond the snapshot.
        /// </summary>
        private Recording? Selected =>
            _list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _shown.Count
                ? _shown[_list.SelectedIndices[0]] : null;

        private void RefreshList()
        {
            // Remembered by Id, because the new snapshot may order or contain recordings
            // differently; after the rebuild the same recording is selected again if it is still
            // present.
            var selectedId = Selected?.Id;
            _shown = RecordingManager.Shared.Snapshot();
            // Rows are rebuilt between BeginUpdate and EndUpdate, so the list repaints once rather
            // than for every row.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var recording in _shown)
            {
                var (status, color) = StatusText(recording);
                // Without this, the per-column colours set below would be overridden by the item's
                // own style.
                var item = new ListViewItem(recording.Title) { UseItemStyleForSubItems = false };
                item.SubItems.Add(recording.ChannelName).ForeColor = SystemColors.GrayText;
                item.SubItems.Add(TimeText(recording)).ForeColor = SystemColors.GrayText;
                item.SubItems.Add(status).ForeColor = color;
                // The size stays blank until at least one byte has been written.
                item.SubItems.Add(recording.Bytes > 0 ? FormatBytes(recording.Bytes) : "")
                    .ForeColor = SystemColors.GrayText;
                // Shows the error message on hover, or no tooltip when there is none.
                item.ToolTipText = recording.ErrorMessage ?? "";
                _list.Items.Add(item);
            }

            _list.ShowItemToolTips = true;
            if (selectedId is { } id)
            {
                var index = _shown.FindIndex(r => r.Id == id);
                if (index >= 0) _list.Items[index].Selected = true;
            }

            _list.EndUpdate();
            // The selection may have moved or vanished, so the button states are recomputed.
            UpdateButtons();
        }

        private static string TimeText(Recording recording)
        {
            // Uses the programme times, converted to local time. A start falling on today's date
            // reads Today; other days use the abbreviated weekday, day and abbreviated month.
            // Times use the current culture's short time format.
            var start = recording.ProgramStart.LocalDateTime;
            var end = recording.ProgramEnd.LocalDateTime;
            var day = start.Date == DateTime.Today ? "Today" : start.ToString("ddd d MMM");
            return $"{day} {start:t} – {end:t}";
        }

        /// <summary>
        /// A running recording shows EndDate rather than ProgramEnd. The last arm covers Failed and
        /// any unlisted value, adding the error message, or "unknown error" when there is none.
        /// </summary>
        private static (string Text, Color Color) StatusText(Recording recording) =>
            recording.Status switch
            {
                RecordingStatus.Scheduled => ("Scheduled", SystemColors.GrayText),
                RecordingStatus.Waiting => ("Waiting for a free provider connection", Color.DarkOrange),
                RecordingStatus.Recording => ($"● Recording until {recording.EndDate.LocalDateTime:t}", Color.Firebrick),
                RecordingStatus.Finished => ("Finished", SystemColors.ControlText),
                RecordingStatus.Stopped => ("Stopped early", SystemColors.ControlText),
                RecordingStatus.Interrupted => ("Interrupted", Color.DarkOrange),
                _ => ("Failed: " + (recording.ErrorMessage ?? "unknown error"), Color.DarkOrange)
            };

        /// <summary>
        /// Divides in decimal steps of 1000 and stops at TB. Example: 1,500,000 becomes 1500 in KB
        /// and then 1.5 in MB, giving "1.5 MB". A value of 999 never enters the loop and is printed
        /// exactly as "999 bytes".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            while (value >= 1000 && unit < units.Length - 1) { value /= 1000; unit++; }
            return unit == 0 ? $"{bytes} bytes" : $"{value:0.0} {units[unit]}";
        }

        private void UpdateButtons()
        {
            var selected = Selected;
            // Pending recordings have not started yet, so the action reads Cancel; finished or
            // failed ones leave Stop disabled.
            _stopButton.Text = selected?.IsPending == true ? "Cancel" : "Stop";
            _stopButton.Enabled = selected != null
                && (selected.IsPending || selected.Status == RecordingStatus.Recording);
            _revealButton.Enabled = selected?.IsPlayable ?? false;
            _deleteButton.Enabled = selected != null;
        }

        private void RevealSelected()
        {
            if (Selected is not { } recording) return;
            var path = RecordingManager.Shared.FilePath(recording);
            // A recording with no file on disk makes Show and double-click do nothing; /select
            // opens the folder with the file highlighted.
            if (!File.Exists(path)) return;
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                { UseShellExecute = true });
        }

        private void DeleteSelected()
        {
            if (Selected is not { } recording) return;
            // Cancel is the default button, so pressing Enter does not delete.
            var answer = MessageBox.Show(this,
                $"Delete “{recording.Title}”?\n\nThe recording is removed from this PC and from VelneRia.",
                "VelneRia Recorder", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.OK) RecordingManager.Shared.Delete(recording.Id);
        }

        private void ChooseFolder()
        {
            // The folder is left unchanged while ActiveCount is above zero.
            if (RecordingManager.Shared.ActiveCount > 0)
            {
                MessageBox.Show(this,
                    "Stop the running recordings first. The folder cannot change while recording.",
                    "VelneRia Recorder", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose where VelneRia Recorder saves recordings",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                InitialDirectory = RecorderSettings.RecordingsFolder
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The manager is told after the setting changes, and RefreshAll then shows the new
            // path.
            RecorderSettings.RecordingsFolder = dialog.SelectedPath;
            RecordingManager.Shared.FolderDidChange();
            RefreshAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close, such as the title bar button, is cancelled and turned into Hide
            // while AllowClose is false; closes for any other reason go ahead.
            if (!AllowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            base.OnFormClosing(e);
        }
    }
}
