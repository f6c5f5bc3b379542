/// <summary>
/// Records the Fody and PropertyChanged weaver versions as constants.
/// </summary>
internal class ARModLauncher_ProcessedByFody
{
	internal const string FodyVersion = "6.6.2.0";

	internal const string PropertyChanged = "3.4.1.0";
}
