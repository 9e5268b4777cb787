using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace RemotePcCompanion {
/// <summary>
/// The desktop id and the trusted phones, kept in one JSON file in the state folder and written on
/// every change. Server threads and the UI thread both call it, so the phone list is used under the
/// lock; the desktop id never changes after construction.
/// </summary>
public sealed class DeviceStore {
  private sealed class State { public string desktopId; public List<TrustedPhone> phones = new List<TrustedPhone>(); }
  public readonly string Folder;
  private readonly string file;
  private readonly State state;
  public DeviceStore(string folder) {
    Directory.CreateDirectory(folder); Folder = folder; file = Path.Combine(folder, "devices.json");
    state = File.Exists(file) ? new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(file)) : new State();
    // The id is made once, on the first start, so phones recognise the same desktop afterwards.
    if (string.IsNullOrEmpty(state.desktopId)) { state.desktopId = Guid.NewGuid().ToString("N"); Save(); }
  }
  public string DesktopId { get { return state.desktopId; } }
  public TrustedPhone[] List() { lock (state) return state.phones.ToArray(); }
  public bool IsTrusted(string clientId) { lock (state) return state.phones.Any(p => p.clientId == clientId); }
  public void Trust(string clientId) { lock (state) { if (IsTrusted(clientId)) return; state.phones.Add(new TrustedPhone { clientId = clientId }); Save(); } }
  public void Revoke(string clientId) { lock (state) { state.phones.RemoveAll(p => p.clientId == clientId); Save(); } }
  private void Save() { File.WriteAllText(file, new JavaScriptSerializer().Serialize(state)); }
}
}
