/*
 * Shared JSON serializer settings plus a record for a named area label with an optional position,
 * boundary points and a layer.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static partial class AreaReport
{
    /// <summary>
    /// Writes compact JSON and leaves out any property whose value is null.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed record AreaLabel
    {
        private readonly string labelName;
        private readonly (double, double)? position;
        private readonly List<Vector3D> boundary;
        private readonly string layer;

        public AreaLabel(string name, (double, double)? position, List<Vector3D> boundary, string layer)
        {
            labelName = name;
            this.position = position;
            // Stores the caller's list by reference, so later changes to it show through this
            // label.
            this.boundary = boundary;
            this.layer = layer;
        }

        public string Name
        {
            get => labelName;
            // Lets an object initializer or with-expression replace the name set by the
            // constructor.
            init => labelName = value;
        }
    }
}
