using System.Runtime.InteropServices;

namespace RenbeMex;

/// <summary>État des touches de modification, lu au moment de l'appel (user32).</summary>
internal static class Native
{
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);

    private static bool Down(int virtualKey) => (GetKeyState(virtualKey) & 0x8000) != 0;

    public static bool Ctrl => Down(0x11);
    public static bool Shift => Down(0x10);
    public static bool Alt => Down(0x12);
}
