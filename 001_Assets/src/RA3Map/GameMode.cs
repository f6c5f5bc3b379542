namespace RA3Map
{
    /// <summary>
    /// The JSON config sets this as an integer, so the member order is the contract with the page.
    /// </summary>
    public enum GameMode
    {
        NORMAL,
        GrabTerritory,
        OilDerrickOnly
    }
}
