/*
 * Memberless marker attribute, applicable once to a method or property.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
  public sealed class AspDataFieldAttribute : Attribute
  {
  }
}
