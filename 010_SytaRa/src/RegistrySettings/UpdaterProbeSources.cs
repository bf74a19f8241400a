using System;
using System.IO;

namespace SytaRa.RegistrySettings
{
	/// <summary>
	/// The probe sources for <see cref="UpdaterLocator.Resolve(UpdaterProbeSources, out System.Collections.Generic.IReadOnlyList{String})"/>.
	/// The defaults read the registry and the assembly location; each can be
	/// replaced at initialization.
	/// </summary>
	public sealed class UpdaterProbeSources
	{
		/// <summary>Candidate source for the <c>UpdateExePath</c> registry value.</summary>
		public Func<string?> UpdateExePath { get; init; } =
			() => RegistrySettings.UpdateExePath;

		/// <summary>Candidate source for the <c>InstallPath</c> registry value.</summary>
		public Func<string?> InstallPath { get; init; } =
			() => RegistrySettings.InstallPath;

		/// <summary>Candidate source for the engine assembly's directory.</summary>
		public Func<string?> AssemblyDirectory { get; init; } =
			() => Path.GetDirectoryName(LiveEngineAssemblyLocation.AssemblyLocation);

		/// <summary>
		/// Filesystem probe, defaulting to <see cref="File.Exists"/>. It runs
		/// inside the candidate loop's <c>try</c> block, so a throwing probe
		/// is logged and the next candidate is tried.
		/// </summary>
		public Func<string, bool> FileExists { get; init; } = File.Exists;

		/// <summary>Updater filename joined onto each directory candidate.</summary>
		public string UpdaterFileName { get; init; } = UpdaterLocator.UpdaterFileName;
	}
}
