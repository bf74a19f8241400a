/*
 * Attribute for assemblies, properties and fields, usable repeatedly, each instance keeping the
 * one format string its constructor receives.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
  public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaPartialViewLocationFormatAttribute([NotNull] string format)
    {
      Format = format;
    }

    [NotNull]
    public string Format { get; private set; }
  }
}
