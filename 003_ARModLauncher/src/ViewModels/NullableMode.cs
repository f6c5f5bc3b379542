namespace ARModLauncher.ViewModels;

/// <summary>
/// 可为空的状态
/// </summary>
public enum NullableMode
{
    /// <summary>
    /// DisallowNull is the only member and also the default value.
    /// </summary>
    DisallowNull
}
