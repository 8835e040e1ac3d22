/*
 * Shows EBSDiscovery's base station table in a details list. Discovery starts when the window is
 * first shown. A two-second UI timer then rebuilds the list from a snapshot of the table. Closing
 * stops the timer before discovery is stopped and disposed.
 */
namespace EBS50_Factory_Test {
    using System;
    using System.Linq;
    using System.Windows.Forms;
    using Mivanix.EslControl;

    /// <summary>
    /// Lists the base stations in EBSDiscovery's table, refreshed every few seconds while the
    /// discovery runs.
    /// </summary>
    public class MainForm : Form {
        private ListView StationList;
        private Timer RefreshTimer;

        public MainForm() {
            InitializeComponent();
        }

        private void InitializeComponent() {
            StationList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
            string[] columns = { "Name", "Serial", "Variant", "MAC", "IP", "Port", "LAN", "PAN", "Channel", "Version", "Last seen" };
            int[] widths = { 110, 70, 70, 110, 90, 50, 50, 50, 60, 90, 80 };
            for (int i = 0; i < columns.Length; i++)
                StationList.Columns.Add(columns[i], widths[i]);
            RefreshTimer = new Timer { Interval = 2000 };
            RefreshTimer.Tick += (sender, e) => RefreshList();
            Controls.Add(StationList);
            ClientSize = new System.Drawing.Size(840, 240);
            Text = "EBS50 Factory Test";
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            EBSDiscovery.Start();
            // The timer starts after discovery, so its first tick, two seconds later, reads a
            // table that is already being filled.
            RefreshTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Stopped first, so that no tick reads the table after discovery is disposed.
            RefreshTimer.Stop();
            EBSDiscovery.Stop();
            EBSDiscovery.Dispose();
            base.OnFormClosed(e);
        }

        private void RefreshList() {
            BasestationInfo[] stations;
            // The values are copied under a lock on the table, so the list is filled outside that
            // lock.
            lock (EBSDiscovery.DiscoveredList) {
                stations = EBSDiscovery.DiscoveredList.Values.ToArray();
            }
            StationList.BeginUpdate();
            StationList.Items.Clear();
            foreach (BasestationInfo station in stations) {
                StationList.Items.Add(new ListViewItem(new[] {
                    station.Name, station.Serial, station.Variant.ToString(), station.MAC.ToString(),
                    station.IpAddress.ToString(), station.Port.ToString(), station.LanId, station.PanId,
                    station.Channel.ToString(), station.Version, station.LastPoll.ToString("T") }));
            }
            StationList.EndUpdate();
        }
    }
}
