/*
 * Marker attribute without members, valid only on parameters.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcDisplayTemplateAttribute : Attribute
  {
  }
}
