using System;
using System.IO;
using SytaRa;

namespace CircuitTools.Licensing
{
	/// <summary>
	/// The account file an earlier version kept beside the sign-in session. The session now holds
	/// the account, so the old file is removed at startup.
	/// </summary>
	internal static class LegacyAccountFile
	{
		internal const string FileName = "Account.bin";

		/// <summary>
		/// Deletes the file from <paramref name="folder"/>, or from the user's data folder when null.
		/// Returns whether a file was deleted.
		/// </summary>
		internal static bool DeleteIfPresent(string? folder)
		{
			folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UserData.Folder);
			string path = Path.Combine(folder, FileName);
			if (!File.Exists(path))
				return false;
			File.Delete(path);
			return true;
		}
	}
}
