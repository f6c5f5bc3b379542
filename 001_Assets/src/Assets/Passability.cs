namespace Assets
{
    /// <summary>
    /// Normal and Passable are the same value, so any nonzero cell is blocked.
    /// </summary>
    public enum Passability : byte
    {
        Normal = 0,
        Passable = 0,
        Impassable = 1,
    }
}
