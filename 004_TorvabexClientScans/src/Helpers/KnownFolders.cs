namespace Torvabex.Client.Scans.Helpers;

/// <summary>
/// GUID strings passed to DirectoryHelper.GetKnownFolderPath, which parses them with new Guid, so
/// each must stay in a form Guid accepts or that call throws.
/// </summary>
public class KnownFolders {
	public static string Contacts { get { return "{56784854-C6CB-462B-8169-88E350ACB882}"; } }
	public static string Desktop { get { return "{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}"; } }
	public static string Documents { get { return "{FDD39AD0-238F-46AF-ADB4-6C85480369C7}"; } }
	public static string Downloads { get { return "{374DE290-123F-4565-9164-39C4925E467B}"; } }
	public static string Favorites { get { return "{1777F761-68AD-4D8A-87BD-30B759FA33DD}"; } }
	public static string Links { get { return "{BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968}"; } }
	public static string Music { get { return "{4BD8D571-6D19-48D3-BE97-422220080E43}"; } }
	public static string Pictures { get { return "{33E28130-4E1E-4676-835A-98395C3BC3BB}"; } }
	public static string SavedGames { get { return "{4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4}"; } }
	public static string SavedSearches { get { return "{7D1D3A04-DEBB-4115-95CF-2F29DA2920DA}"; } }
	public static string Videos { get { return "{18989B1D-99B5-455B-841C-AB7C74E4DDFC}"; } }
	public static string RecycleBin { get { return "{B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC}"; } }

	/// <summary>
	/// Profile sits apart from the per-folder entries; its path is the parent of most of the
	/// others.
	/// </summary>
	public static string Profile { get { return "{5E6C858F-0E22-4760-9AFE-EA3317B67173}"; } }
}
