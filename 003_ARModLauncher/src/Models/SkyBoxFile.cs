namespace ARModLauncher.Models;

/// <summary>
/// A sky box archive the game can load; the empty entry stands for the game's own sky.
/// </summary>
internal class SkyBoxFile
{
    public SkyBoxFile(string displayName, string fileName, bool isEmpty)
    {
        SkyBoxDisplayName = displayName;
        SkyBoxFileName = fileName;
        IsEmpty = isEmpty;
    }

    public string SkyBoxDisplayName { get; }

    public string SkyBoxFileName { get; }

    /// <summary>
    /// The archive in the launcher's resource folder, added to the temporary .skudef.
    /// </summary>
    public string SkyBoxFullPath => Path.Combine(AppData.DefaultResourceFolder, "SkyBoxes", SkyBoxFileName);

    public bool IsEmpty { get; }

    public override string ToString() => SkyBoxDisplayName;
}
