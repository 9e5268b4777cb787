using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RemotePcCompanion.Tests {
// One class, so the tests run one at a time: only one of them makes forms.
public sealed class CompanionTests : IDisposable {
  // A 2048-bit key takes seconds here, so the server's own certificate is made once and copied
  // into each test's state folder, where the server finds it.
  private static readonly string certificate = NewFolder(folder => new CompanionServer(new DeviceStore(folder), null, IPAddress.Loopback, null, null).Dispose());
  private readonly string folder = NewFolder(folder => File.Copy(Path.Combine(certificate, "certificate.pfx"), Path.Combine(folder, "certificate.pfx")));
  private readonly BlockingCollection<string> statuses = new BlockingCollection<string>();
  private DeviceStore store;
  private CompanionServer server;
  private static string NewFolder(Action<string> fill) { string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); fill(folder); return folder; }
  // Built as TrayContext builds it, on loopback, with a chooser of the test's own.
  private void Start(Action<Action<string>> chooseFile = null) {
    store = new DeviceStore(folder); server = new CompanionServer(store, WindowsInput.Execute, IPAddress.Loopback, null, chooseFile);
    server.StatusChanged += statuses.Add; server.Start(0, 0); Assert.Equal("Ready to connect", Status());
  }
  private string Status() { string text; Assert.True(statuses.TryTake(out text, 10000), "no status"); return text; }
  public void Dispose() { if (server != null) server.Dispose(); }

  private sealed class Phone : IDisposable {
    private readonly TcpClient client; private readonly SslStream tls;
    public Phone(int port) { client = new TcpClient("127.0.0.1", port); tls = new SslStream(client.GetStream(), false, (a, b, c, d) => true); tls.AuthenticateAsClient("desktop"); tls.ReadTimeout = 10000; }
    public string Send(string line) { byte[] bytes = Encoding.UTF8.GetBytes(line + "\n"); tls.Write(bytes, 0, bytes.Length); return ReadLine(); }
    public string ReadLine() {
      var bytes = new List<byte>();
      for (int b; (b = tls.ReadByte()) != '\n'; bytes.Add((byte)b)) if (b < 0) return null;
      return Encoding.UTF8.GetString(bytes.ToArray());
    }
    public byte[] Read(int length) { var data = new byte[length]; for (int n = 0, got; n < length; n += got) if ((got = tls.Read(data, n, length - n)) == 0) throw new EndOfStreamException(); return data; }
    public void Dispose() { client.Close(); }
  }

  [Fact] public void StartShowsTheWelcomeWindowWithCodeAndQr() {
    using (var app = new TrayContext(folder, 0, 0, true)) {
      var welcome = Application.OpenForms.OfType<WelcomeForm>().Single();
      var controls = new List<Control>(); for (var open = new List<Control> { welcome }; open.Count > 0; open.RemoveAt(0)) { controls.Add(open[0]); open.AddRange(open[0].Controls.Cast<Control>()); }
      Assert.Contains(controls, c => c is Label && Regex.IsMatch(c.Text, @"^\d{3} \d{3}$"));
      Assert.Equal(64, controls.OfType<TextBox>().Single().Text.Length);
      // This machine may have no private address, so one is offered as the address list would.
      var addresses = controls.OfType<ComboBox>().Single(); addresses.Items.Add("192.168.1.20"); addresses.SelectedItem = "192.168.1.20";
      Assert.NotNull(controls.OfType<PictureBox>().Single().Image);
      app.Dispose(); Assert.True(welcome.IsDisposed);
    }
  }

  [Fact] public void StoreKeepsDesktopIdAndPhonesAcrossRestarts() {
    store = new DeviceStore(folder); store.Trust("first"); store.Trust("second"); store.Trust("first");
    var again = new DeviceStore(folder);
    Assert.Equal(store.DesktopId, again.DesktopId);
    Assert.Equal(new[] { "first", "second" }, again.List().Select(p => p.clientId));
  }

  [Fact] public void PairingNeedsTheCurrentCodeUntilThePhoneIsTrusted() {
    Start(); string code = server.PairingCode, wrong = ((int.Parse(code) + 1) % 1000000).ToString("D6");
    using (var phone = new Phone(server.Port)) { Assert.Equal("DENIED", phone.Send("HELLO pixel " + wrong)); Assert.Null(phone.ReadLine()); }
    using (var phone = new Phone(server.Port)) Assert.Equal("DENIED", phone.Send("HELLO pixel"));
    using (var phone = new Phone(server.Port)) Assert.Equal("OK", phone.Send("HELLO pixel " + code));
    Assert.Equal("Connected: pixel", Status());
    using (var phone = new Phone(server.Port)) Assert.Equal("OK", phone.Send("HELLO pixel"));
    server.RotatePairingCode();
    using (var phone = new Phone(server.Port)) Assert.Equal("DENIED", phone.Send("HELLO other " + code));
    store.Revoke("pixel");
    using (var phone = new Phone(server.Port)) Assert.Equal("DENIED", phone.Send("HELLO pixel"));
  }

  [Fact] public void FileSendsTheChosenFileOrNofileOnCancel() {
    string path = Path.Combine(folder, "notes.bin"); File.WriteAllBytes(path, Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
    var answers = new Queue<string>(new[] { path, null });
    Start(selected => selected(answers.Dequeue()));
    using (var phone = new Phone(server.Port)) {
      phone.Send("HELLO pixel " + server.PairingCode);
      Assert.Equal("FILE 70000 notes.bin", phone.Send("FILE"));
      Assert.Equal(File.ReadAllBytes(path), phone.Read(70000));
      Assert.Equal("NOFILE", phone.Send("FILE"));
    }
  }

  [Fact] public void DiscoveryAnswersDiscoverOnly() {
    Start();
    using (var udp = new UdpClient("127.0.0.1", server.DiscoveryPort)) {
      udp.Client.ReceiveTimeout = 10000;
      udp.Send(Encoding.UTF8.GetBytes("HELLO"), 5); udp.Send(Encoding.UTF8.GetBytes("DISCOVER"), 8);
      var from = new IPEndPoint(IPAddress.Any, 0);
      Assert.Equal("DESKTOP " + store.DesktopId + " " + server.Port + " " + server.CertificateFingerprint + " " + Environment.MachineName, Encoding.UTF8.GetString(udp.Receive(ref from)));
      Thread.Sleep(300); Assert.Equal(0, udp.Available);
    }
  }

  [Fact] public void DisconnectOrANewPhoneEndsTheSession() {
    Start();
    using (var first = new Phone(server.Port)) using (var second = new Phone(server.Port)) {
      first.Send("HELLO first " + server.PairingCode); Assert.Equal("Connected: first", Status());
      second.Send("HELLO second " + server.PairingCode); Assert.Equal("Connected: second", Status());
      Assert.Null(first.ReadLine());
      server.Disconnect();
      Assert.Null(second.ReadLine()); Assert.Equal("Ready to connect", Status());
    }
  }

  [Fact] public void CommandsRunThroughWindowsInput() {
    Start();
    using (var phone = new Phone(server.Port)) {
      phone.Send("HELLO pixel " + server.PairingCode);
      Assert.Equal("OK", phone.Send("MOVE 10 -5"));
      Assert.Equal("ERROR Unknown command: JUMP", phone.Send("JUMP 1"));
      Assert.Equal("ERROR Not a number: x", phone.Send("MOVE x 1"));
    }
  }
}
}
