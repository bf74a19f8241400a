/*
 * Attribute for assemblies, properties and fields, allowed several times per target, each storing
 * one constructor-supplied format string.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
  public sealed class AspMvcMasterLocationFormatAttribute : Attribute
  {
    public AspMvcMasterLocationFormatAttribute([NotNull] string format)
    {
      Format = format;
    }

    [NotNull]
    public string Format { get; private set; }
  }
}
