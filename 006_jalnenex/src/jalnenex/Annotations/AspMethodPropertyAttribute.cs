/*
 * Memberless marker attribute that may be applied only to properties.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Property)]
  public sealed class AspMethodPropertyAttribute : Attribute
  {
  }
}
