using System.Diagnostics;

namespace Torvabex.Client.Scans.Helpers;

public class Hibernation {

	public static string HibernationFileName { get { return @"hiberfil.sys"; } }
	public static string HibernationFilePathName {
		get {
			string path = Path.GetPathRoot( Environment.GetFolderPath( Environment.SpecialFolder.System ) )!;
			return Path.Combine( path, HibernationFileName );
		}
	}

	public static bool IsEnabled { get { return File.Exists( HibernationFilePathName ); } }


	/// <summary>
	/// Returns true on success; the disable path returns false only when the file cannot be
	/// removed.
	/// </summary>
	public static bool SetHibernation( bool enable, int retries = 3 )
	{
		var command = new Process() {
			StartInfo = new ProcessStartInfo() {
				FileName = "powercfg.exe",
				Arguments = enable ? "-h on" : "-h off",
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
				UseShellExecute = false
			}
		};

		if ( !command.Start() ) {
			return false;
		}

		// The wait is capped at 6 seconds and its result is not checked, so later steps may run
		// while powercfg is still active.
		command.WaitForExit( 6000 );

		if ( !enable ) {
			string hibernFile = HibernationFilePathName;
			do {
				try {
					if ( File.Exists( hibernFile ) ) {
						File.Delete( hibernFile );
					}

					return true;
				} catch ( IOException ) {
					// The file may still be locked shortly after powercfg returns, so wait a
					// second and retry.
					Thread.Sleep( 1000 );
				}
				if ( !File.Exists( hibernFile ) ) {
					return true;
				}
			}
			while ( --retries > 0 );

			return false;
		}

		return true;
	}

}
