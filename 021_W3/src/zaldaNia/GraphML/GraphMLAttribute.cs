using System;
using zaldaNia.Annotations;
namespace zaldaNia.GraphML {
/// <summary>
/// Specifies GraphML serialization options for the annotated type or member.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Property)]
[System.Reflection.Obfuscation(StripAfterObfuscation = false)]
public sealed class GraphMLAttribute : Attribute {
 /// <summary>
 /// Name to write property.
 /// </summary>
 /// <remarks>
 /// If the name is unspecified, the property's name is used instead.
 /// </remarks>
 [CanBeNull]
 public string Name { get; set; }
 /// <summary>
 /// Gets or sets markup extension converter type.
 /// </summary>
 public Type MarkupExtensionConverter { get; set; }
 /// <summary>
 /// Gets or sets singleton container specification.
 /// </summary>
 public Type[] SingletonContainers { get; set; }
}
// namespace zaldaNia.GraphML {
}
