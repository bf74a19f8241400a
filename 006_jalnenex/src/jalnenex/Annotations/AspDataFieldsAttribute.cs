/*
 * Marker attribute without members, limited to methods and properties.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class AspDataFieldsAttribute : Attribute
  {
  }
}
