namespace SytaRa.RegistrySettings
{
	/// <summary>
	/// Where the running engine assembly (this one) was loaded from.
	/// </summary>
	internal static class LiveEngineAssemblyLocation
	{
		public static string AssemblyLocation => typeof(LiveEngineAssemblyLocation).Assembly.Location;
	}
}
