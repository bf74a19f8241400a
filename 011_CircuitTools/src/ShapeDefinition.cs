/*
 * Gathers a shape's text, offset, scale, rotation, elements and points into one mutable record of
 * public fields.
 */
using System.Collections.Generic;

internal sealed class ShapeDefinition
{
    public string Title;
    public string Category;
    public string Source;
    public double OffsetX;
    public double OffsetY;
    public double ScaleX;
    public double ScaleY;
    public double Rotation;
    /// <summary>
    /// Unlike Title, Category and Source, these start as empty strings rather than null.
    /// </summary>
    public string Prefix = string.Empty;
    public string Suffix = string.Empty;
    public string Notes = string.Empty;
    public List<Vector3D> Elements = new List<Vector3D>();
    public List<(double, double)> Points = new List<(double, double)>();
}
