using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using ARModLauncher.Models;
using ARModLauncher.Properties;
#pragma warning disable CS0067

namespace ARModLauncher.ViewModels;

#pragma warning disable CA1001
#pragma warning disable CS8618
/// <summary>
/// Supplies fixed sample values for designing the main window: two mods, a task at 50 percent and
/// empty news.
/// </summary>
class MockViewModel : OptionProxy
#pragma warning restore CS8618
#pragma warning restore CA1001
{
    public static string VersionText => "0.1.3.0\u0020/\u00203.330";

    public MainStatus Status { get; protected set; } = MainStatus.Normal;

    /// <summary>
    ///   <para>Gets a value indicating whether the application is still in the initialization process.</para>
    /// </summary>
    /// <value>A value indicating whether the application is still in the initialization process.</value>
    public bool IsInitializing { get; } = true;

    /// <summary>
    ///   <para>Gets a value indicating whether the online version data is loaded.</para>
    /// </summary>
    /// <value>A value indicating whether the online version data is loaded.</value>
    public bool IsInitialized { get; } = true;

    /// <summary>
    ///   <para>Gets information about the mock mod database.</para>
    /// </summary>
    /// <value>The mock mod database information.</value>
    public OnlineData? OnlineData { get; protected set; }

    /// <summary>
    /// Never assigned, so it stays false and IsProgressIndeterminate is always false even when
    /// TaskProgress is null.
    /// </summary>
    public bool IsLoading { get; }

    /// <summary>
    ///   <para>Gets a combination of <see cref="TaskName"/> and <see cref="TaskProgress"/>.</para>
    /// </summary>
    /// <value>A combination of <see cref="TaskName"/> and <see cref="TaskProgress"/>.</value>
    public string? TaskText => TaskProgress is { } p
        ? $"{TaskName} {p,3}%"
        : TaskName;

    /// <summary>
    ///   <para>Gets some text describing the current task.</para>
    /// </summary>
    /// <value>Some text describing the current task.</value>
    public string? TaskName { get; protected set; } = "Loading";

    /// <summary>
    ///   <para>Gets the progress of the current task.</para>
    /// </summary>
    /// <value>A progress between 0 and 100, or <see langword="null"/> if no task is running.</value>
    public int? TaskProgress { get; protected set; } = 50;

    /// <summary>
    ///   <para>Gets a value indicating whether the user is Administrator.</para>
    /// </summary>
    /// <value>A value indicating whether the user is Administrator.</value>
    public bool IsAdministrator { get; } = true;

    /// <summary>
    ///   <para>Gets a value indicating whether the progress of the current task is indeterminate.</para>
    /// </summary>
    /// <value>A value indicating whether the progress of the current task is indeterminate.</value>
    public bool IsProgressIndeterminate => TaskProgress is null && IsLoading;

    /// <summary>
    ///   <para>Gets all installed mods.</para>
    /// </summary>
    /// <value>All installed mods.</value>
    public IReadOnlyList<string> AllModNames { get; }

    /// <summary>
    ///   <para>Gets or sets the selected mod.</para>
    /// </summary>
    /// <value>The selected mod.</value>
    public string? SelectedModName { get; set; }

    /// <summary>
    ///   <para>Gets a value indicating whether any mod exists.</para>
    /// </summary>
    /// <value>A value indicating whether any mod exists.</value>
    public bool HasAnyMod { get; }

    /// <summary>
    ///   <para>Gets a value indicating whether no mod exists.</para>
    /// </summary>
    /// <value>A value indicating whether no mod exists.</value>
    public bool HasNoMods => !HasAnyMod;

    /// <summary>
    ///   <para>Gets a value indicating whether the special mode switches will be displayed.</para>
    /// </summary>
    /// <value>A value indicating whether the special mode switches will be displayed.</value>
    public bool ShowSpecialMode { get; } = true;

    /// <summary>
    ///   <para>Gets or sets all available special mode switches.</para>
    /// </summary>
    /// <value>All available special mode switches.</value>
    public List<ARSpMode> AllSpModes { get; set; } = new List<ARSpMode>() { ARSpMode.Normal };

    /// <summary>
    ///   <para>Gets or sets the chosen special mode switches.</para>
    /// </summary>
    /// <value>The chosen special mode switches.</value>
    public ARSpMode SelectedSpMode { get; set; } = ARSpMode.Crates;

    /// <summary>
    ///   <para>Gets a value indicating whether any special mode switch exists.</para>
    /// </summary>
    /// <value>A value indicating whether any special mode switch exists.</value>
    public bool HasAnySpMode { get; } = true;

    /// <summary>
    ///   <para>Gets a value indicating whether any special mode switch does not exist.</para>
    /// </summary>
    /// <value>A value indicating whether any special mode switch does not exist.</value>
    public bool HasNoSpMode => !HasAnySpMode;

    public SimpleStatus ExtraOptionStatus { get; protected set; }

    /// <summary>
    /// Fixed at false and not derived from ExtraOptionStatus, so IsExtraOptionClosed is always
    /// true.
    /// </summary>
    public bool IsExtraOptionOpen => false;

    public bool IsExtraOptionClosed => !IsExtraOptionOpen;

    /// <summary>
    ///   <para>Gets a value indicating whether the launcher is using English language.</para>
    /// </summary>
    /// <value>A value indicating whether the launcher is using English language.</value>
    public static bool IsEnglish => false;

    public string NewsTitle => string.Empty;

    public string NewsContent => string.Empty;

    public string NewsURL => string.Empty;

    public ActionCommand Init { get; }

    public ActionCommand MainCommandButton { get; }

    /// <summary>
    /// Read from the localized resources when the instance is created.
    /// </summary>
    public string? MainCommandText { get; protected set; } = Resources.Main_LaunchGame;

    public ActionCommand OptionWindowButton_OnClick { get; }

    public ActionCommand ExtraOptionButton_OnClick { get; }

    public ActionCommand LaunchMapGenerator { get; }
    public ActionCommand OpenNews { get; }

#pragma warning disable CS8618
    public MockViewModel()
#pragma warning restore CS8618
    {
        // Status already starts as Normal, so running Init changes nothing.
        Init = new ActionCommand(() =>
        {
            Status = MainStatus.Normal;
        });
        // Every command below runs the same panel toggle, so no button here launches, opens or
        // loads anything.
        MainCommandButton = new ActionCommand(PerformExtraOptionButton_OnClick);
        OptionWindowButton_OnClick = new ActionCommand(PerformExtraOptionButton_OnClick);
        ExtraOptionButton_OnClick = new ActionCommand(PerformExtraOptionButton_OnClick);
        LaunchMapGenerator = new ActionCommand(PerformExtraOptionButton_OnClick);
        OpenNews = new ActionCommand(PerformExtraOptionButton_OnClick);
        // AllModNames must be assigned before the two lines after it, which read it. On an empty
        // list FirstOrDefault leaves SelectedModName null and HasAnyMod false.
        AllModNames = new List<string>() { "TestMod_1", "TestMod_2" };
        SelectedModName = AllModNames.FirstOrDefault();
        // HasAnyMod is get-only and computed once here, so it does not follow later changes to the
        // list.
        HasAnyMod = AllModNames.Any();
    }

    /// <summary>
    /// Shared handler for all commands; it only switches ExtraOptionStatus.
    /// </summary>
    private void PerformExtraOptionButton_OnClick()
    {
        // Any value other than Hidden, including the enum's default before the first click,
        // becomes Hidden, and Hidden becomes Shown, so the panel needs two clicks when it starts
        // in a state other than Hidden.
        ExtraOptionStatus = ExtraOptionStatus == SimpleStatus.Hidden ? SimpleStatus.Show : SimpleStatus.Hidden;
    }
}
