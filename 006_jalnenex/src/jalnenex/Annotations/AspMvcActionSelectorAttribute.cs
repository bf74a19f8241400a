/*
 * Memberless marker attribute, allowed only on properties and parameters.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : Attribute
  {
  }
}
