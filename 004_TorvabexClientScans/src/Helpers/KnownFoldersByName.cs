namespace Torvabex.Client.Scans.Helpers;

/// <summary>
/// Folder names relative to a user profile, meant for DirectoryHelper.GetFolderPathForUser; unlike
/// KnownFolders these are fixed names, not lookups.
/// </summary>
public class KnownFoldersByName {
	public static string Contacts { get { return "Contacts"; } }
	public static string Desktop { get { return "Desktop"; } }
	public static string Documents { get { return "Documents"; } }
	public static string Downloads { get { return "Downloads"; } }
	public static string Favorites { get { return "Favorites"; } }
	public static string Links { get { return "Links"; } }
	public static string Music { get { return "Music"; } }
	public static string Pictures { get { return "Pictures"; } }
	public static string SavedGames { get { return "SavedGames"; } }
	public static string SavedSearches { get { return "SavedSearches"; } }
	public static string Videos { get { return "Videos"; } }
	public static string RecycleBin { get { return "RecycleBin"; } }

	public static string Profile { get { return "Profile"; } }


	/// <summary>
	/// Nested paths use backslashes so Path.Combine keeps them as one relative segment on Windows.
	/// </summary>
	public static string AppDataLocal { get { return @"AppData\Local"; } }
	/// <summary>
	/// Built from AppDataLocal, giving "AppData\Local\Temp".
	/// </summary>
	public static string AppDataLocalTemp { get { return AppDataLocal + @"\Temp"; } }
}
