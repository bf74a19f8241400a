using System;
using System.Collections.Generic;
using System.IO;
using SytaRa.Logging;

namespace SytaRa.RegistrySettings
{
	/// <summary>
	/// Resolves the location of the elevated updater.
	///
	/// Ordering, most-specific first:
	///   1. <c>UpdateExePath</c> registry value.
	///   2. <c>InstallPath</c> registry value + the updater filename.
	///   3. The assembly directory + the updater filename.
	/// The first candidate that exists wins.
	///
	/// Uses the machine-only (<c>HKLM</c>) registry reads of
	/// <see cref="RegistrySettings"/>; the probe sources come from
	/// <see cref="UpdaterProbeSources"/>.
	/// </summary>
	public static class UpdaterLocator
	{
		/// <summary>Filename of the elevated updater.</summary>
		public static string UpdaterFileName => "FireCAD.Updater.exe";

		/// <summary>Registry key the updater resolves its own location from.</summary>
		public static string RegistryKey => @"SOFTWARE\WOW6432Node\" + RegistrySettings.AppCompanyProductRegistryPath;

		/// <summary>
		/// Returns the first existing updater candidate, or <c>null</c> when none
		/// resolves. <paramref name="candidatesTried"/> is filled with the ordered
		/// candidate paths. A throwing source or file probe is logged and the
		/// next candidate is tried.
		/// </summary>
		public static string? Resolve(out IReadOnlyList<string> candidatesTried) =>
			Resolve(new UpdaterProbeSources(), out candidatesTried);

		/// <summary>
		/// Same ordered probe as <see cref="Resolve(out IReadOnlyList{String})"/>,
		/// with the candidate sources supplied by the caller.
		/// </summary>
		public static string? Resolve(
			UpdaterProbeSources sources,
			out IReadOnlyList<string> candidatesTried)
		{
			// The null check is eager, so it throws at the call, before any candidate is
			// evaluated.
			if (sources == null)
			{
				throw new ArgumentNullException(nameof(sources));
			}

			List<string> tried = [];
			// The out list is the same instance filled during the loop, so it lists candidates up
			// to and including the winner.
			candidatesTried = tried;

			foreach (var candidate in OrderedCandidates(sources))
			{
				// Blank candidates from unset sources are skipped and never appear in
				// candidatesTried.
				if (string.IsNullOrWhiteSpace(candidate))
				{
					continue;
				}

				tried.Add(candidate);
				try
				{
					if (sources.FileExists(candidate))
					{
						return candidate;
					}
				}
				catch (Exception ex)
				{
					// A throwing probe is logged and treated as not found; the loop moves on.
					ErrorLogger.LogException(ex, "UpdaterLocator.Resolve: FileExists probe for " + candidate);
				}
			}

			return null;
		}

		static IEnumerable<string?> OrderedCandidates(UpdaterProbeSources s)
		{
			// Candidates are lazy, so later sources are not evaluated once an earlier one is
			// found.
			yield return SafeCandidate(s.UpdateExePath, "UpdateExePath");

			var install = SafeCandidate(s.InstallPath, "InstallPath");
			// A missing install directory yields null, which the loop skips, instead of a bare
			// filename from Path.Combine.
			yield return string.IsNullOrWhiteSpace(install)
				? null
				: Path.Combine(install, s.UpdaterFileName);

			var assemblyDir = SafeCandidate(s.AssemblyDirectory, "AssemblyDirectory");
			yield return string.IsNullOrWhiteSpace(assemblyDir)
				? null
				: Path.Combine(assemblyDir, s.UpdaterFileName);
		}

		/// <summary>
		/// Evaluates a probe-source getter; a throwing one is logged and
		/// yields no candidate.
		/// </summary>
		static string? SafeCandidate(Func<string?>? source, string what)
		{
			try
			{
				// A null source getter throws here and is caught, logged and treated as no
				// candidate.
				return source!();
			}
			catch (Exception ex)
			{
				ErrorLogger.LogException(ex, "UpdaterLocator.Resolve: candidate source " + what);
				return null;
			}
		}
	}
}
