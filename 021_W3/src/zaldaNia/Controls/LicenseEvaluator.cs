using System;
using System.ComponentModel;

namespace zaldaNia.Controls
{
  /// <summary>
  /// Names of the licence files that <see cref="CanvasLicenseProvider"/> looks for.
  /// </summary>
  internal static class LicenseConstants
  {
    internal const string LICENSE_XML_FILE_NAME = "zaldaNia.Layout.license.xml";
    internal const string LICENSE_XML_FILE_NAME_OBFUSCATED = "zaldaNia.Layout.lic.xml";
  }

  /// <summary>
  /// The licence that <see cref="CanvasLicenseProvider"/> hands out for a key string.
  /// </summary>
  internal sealed class YLicense : License
  {
    private readonly string key;
    private bool designtimeKeystring;

    internal YLicense(string key)
    {
      this.key = key;
    }

    public override string LicenseKey => key;

    internal bool IsDesigntimeKeystring => designtimeKeystring;

    internal void SetDesigntimeKeystring(bool value)
    {
      designtimeKeystring = value;
    }

    public override string ToString() => key;

    public override void Dispose()
    {
    }
  }

  /// <summary>
  /// Decides which edition a licence string unlocks. No key is known to this build: every
  /// string, and a missing one, evaluates to no edition.
  /// </summary>
  internal static class LicenseEvaluator
  {
    internal enum Edition
    {
      None,
      Basic,
      Enterprise
    }

    internal sealed class Evaluation
    {
      private readonly Edition edition;

      internal Evaluation(Edition edition)
      {
        this.edition = edition;
      }

      internal Edition GetEdition() => edition;
    }

    internal static bool IsLicensingEnabled() => true;

    internal static Evaluation Evaluate(string licenseString)
    {
      return new Evaluation(Edition.None);
    }
  }
}
