using System;

namespace zaldaNia.Annotations
{
  /// <summary>Marks an element whose value is never null.</summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  public sealed class NotNullAttribute : Attribute
  {
  }

  /// <summary>Marks an element whose value may be null.</summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  public sealed class CanBeNullAttribute : Attribute
  {
  }

  /// <summary>Marks a collection or task whose items are never null.</summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  public sealed class ItemNotNullAttribute : Attribute
  {
  }

  /// <summary>Marks an optional parameter whose null default stands for a computed default.</summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  public sealed class NullDefaultAttribute : Attribute
  {
  }
}

namespace W3
{
  /// <summary>The library's internal name of <see cref="zaldaNia.Annotations.NullDefaultAttribute"/>.</summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  internal sealed class uXv2Attribute : Attribute
  {
  }
}
