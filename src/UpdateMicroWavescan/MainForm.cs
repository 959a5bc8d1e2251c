using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Common.Driver;
using UpdateMicroWavescan.Firmware;
using UpdateMicroWavescan.MicroWaveScan;

namespace UpdateMicroWavescan
{
    /// <summary>
    /// The main window: the messages, the instruments found, Search and Update, a status line and
    /// a progress bar.
    /// </summary>
    public class MainForm : Form
    {
        private readonly ListBox messages = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly ListBox instruments = new ListBox { Dock = DockStyle.Top, Height = 90, Font = new Font(FontFamily.GenericMonospace, 9) };
        private readonly Button search = new Button { Text = "Search" };
        private readonly Button update = new Button { Text = "Update" };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 20 };
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom };
        private List<DeviceInfo> devices = new List<DeviceInfo>();

        public MainForm()
        {
            Text = "Update micro wave-scan";
            ClientSize = new Size(720, 440);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            buttons.Controls.AddRange(new Control[] { search, update });
            Controls.AddRange(new Control[] { messages, instruments, buttons, progress, status });
            search.Click += delegate { ListInstruments(); };
            update.Click += delegate { StartUpdate(); };
            // The loading waits until the window is shown so that its messages appear. Firmware
            // comes first, then the instrument list.
            Shown += delegate
            {
                LoadFirmware();
                ListInstruments();
            };
        }

        private void AddMessage(string text)
        {
            messages.Items.Add(text);
            messages.TopIndex = messages.Items.Count - 1;
        }

        private void LoadFirmware()
        {
            string error = FirmwareModule.LoadFirmwares();
            // A null error means the load worked, so the firmware version is shown instead.
            AddMessage(error ?? "Controller firmware " + FirmwareModule.FirmwareMicroCont.GetVersion());
        }

        private void ListInstruments()
        {
            Cursor = Cursors.WaitCursor;
            // ListDevices blocks the UI thread, and the wait cursor covers that time.
            string error = Communication.ListDevices(out devices);
            Cursor = Cursors.Default;
            if (error != null)
                AddMessage(error);
            instruments.Items.Clear();
            // If ListDevices leaves the list null, the box is just left empty.
            foreach (DeviceInfo info in devices ?? new List<DeviceInfo>())
                instruments.Items.Add(info.GetText2());
            if (instruments.Items.Count > 0)
                instruments.SelectedIndex = 0;
        }

        private void StartUpdate()
        {
            if (instruments.SelectedIndex < 0)
                return;
            // The box is filled in the order of devices, so its index picks the same entry.
            DeviceInfo info = devices[instruments.SelectedIndex];
            MicroWavescan microWavescan = new MicroWavescan(info);
            if (microWavescan.HasError)
            {
                AddMessage("Error: Device with Id " + info.SerialNr + " not found.");
                return;
            }
            // Both buttons stay disabled until UpdateEnded, so no search or second update starts
            // during an update.
            search.Enabled = update.Enabled = false;
            // These events are raised on the worker thread. Invoke runs each one on the UI thread
            // and holds the worker until it is done.
            microWavescan.StatusChanged += text => Invoke((MethodInvoker)delegate { status.Text = text; });
            microWavescan.InfoChanged += text => Invoke((MethodInvoker)delegate { AddMessage(text); });
            microWavescan.ProgressChanged += (kind, value) => Invoke((MethodInvoker)delegate
            {
                // Kind -1 sets the maximum (at least 1) and 0 sets the position, clamped to the
                // maximum: 250 of 200 shows 200. Kind -2 fills the bar, and other kinds do
                // nothing.
                if (kind == -1)
                    progress.Maximum = Math.Max(1, value);
                else if (kind == 0)
                    progress.Value = Math.Min(value, progress.Maximum);
                else if (kind == -2)
                    progress.Value = progress.Maximum;
            });
            microWavescan.UpdateEnded += () => Invoke((MethodInvoker)delegate
            {
                search.Enabled = update.Enabled = true;
                AddMessage(microWavescan.HasError ? "Update ended with errors." : "Update finished.");
            });
            // As a background thread, the update does not keep the process alive after the window
            // closes.
            new Thread(microWavescan.Startupdate) { IsBackground = true }.Start();
        }
    }
}
