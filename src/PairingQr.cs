using System;
using System.Drawing;
using QRCoder;

namespace RemotePcCompanion {
/// <summary>
/// The pairing link a phone scans: where the desktop listens, who it is, the certificate pin and
/// the current code.
/// </summary>
public static class PairingQr {
  public static string Payload(string host, int port, string desktopId, string name, string fingerprint, string code) {
    return "remotepc://pair?host=" + Uri.EscapeDataString(host) + "&port=" + port + "&id=" + Uri.EscapeDataString(desktopId) + "&name=" + Uri.EscapeDataString(name) + "&fp=" + Uri.EscapeDataString(fingerprint) + "&code=" + Uri.EscapeDataString(code);
  }
  // Five pixels a module keeps the code large enough for a phone camera at arm's length.
  public static Bitmap Render(string payload) {
    using (var data = new QRCodeGenerator().CreateQrCode(payload, QRCodeGenerator.ECCLevel.M)) using (var qr = new QRCode(data)) return qr.GetGraphic(5);
  }
}
}
