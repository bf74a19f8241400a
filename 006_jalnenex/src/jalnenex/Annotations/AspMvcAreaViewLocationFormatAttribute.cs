/*
 * Repeatable attribute for assemblies, properties and fields that records one format string, set
 * only through the constructor.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
  public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaViewLocationFormatAttribute([NotNull] string format)
    {
      Format = format;
    }

    [NotNull]
    public string Format { get; private set; }
  }
}
