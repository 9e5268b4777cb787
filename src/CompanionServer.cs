using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace RemotePcCompanion {
/// <summary>
/// Serves one paired phone at a time over TLS on the command port, and answers discovery on UDP.
/// A phone sends "HELLO id [code]" first; every later line is a command, or FILE.
/// </summary>
public sealed class CompanionServer : IDisposable {
  private readonly DeviceStore store;
  private readonly Action<string> execute;
  private readonly IPAddress address;
  private readonly X509Certificate2 certificate;
  private readonly Action<Action<string>> chooseFile;
  private TcpListener listener;
  private UdpClient discovery;
  private TcpClient current;
  private volatile bool disposed;
  public event Action<string> StatusChanged;
  public string PairingCode { get; private set; }
  public int Port { get; private set; }
  public int DiscoveryPort { get; private set; }
  public string CertificateFingerprint { get; private set; }
  public CompanionServer(DeviceStore store, Action<string> execute, IPAddress address, X509Certificate2 certificate, Action<Action<string>> chooseFile) {
    this.store = store; this.execute = execute; this.address = address; this.chooseFile = chooseFile;
    this.certificate = certificate ?? OwnCertificate(Path.Combine(store.Folder, "certificate.pfx"));
    using (var sha = SHA256.Create()) CertificateFingerprint = string.Concat(sha.ComputeHash(this.certificate.RawData).Select(b => b.ToString("x2")));
    RotatePairingCode();
  }
  public void RotatePairingCode() {
    var bytes = new byte[4]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
    PairingCode = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
  }
  /// <summary>
  /// Both ports are bound before this returns, so a port in use throws here and not on a thread.
  /// </summary>
  public void Start(int port, int discoveryPort) {
    listener = new TcpListener(address, port); listener.Start();
    discovery = new UdpClient(new IPEndPoint(address, discoveryPort));
    Port = ((IPEndPoint)listener.LocalEndpoint).Port; DiscoveryPort = ((IPEndPoint)discovery.Client.LocalEndPoint).Port;
    Background(Accept); Background(Discover);
    StatusChanged?.Invoke("Ready to connect");
  }
  public void Disconnect() {
    TcpClient session; lock (this) session = current;
    Close(session);
  }
  // Shutdown wakes the session thread's blocked read before the socket is closed.
  private static void Close(TcpClient session) { if (session != null) try { session.Client.Shutdown(SocketShutdown.Both); session.Close(); } catch (Exception) { } }
  public void Dispose() {
    disposed = true;
    if (listener != null) listener.Stop();
    if (discovery != null) discovery.Close();
    Disconnect();
  }
  private static void Background(ThreadStart work) { new Thread(work) { IsBackground = true }.Start(); }
  private void Accept() {
    // Stop() makes AcceptTcpClient throw, which ends the loop.
    try { while (true) { TcpClient client = listener.AcceptTcpClient(); Background(() => Serve(client)); } } catch (Exception) { }
  }
  private void Discover() {
    // A failed receive is retried until disposal: Windows reports an earlier reply's ICMP
    // "port unreachable" as an error on the next Receive.
    while (!disposed) try {
      var from = new IPEndPoint(IPAddress.Any, 0);
      if (Encoding.UTF8.GetString(discovery.Receive(ref from)) != "DISCOVER") continue;
      byte[] reply = Encoding.UTF8.GetBytes("DESKTOP " + store.DesktopId + " " + Port + " " + CertificateFingerprint + " " + Environment.MachineName);
      discovery.Send(reply, reply.Length, from);
    } catch (Exception) { }
  }
  private void Serve(TcpClient client) {
    bool admitted = false;
    try {
      using (client) using (var tls = new SslStream(client.GetStream())) {
        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
        var reader = new StreamReader(tls, new UTF8Encoding(false));
        string[] hello = (reader.ReadLine() ?? "").Split(' ');
        if (hello[0] != "HELLO" || hello.Length < 2 || !(store.IsTrusted(hello[1]) || hello.Length > 2 && hello[2] == PairingCode)) { Write(tls, "DENIED"); return; }
        store.Trust(hello[1]);
        // A newly admitted phone replaces the one before it.
        TcpClient before; lock (this) { before = current; current = client; admitted = true; }
        Close(before);
        Write(tls, "OK"); StatusChanged?.Invoke("Connected: " + hello[1]);
        for (string line; (line = reader.ReadLine()) != null; ) {
          // The chooser answers later on the UI thread; the reply is written from there.
          if (line == "FILE") { chooseFile(path => SendFile(tls, path)); continue; }
          string reply; try { execute(line); reply = "OK"; } catch (Exception ex) { reply = "ERROR " + ex.Message; }
          Write(tls, reply);
        }
      }
    } catch (Exception) {
      // A failed handshake or a dropped connection ends only this session.
    } finally {
      bool last; lock (this) { last = admitted && current == client; if (last) current = null; }
      if (last && !disposed) StatusChanged?.Invoke("Ready to connect");
    }
  }
  // Writes are serialised on the stream, since file replies come from the UI thread.
  private static void Write(Stream tls, string line) { byte[] bytes = Encoding.UTF8.GetBytes(line + "\n"); lock (tls) tls.Write(bytes, 0, bytes.Length); }
  private static void SendFile(Stream tls, string path) {
    try {
      if (path == null) { Write(tls, "NOFILE"); return; }
      FileStream file; try { file = File.OpenRead(path); } catch (Exception ex) { Write(tls, "ERROR " + ex.Message); return; }
      using (file) lock (tls) { Write(tls, "FILE " + file.Length + " " + Path.GetFileName(path)); file.CopyTo(tls); }
    } catch (Exception) {
      // The phone may have gone while the dialog was open; nothing may throw on the UI thread.
    }
  }
  /// <summary>
  /// Phones pin the certificate's fingerprint, so it is made once and kept in the state folder.
  /// </summary>
  private static X509Certificate2 OwnCertificate(string file) {
    if (!File.Exists(file)) {
      var random = new SecureRandom(); var keys = new RsaKeyPairGenerator(); keys.Init(new KeyGenerationParameters(random, 2048));
      AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
      var generator = new X509V3CertificateGenerator(); var name = new Org.BouncyCastle.Asn1.X509.X509Name("CN=RemotePcCompanion");
      generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks)); generator.SetIssuerDN(name); generator.SetSubjectDN(name);
      generator.SetNotBefore(DateTime.UtcNow.AddDays(-1)); generator.SetNotAfter(DateTime.UtcNow.AddYears(20)); generator.SetPublicKey(pair.Public);
      Pkcs12Store pfx = new Pkcs12StoreBuilder().Build();
      pfx.SetKeyEntry("companion", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random))) });
      using (var output = new MemoryStream()) { pfx.Save(output, new char[0], random); File.WriteAllBytes(file, output.ToArray()); }
    }
    return new X509Certificate2(File.ReadAllBytes(file), "", X509KeyStorageFlags.Exportable);
  }
}
}
