namespace Htmlayout
{
    /// <summary>Windows virtual key codes that key handlers compare a key event's KeyCode with.</summary>
    public enum KeyCode : uint
    {
        VK_RETURN = 0x0D,
        VK_ESCAPE = 0x1B,
        VK_UP = 0x26,
        VK_DOWN = 0x28,
        VK_DELETE = 0x2E,
        VK_A = 0x41,
        VK_C = 0x43,
        VK_D = 0x44,
        VK_E = 0x45,
        VK_F = 0x46,
        VK_K = 0x4B,
        VK_R = 0x52,
        VK_S = 0x53,
        VK_V = 0x56,
        VK_F5 = 0x74,
    }
}
