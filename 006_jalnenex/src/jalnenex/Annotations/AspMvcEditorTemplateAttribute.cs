/*
 * Memberless marker attribute that can be placed only on parameters.
 */
using System;

namespace jalnenex.Annotations
{
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcEditorTemplateAttribute : Attribute
  {
  }
}
