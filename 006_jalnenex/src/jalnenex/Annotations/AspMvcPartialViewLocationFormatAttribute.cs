/*
 * Repeatable attribute for assemblies, properties and fields; each instance keeps the format
 * string passed to its constructor.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
  public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
  {
    public AspMvcPartialViewLocationFormatAttribute([NotNull] string format)
    {
      Format = format;
    }

    [NotNull]
    public string Format { get; private set; }
  }
}
