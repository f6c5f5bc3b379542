namespace Assets
{
    /// <summary>
    /// Base of every map asset. The container of the map being worked on is process-wide, so one
    /// map is handled at a time; both AssetContainer constructors set it.
    /// </summary>
    public abstract class Asset
    {
        public static AssetContainer assetContainer;
    }
}
