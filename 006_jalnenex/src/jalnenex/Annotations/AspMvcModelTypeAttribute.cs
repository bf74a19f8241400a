/*
 * Marker attribute without members, restricted to parameters.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : Attribute
  {
  }
}
