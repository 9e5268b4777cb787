using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Net;
using System.Threading;
namespace RemotePcCompanion {
static class Program {
[STAThread] static void Main(string[] args) {
  // A named mutex in the session-local namespace lets only one tray instance run per user session;
  // the mutex is held until Main returns.
  bool created; using (var onlyInstance = new Mutex(true, @"Local\RemotePcCompanion.Tray", out created)) {
    if (!created) { MessageBox.Show("LappyConnect Companion is already running. Look in the system tray."); return; }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    // The Run key entry passes --startup, so a login start stays quiet in the tray instead of
    // opening the window.
    bool startedFromWindows = Array.IndexOf(args, "--startup") >= 0;
    try { using (var app = new TrayContext(null, 3000, 3001, !startedFromWindows)) { Application.Run(app); } }
    catch (Exception ex) { MessageBox.Show("Could not start LappyConnect Companion.\n\n" + ex.Message + "\n\nClose the old PowerShell server if port 3000 or 3001 is already in use.", "LappyConnect Companion", MessageBoxButtons.OK, MessageBoxIcon.Error); }
  }
}
}
public sealed class TrayContext : ApplicationContext {
  private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
  private const string RunName = "RemotePcCompanion";
  private readonly NotifyIcon tray;
  private readonly DeviceStore store;
  private readonly CompanionServer server;
  private bool stopped;
  private WelcomeForm welcome;
  private bool choosingFile;
  private readonly Form dispatcher = new Form();
  private readonly ToolStripMenuItem status = new ToolStripMenuItem("Starting...");
  private readonly ToolStripMenuItem startup = new ToolStripMenuItem("Start with Windows");
  public TrayContext(string stateDirectory = null, int port = 3000, int discoveryPort = 3001, bool notify = true) {
    // Reading Handle forces the hidden form's window to be created on the UI thread, so
    // BeginInvoke from server threads works before anything is shown.
    _ = dispatcher.Handle;
    store = new DeviceStore(stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunName));
    server = new CompanionServer(
      store,
      WindowsInput.Execute,
      IPAddress.Any,
      null,
      ChooseFileForPhone);
    var menu = new ContextMenuStrip(); status.Enabled = false; menu.Items.Add(status);
    menu.Items.Add("Show pairing details", null, (_, __) => ShowDetails());
    menu.Items.Add("Trusted phones...", null, (_, __) => ShowPhones());
    menu.Items.Add("Disconnect phone", null, (_, __) => server.Disconnect());
    menu.Items.Add(new ToolStripSeparator());
    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) startup.Checked = key != null && key.GetValue(RunName) != null;
    startup.Click += (_, __) => ToggleStartup(); menu.Items.Add(startup);
    menu.Items.Add("Rotate pairing code", null, (_, __) => { server.RotatePairingCode(); ShowDetails(); });
    menu.Items.Add("Exit", null, (_, __) => ExitThread());
    tray = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application, Text = "LappyConnect Companion", ContextMenuStrip = menu, Visible = false };
    tray.DoubleClick += (_, __) => ShowDetails();
    // Server events arrive on other threads and are marshalled to the UI thread; stopped is
    // checked again inside because shutdown can happen between posting and running.
    server.StatusChanged += (text) => {
      if (stopped || dispatcher.IsDisposed) { return; }
      try {
        dispatcher.BeginInvoke((Action)(() => {
          if (stopped) { return; }
          status.Text = text;
          if (welcome != null) {
            welcome.SetStatus(text);
            // Status changes may follow a code rotation or network change, so the open window
            // reloads all details, not only the status line.
            welcome.RefreshDetails(server.PairingCode, server.Port, server.DiscoveryPort, startup.Checked, server.CertificateFingerprint, store.DesktopId);
          }
        }));
      } catch (InvalidOperationException) {
        // The tray form can be disposed at the instant Windows finishes
        // accepting a command. Ignore that rare lifecycle race.
      }
    };
    // On start failure everything already created is released before rethrowing, since ExitThread
    // and Dispose will never run for this context.
    try { server.Start(port, discoveryPort); } catch { server.Dispose(); tray.Dispose(); dispatcher.Dispose(); throw; }
    // The tray icon becomes visible only after the server has started, so a failed start leaves no
    // icon behind.
    tray.Visible = true;
    if (notify) ShowDetails();
  }
  private void ShowDetails() {
    // Created lazily and reused; the hide action refers to the welcome field, which is assigned by
    // the time any button can be clicked.
    if (welcome == null) welcome = new WelcomeForm(
      () => { welcome.Hide(); tray.ShowBalloonTip(4000, "LappyConnect is still running", "Find me near the Windows clock. Double-click to reopen; right-click > Exit to stop.", ToolTipIcon.Info); },
      () => { server.RotatePairingCode(); ShowDetails(); }, ShowPhones, ToggleStartup);
    welcome.RefreshDetails(server.PairingCode, server.Port, server.DiscoveryPort, startup.Checked, server.CertificateFingerprint, store.DesktopId);
    welcome.Show(); welcome.WindowState = FormWindowState.Normal; welcome.Activate();
  }
  /// <summary>
  /// The server gets exactly one callback per request: null when stopping or when another dialog is
  /// already open, otherwise the chosen path or null on cancel.
  /// </summary>
  private void ChooseFileForPhone(Action<string> selected) {
    dispatcher.BeginInvoke((Action)(() => {
      // choosingFile blocks a second dialog from a nested message loop while ShowDialog is
      // running.
      if (stopped || choosingFile) {
        selected(null);
        return;
      }
      choosingFile = true;
      string path = null;
      try {
        using (var dialog = new OpenFileDialog {
          Title = "LappyConnect — choose a file to send to your connected phone",
          Multiselect = false,
          CheckFileExists = true,
          RestoreDirectory = true
        }) {
          if (dialog.ShowDialog() == DialogResult.OK) path = dialog.FileName;
        }
      } finally {
        choosingFile = false;
        selected(path);
      }
    }));
  }
  private void ShowPhones() {
    using (var form = new Form { Text = "Trusted phones", ClientSize = new Size(580, 300), StartPosition = FormStartPosition.CenterScreen }) {
      var list = new ListBox { Dock = DockStyle.Fill }; var revoke = new Button { Text = "Revoke selected phone", Dock = DockStyle.Bottom, Height = 42 };
      Action refresh = () => { list.Items.Clear(); foreach (TrustedPhone device in store.List()) list.Items.Add(device.clientId); };
      // After a revoke the current session is dropped as well, so a revoked phone cannot keep its
      // live connection.
      revoke.Click += (_, __) => { if (list.SelectedItem == null) return; string id = list.SelectedItem.ToString(); if (MessageBox.Show("Revoke access for this phone? It must pair again.", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes) return; try { store.Revoke(id); server.Disconnect(); refresh(); } catch (Exception ex) { MessageBox.Show(ex.Message, "Could not revoke device"); } };
      refresh(); form.Controls.Add(list); form.Controls.Add(revoke); form.ShowDialog();
    }
  }
  private void ToggleStartup() {
    try {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
        if (startup.Checked) key.DeleteValue(RunName, false); else key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" --startup");
      // The check mark flips only when the registry write succeeded.
      startup.Checked = !startup.Checked;
    } catch (Exception ex) { MessageBox.Show(ex.Message, "Could not change startup setting"); }
    if (welcome != null) welcome.RefreshDetails(server.PairingCode, server.Port, server.DiscoveryPort, startup.Checked, server.CertificateFingerprint, store.DesktopId);
  }
  protected override void ExitThreadCore() { Shutdown(); base.ExitThreadCore(); }
  private void Shutdown() {
    // Shutdown can be reached from both ExitThreadCore and Dispose; the flag makes the second call
    // do nothing.
    if (stopped) return;
    stopped = true;
    tray.Visible = false;
    // AllowClose is set before disposal so the closing handler does not cancel and hide the
    // window.
    server.Dispose(); tray.Dispose(); dispatcher.Dispose(); if (welcome != null) { welcome.AllowClose = true; welcome.Dispose(); }
  }
  protected override void Dispose(bool disposing) { if (disposing) Shutdown(); base.Dispose(disposing); }
}
}
