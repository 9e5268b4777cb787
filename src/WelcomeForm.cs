using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemotePcCompanion {
/// <summary>
/// Main pairing window. Hiding rather than closing keeps the same instance and its QR state alive
/// until AllowClose is set at shutdown.
/// </summary>
public sealed class WelcomeForm : Form {
  private readonly Label status, code, network;
  private readonly CheckBox startup;
  private readonly TextBox fingerprint;
  private readonly PictureBox qrImage;
  private readonly ComboBox qrAddress;
  private readonly Label qrHint;
  private string desktopId;
  private int commandPort;
  private string currentCode;
  public bool AllowClose;
  /// <summary>
  /// The four actions are supplied by the tray owner, so buttons here only forward clicks and hold
  /// no server logic.
  /// </summary>
  public WelcomeForm(Action hide, Action rotate, Action phones, Action toggleStartup) {
    Text = "LappyConnect | Desktop companion";
    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Font = new Font("Segoe UI", 10);
    AutoScaleMode = AutoScaleMode.Dpi;
    BackColor = Color.FromArgb(242, 245, 251);
    ForeColor = Color.FromArgb(27, 37, 59);
    ClientSize = new Size(660, 780);
    MinimumSize = new Size(540, 480);
    StartPosition = FormStartPosition.CenterScreen;
    var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24) };
    var page = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
    page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    scroll.Controls.Add(page);
    Controls.Add(scroll);
    // Scroll back to y = 0 so the
    // title + QR panel are visible on first show.
    Shown += (_, __) => {
      scroll.AutoScrollPosition = Point.Empty;
    };
    Add(page, Heading("LAPPYCONNECT  /  DESKTOP COMPANION", 10, Color.RoyalBlue));
    Add(page, Heading("Your phone. Your workspace.", 25, ForeColor));
    Add(page, Copy("Connect once. Control your computer from your phone."));
    var card = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, BackColor = Color.FromArgb(31, 49, 91), Padding = new Padding(20), Margin = new Padding(0, 14, 0, 18) };
    card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    status = Heading("Ready to connect", 12, Color.FromArgb(156, 230, 204)); Add(card, status);
    Add(card, Heading(Environment.MachineName, 22, Color.White));
    Add(card, Heading("SCAN WITH YOUR PHONE", 12, Color.White));
    qrImage = new PictureBox { SizeMode = PictureBoxSizeMode.AutoSize, BackColor = Color.White, Margin = new Padding(0, 0, 0, 12) }; Add(card, qrImage);
    qrAddress = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill }; qrAddress.SelectedIndexChanged += (_, __) => RefreshQr(); Add(card, qrAddress);
    qrHint = Heading("Phone app > Connect desktop > Scan to connect", 10, Color.White); Add(card, qrHint);
    var manual = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Visible = false };
    manual.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    Add(card, MakeButton("Security details", () => { manual.Visible = !manual.Visible; }, false));
    Add(card, manual);
    Add(manual, Heading("YOUR PAIRING CODE", 9, Color.LightSteelBlue));
    code = Heading("------", 32, Color.White);
    Add(manual, code);
    Add(manual, Heading("SECURITY FINGERPRINT · SHA-256", 9, Color.LightSteelBlue));
    fingerprint = new TextBox { ReadOnly = true, Multiline = true, Height = 64, Dock = DockStyle.Fill, Font = new Font("Consolas", 11), BackColor = Color.FromArgb(31, 49, 91), ForeColor = Color.White, BorderStyle = BorderStyle.None };
    Add(manual, fingerprint);
    Add(card, Heading("Keep this QR private. It grants pairing access to this PC.", 10, Color.White));
    Add(page, card);
    Add(page, Heading("Connect in three simple steps", 16, ForeColor));
    Add(page, Copy("1   Join the same Wi-Fi\n     Use a trusted private network on both devices."));
    Add(page, Copy("2   Open LappyConnect on your phone\n     Tap Connect desktop and select " + Environment.MachineName + "."));
    Add(page, Copy("3   Scan and connect automatically\n     Tap Scan your PC on your phone and scan this QR.\n     Your controls open after verification. No typing or confirmation needed."));
    network = Copy(""); network.BackColor = Color.White; network.Padding = new Padding(12); Add(page, network);
    startup = new CheckBox { AutoSize = true, Text = "Start with Windows (optional)", Margin = new Padding(0, 6, 0, 10) }; startup.Click += (_, __) => toggleStartup(); Add(page, startup);
    var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
    // Primary action: put the window away but keep the companion running in
    // the tray.
    row.Controls.Add(MakeButton("Keep running in tray", hide, true));
    row.Controls.Add(MakeButton("Trusted phones", phones, false));
    row.Controls.Add(MakeButton("New pairing code", rotate, false));
    Add(page, row);
    Add(page, Copy("Closing this window keeps the companion running. Find its icon near the Windows clock (or under ^). Right-click it and choose Exit to stop."));
    var safety = Copy("ENCRYPTED LAN PREVIEW · TLS protects pairing and commands. Verify the fingerprint directly on this PC. Discovery is not authenticated. Internet access is not supported; do not port-forward.");
    safety.ForeColor = Color.FromArgb(133, 74, 26); Add(page, safety);
    // Only a user close is turned into a hide; Windows shutdown or an AllowClose exit still closes
    // the form.
    FormClosing += (sender, e) => { if (!AllowClose && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; hide(); } };
  }
  private static Label Heading(string text, float size, Color color) { return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, Font = new Font("Segoe UI", size, FontStyle.Bold), ForeColor = color, Margin = new Padding(0, 0, 0, 8) }; }
  private static Label Copy(string text) { return new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 12) }; }
  private static void Add(TableLayoutPanel layout, Control control) { layout.Controls.Add(control, 0, layout.RowCount++); }
  private static Button MakeButton(string text, Action action, bool primary) {
    var button = new Button { Text = text, AutoSize = true, Padding = new Padding(10, 8, 10, 8), FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.RoyalBlue : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(31, 49, 91), Margin = new Padding(0, 0, 8, 8), Cursor = Cursors.Hand };
    button.FlatAppearance.BorderSize = 0; button.Click += (_, __) => action(); return button;
  }
  public void RefreshDetails(string pairingCode, int port, int discoveryPort, bool startWithWindows, string securityFingerprint = "", string identity = "") {
    desktopId = identity;
    commandPort = port; currentCode = pairingCode;
    // Assumes the pairing code has at least three characters; a shorter code throws. A six-digit
    // code "123456" shows as "123 456".
    code.Text = pairingCode.Substring(0, 3) + " " + pairingCode.Substring(3);
    fingerprint.Text = securityFingerprint;
    startup.Checked = startWithWindows;
    var info = "";
    // Captured before the list is cleared so the user's chosen address survives a refresh when it
    // is still present.
    string qrSelection = qrAddress.SelectedItem as string;
    qrAddress.Items.Clear();
    foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
      if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
      foreach (UnicastIPAddressInformation uip in nic.GetIPProperties().UnicastAddresses) {
        if (uip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
        // Every up, non-loopback IPv4 address is listed as a manual address, including public
        // ones, but only private ranges reach the QR list.
        info += uip.Address + ":" + port + "   ";
        byte[] b = uip.Address.GetAddressBytes();
        if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)) {
          qrAddress.Items.Add(uip.Address.ToString());
        }
      }
    }
    // Setting SelectedItem or SelectedIndex fires SelectedIndexChanged, which already renders the
    // QR; the explicit call below covers the case where nothing changed.
    if (qrSelection != null && qrAddress.Items.Contains(qrSelection)) qrAddress.SelectedItem = qrSelection;
    else if (qrAddress.Items.Count > 0) qrAddress.SelectedIndex = 0;
    RefreshQr();
    network.Text = "PC not appearing?\nAllow the companion on Private networks in Windows Firewall.\n\nManual addresses: " + (info.Length == 0 ? "Connect your PC to Wi-Fi first." : info) + "\nDiscovery: UDP " + discoveryPort;
  }
  private void RefreshQr() {
    // The old bitmap is detached before disposal so the PictureBox never paints a disposed image.
    var old = qrImage.Image; qrImage.Image = null;
    if (old != null) old.Dispose();
    // A QR is drawn only with a private address, a desktop id and a 64-character fingerprint,
    // which matches the hex length of a SHA-256 digest.
    if (qrAddress.SelectedItem == null || string.IsNullOrEmpty(desktopId) || fingerprint.Text.Length != 64) {
      qrHint.Text = "Connect the PC to private Wi-Fi to display a QR code."; return;
    }
    qrHint.Text = "Phone app > Connect desktop > Scan your PC\nMultiple addresses? Select the one used by your Wi-Fi.";
    qrImage.Image = PairingQr.Render(PairingQr.Payload(qrAddress.SelectedItem.ToString(), commandPort, desktopId, Environment.MachineName, fingerprint.Text, currentCode));
  }
  /// <summary>
  /// The PictureBox does not own its image, so the last QR bitmap is released here.
  /// </summary>
  protected override void Dispose(bool disposing) {
    if (disposing && qrImage != null && qrImage.Image != null) { qrImage.Image.Dispose(); qrImage.Image = null; }
    base.Dispose(disposing);
  }
  public void SetStatus(string value) {
    // Any "Connected:" status is replaced by a fixed phrase; other statuses are shown as they
    // arrive.
    status.Text = value.StartsWith("Connected:", StringComparison.Ordinal) ? "Connected · Your phone is ready" : value;
  }
}
}
