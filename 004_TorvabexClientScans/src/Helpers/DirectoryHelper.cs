using System.Runtime.InteropServices;

namespace Torvabex.Client.Scans.Helpers;

public class DirectoryHelper {

	[DllImport( "Shell32.dll", CallingConvention = CallingConvention.StdCall )]
	private static extern int SHGetKnownFolderPath(
		[MarshalAs( UnmanagedType.LPStruct )] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath );

	/// <summary>
	/// Returns an empty string when the lookup fails; a malformed GUID string throws from new Guid
	/// before the call.
	/// </summary>
	public static string GetKnownFolderPath( string knownFolderGuid )
	{
		if ( SHGetKnownFolderPath( new Guid( knownFolderGuid ), 0, IntPtr.Zero, out IntPtr pPath ) >= 0 ) {
			string path = Marshal.PtrToStringUni( pPath );
			// The shell allocates the string with the COM allocator, so it must be freed here
			// after copying.
			Marshal.FreeCoTaskMem( pPath );
			return path;
		}

		return string.Empty;
	}


	private static string UserPathPrefix => @"C:\Users\";

	/// <summary>
	/// Joins "C:\Users\", the user name and the folder, e.g. "C:\Users\ann\Documents"; null or
	/// empty input gives an empty string.
	/// </summary>
	public static string GetFolderPathForUser( string userName, string folderName )
	{
		if ( string.IsNullOrEmpty( folderName ) || string.IsNullOrEmpty( userName ) ) {
			return string.Empty;
		}

		return Path.Combine( Path.Combine( UserPathPrefix, userName ), folderName );
	}

	/// <summary>
	/// A null includeFile accepts every file. Unreadable folders are skipped silently, and other
	/// listing errors go to onFileException. The subfolder pass runs even when the file listing
	/// failed.
	/// </summary>
	public static List<FileInfo> ScanDirectoryForFiles( string path, string pattern, Predicate<FileInfo> includeFile, Action<Exception>? onFileException = null )
	{
		var files = new List<FileInfo>();

		try {
			Directory.EnumerateFiles( path, pattern, SearchOption.TopDirectoryOnly ).ToList().ForEach( f => {
				try {
					var fileInfo = new FileInfo( f );
					if ( includeFile?.Invoke( fileInfo ) ?? true ) {
						files.Add( fileInfo );
					}
				} catch ( Exception ex ) {
					onFileException?.Invoke( ex );
				}
			} );
		} catch ( UnauthorizedAccessException ) {
		} catch ( Exception ex ) {
			onFileException?.Invoke( ex );
		}

		try {
			Directory.EnumerateDirectories( path ).ToList().ForEach( d => {
				files.AddRange( ScanDirectoryForFiles( d, pattern, includeFile, onFileException ) );
			} );
		} catch ( UnauthorizedAccessException ) {
		}

		return files;
	}

}
