namespace Assets
{
    /// <summary>
    /// Edge of a blend, as the game's flags: bit 0 horizontal, bit 1 vertical, bit 2 right
    /// diagonal, bit 3 left diagonal, bit 4 inverted, bit 5 long diagonal.
    /// </summary>
    public enum BlendDirection : byte
    {
        Right = 0x01,
        Left = 0x11,
        Top = 0x02,
        Bottom = 0x12,
        TopRight = 0x04,
        TopLeft = 0x08,
        BottomRight = 0x18,
        BottomLeft = 0x14,
        ExceptTopRight = 0x24,
        ExceptTopLeft = 0x28,
        ExceptBottomRight = 0x38,
        ExceptBottomLeft = 0x34,
    }
}
