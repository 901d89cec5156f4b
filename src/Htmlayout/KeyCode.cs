namespace Htmlayout
{
    /// <summary>Windows virtual key codes that key handlers compare a key event's KeyCode with.</summary>
    public enum KeyCode : uint
    {
        VK_DELETE = 0x2E,
        VK_C = 0x43,
        VK_K = 0x4B,
        VK_S = 0x53,
    }
}
