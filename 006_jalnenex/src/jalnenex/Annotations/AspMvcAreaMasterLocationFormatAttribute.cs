/*
 * Repeatable attribute for assemblies, properties and fields; each use stores the single format
 * string passed to its constructor.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
  public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
  {
    public AspMvcAreaMasterLocationFormatAttribute([NotNull] string format)
    {
      Format = format;
    }

    [NotNull]
    public string Format { get; private set; }
  }
}
