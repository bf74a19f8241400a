/*
 * Parameter-only marker attribute with no members or data.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute
  {
  }
}
