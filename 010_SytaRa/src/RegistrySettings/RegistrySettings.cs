using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using Serilog;

namespace SytaRa.RegistrySettings
{
	public static class RegistrySettings
	{
		/// <summary>
		/// Shared subpath; the machine reads prefix it with the WOW6432Node branch, the per-user
		/// settings use it under HKCU directly.
		/// </summary>
		public static string AppCompanyProductRegistryPath => @"SOFTWARE\TalteVo\FireCAD";

		public static string ProjectFileExtTransformerExePath =>
			ReadMachineOnly(@"SOFTWARE\WOW6432Node\" + AppCompanyProductRegistryPath + @"\ProjectFileExtTransformer", @"ExePath");

		public static string MasterTemplateEditorExePath =>
			ReadMachineOnly(@"SOFTWARE\WOW6432Node\" + AppCompanyProductRegistryPath + @"\MasterTemplateEditor", @"ExePath");

		public static string InstallPath =>
			ReadMachineOnly(@"SOFTWARE\WOW6432Node\" + AppCompanyProductRegistryPath, @"InstallPath");

		public static string MenuPath =>
			ReadMachineOnly(@"SOFTWARE\WOW6432Node\" + AppCompanyProductRegistryPath, @"MenuPath");

		public static string UpdateExePath =>
			ReadMachineOnly(@"SOFTWARE\WOW6432Node\" + AppCompanyProductRegistryPath, @"UpdateExePath");

		/// <summary>
		/// Launch preflight: returns the registered path to launch only when it
		/// resolves on the current machine; otherwise warns (naming the failing
		/// setting) and returns <c>null</c>. A null <paramref name="fileExists"/>
		/// defaults to <see cref="File.Exists"/>.
		/// </summary>
		public static string? TryGetLaunchPath(
			string? registeredPath,
			string what,
			Func<string, bool>? fileExists = null
		)
		{
			// Null, empty or whitespace paths are rejected before any filesystem probe.
			if (string.IsNullOrWhiteSpace(registeredPath))
			{
				Log.Warning("Registry {what} is not set", what);
				return null;
			}

			// The probe may be injected; without one File.Exists is used, which returns false
			// rather than throwing for invalid paths.
			if (!(fileExists ?? File.Exists)(registeredPath))
			{
				Log.Warning("Registry {what} points at a missing path: {registeredPath}", what, registeredPath);
				return null;
			}

			return registeredPath;
		}

		/// <summary>
		/// Values that are missing or not REG_SZ read as null through the as cast.
		/// </summary>
		static string ReadMachineOnly(string subKey, string valueName) =>
			ReadMachineOnly(subKey, valueName, (keyName, name) => Registry.GetValue(keyName, name, null) as string);

		/// <summary>
		/// Reads a value from HKLM only: a value under HKCU is never used and
		/// only triggers a one-time warning.
		/// </summary>
		public static string? ReadMachineOnly(
			string subKey,
			string valueName,
			Func<string, string, string?> getValue) =>
			ResolveMachineOnly(
				subKey + @"\" + valueName,
				() => getValue(@"HKEY_LOCAL_MACHINE\" + subKey, valueName),
				() => getValue(@"HKEY_CURRENT_USER\" + subKey, valueName));

		/// <summary>
		/// Thread-safe core of <see cref="ReadMachineOnly(string,string,Func{string,string,string?})"/>:
		/// the machine value wins and the user value is ignored; the warning
		/// about a present user value fires at most once per value id.
		/// </summary>
		public static string? ResolveMachineOnly(
			string valueId,
			Func<string?> readMachine,
			Func<string?> readUser)
		{
			string? value = readMachine();
			// The user value is read only to warn; it never reaches the result.
			string? legacyUserValue = readUser();
			// TryAdd succeeds once per valueId across threads, so the warning is logged at most
			// once per process.
			if (!string.IsNullOrWhiteSpace(legacyUserValue) && WarnedLegacyValues.TryAdd(valueId, true))
			{
				Log.Warning("Ignoring legacy HKCU {valueId} - machine (HKLM) value wins", valueId);
			}

			// Whitespace-only machine values count as unset and return null.
			return string.IsNullOrWhiteSpace(value) ? null : value;
		}

		static readonly ConcurrentDictionary<string, bool> WarnedLegacyValues = new();

		/// <summary>
		/// HKCU (per-user): the saved toolbar placement. <c>null</c> when
		/// never saved.
		/// </summary>
		public static string? PalettePlacement
		{
			get => Registry.GetValue(@"HKEY_CURRENT_USER\" + AppCompanyProductRegistryPath, "PalettePlacement", null) as string;
			// Null is written as an empty string, so clearing yields "" on the next read, not
			// null.
			set => Registry.SetValue(@"HKEY_CURRENT_USER\" + AppCompanyProductRegistryPath, "PalettePlacement", value ?? string.Empty, RegistryValueKind.String);
		}

		/// <summary>
		/// HKCU (per-user): the layout version of <see cref="PalettePlacement"/>.
		/// Falls back to a legacy marker (read as 0 or 1); 0 when absent or
		/// not numeric.
		/// </summary>
		public static int PalettePlacementVersion
		{
			get
			{
				string key = @"HKEY_CURRENT_USER\" + AppCompanyProductRegistryPath;

				// The explicit version value wins over the legacy marker whenever it is present.
				if (Registry.GetValue(key, "PalettePlacementVersion", null) is { } dword)
				{
					try
					{
						return System.Convert.ToInt32(dword);
					}
					catch (Exception)
					{
						return 0;
					}
				}

				object? marker = Registry.GetValue(key, "PalettePlacementV2", null);
				if (marker is null)
				{
					return 0;
				}

				try
				{
					// Any nonzero numeric marker maps to version 1; zero stays 0.
					return System.Convert.ToInt32(marker) == 0 ? 0 : 1;
				}
				catch (Exception)
				{
					// Non-numeric marker (e.g. REG_SZ).
					return 0;
				}
			}
			// Stored as a DWORD so the getter's first branch picks it up ahead of the legacy
			// marker.
			set => Registry.SetValue(
				@"HKEY_CURRENT_USER\" + AppCompanyProductRegistryPath,
				"PalettePlacementVersion",
				value,
				RegistryValueKind.DWord);
		}
	}
}
