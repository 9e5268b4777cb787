namespace RemotePcCompanion {
/// <summary>
/// The stored record of one paired phone; the field name is the JSON name in the state file.
/// </summary>
public sealed class TrustedPhone { public string clientId; }
}
