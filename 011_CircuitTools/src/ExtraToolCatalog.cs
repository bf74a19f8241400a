/*
 * Defines one shared JSON serializer setting for the catalog that leaves null-valued properties
 * out of written output.
 */
using System.Text.Json;

internal static partial class ExtraToolCatalog
{
     /// <summary>
     /// Being static, this one instance and its metadata cache are shared by every call that uses
     /// it.
     /// </summary>
     private static readonly System.Text.Json.JsonSerializerOptions serializerOptions =
         new System.Text.Json.JsonSerializerOptions
         {
             DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
         };
}
