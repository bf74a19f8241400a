/*
 * Memberless marker attribute, allowed once on a method or parameter.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcPartialViewAttribute : Attribute
  {
  }
}
