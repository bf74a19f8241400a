namespace zaldaNia.Utils
{
  /// <summary>
  /// Hosts the license string that is needed for using the library.
  /// </summary>
  public sealed class LicenseConfig
  {
    /// <summary>
    /// One settings holder for the whole process; the license string stays null until it is set.
    /// </summary>
    public static readonly LicenseConfig Instance = new LicenseConfig();
    private string licenseString;

    private LicenseConfig()
    {
    }

	/// <summary>
	/// Get or set an explicit license string
	/// </summary>
	public string LicenseString
	{
	  get
	  {
		return licenseString;
	  }
	  set
	  {
		licenseString = value;
	  }
	}
  }
}
