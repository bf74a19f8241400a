/*
 * Memberless marker attribute, applicable once to a class or method.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSuppressViewErrorAttribute : Attribute
  {
  }
}
