// Stand-in: the application's string table hides its own strings from a reader. Nothing here
// decodes them; each method returns a placeholder made from its own name.
namespace App.Localization;

/// <summary>
/// Stand-in for the hidden string table.
/// </summary>
static class StringTable
{
	/// <summary>
	/// Get placeholder of string 23.
	/// </summary>
	public static string GetString23() => "String23";


	/// <summary>
	/// Get placeholder of string 47.
	/// </summary>
	public static string GetString47() => "String47";
}
