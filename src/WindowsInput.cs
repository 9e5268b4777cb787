using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RemotePcCompanion {
/// <summary>
/// Turns one command line from the phone into mouse or keyboard input through SendInput.
/// </summary>
public static class WindowsInput {
  // Sequential layout with an IntPtr in each member puts the union at offset 4 on 32-bit and 8 on
  // 64-bit, as Windows lays out INPUT.
  [StructLayout(LayoutKind.Sequential)] private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr dwExtraInfo; }
  [StructLayout(LayoutKind.Sequential)] private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }
  [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }
  [StructLayout(LayoutKind.Sequential)] private struct INPUT { public uint type; public InputUnion u; }
  [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
  private const uint MOVE = 0x1, WHEEL = 0x800, KEYUP = 0x2, UNICODE = 0x4;
  public static void Execute(string command) {
    string[] words = command.Split(new[] { ' ' }, 2); string rest = words.Length > 1 ? words[1] : "";
    switch (words[0]) {
      case "MOVE": {
        string[] d = rest.Split(' ');
        if (d.Length != 2) throw new ArgumentException("MOVE takes dx and dy");
        Send(Mouse(Number(d[0]), Number(d[1]), 0, MOVE)); return;
      }
      case "CLICK": {
        // Each button's up flag is twice its down flag.
        uint down = rest == "left" ? 0x2u : rest == "right" ? 0x8u : rest == "middle" ? 0x20u : throw new ArgumentException("Unknown button: " + rest);
        Send(Mouse(0, 0, 0, down), Mouse(0, 0, 0, down * 2)); return;
      }
      // One notch is WHEEL_DELTA (120); positive turns the wheel away from the user.
      case "SCROLL": Send(Mouse(0, 0, Number(rest) * 120, WHEEL)); return;
      case "KEY": {
        // A Keys value below 0x100 is a virtual-key code; modifier flags above it are not keys.
        Keys key;
        if (!Enum.TryParse(rest, out key) || (key & ~Keys.KeyCode) != 0) throw new ArgumentException("Unknown key: " + rest);
        Send(Key((ushort)key, 0, 0), Key((ushort)key, 0, KEYUP)); return;
      }
      case "TEXT": {
        var inputs = new INPUT[rest.Length * 2];
        for (int i = 0; i < rest.Length; i++) { inputs[2 * i] = Key(0, rest[i], UNICODE); inputs[2 * i + 1] = Key(0, rest[i], UNICODE | KEYUP); }
        Send(inputs); return;
      }
      default: throw new ArgumentException("Unknown command: " + words[0]);
    }
  }
  private static int Number(string text) { int value; if (!int.TryParse(text, out value)) throw new ArgumentException("Not a number: " + text); return value; }
  private static INPUT Mouse(int dx, int dy, int data, uint flags) { return new INPUT { type = 0, u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = unchecked((uint)data), dwFlags = flags } } }; }
  private static INPUT Key(ushort vk, ushort scan, uint flags) { return new INPUT { type = 1, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } }; }
  private static void Send(params INPUT[] inputs) {
    if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT))) != inputs.Length) throw new Win32Exception();
  }
}
}
