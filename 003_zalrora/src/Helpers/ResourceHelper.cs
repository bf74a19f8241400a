using System.Resources;

namespace zalrora.Helpers;

/// <summary>Reads the panel texts and lookup settings kept in ResourceHelper.resx by key.</summary>
public static class ResourceHelper
{
    static readonly ResourceManager Resources = new(typeof(ResourceHelper));

    /// <summary>The text stored under <paramref name="key"/>; the key itself when there is none.</summary>
    public static string GetString(string key) => Resources.GetString(key) ?? key;
}
