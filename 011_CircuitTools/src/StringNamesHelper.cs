/// <summary>Prompt and progress texts of the spline and attribute commands.</summary>
internal static partial class StringNamesHelper
{
    internal const string SelectPoint = "Select point";

    internal const string UPDATING_ATTRIBUTES_INFO = "Updating attributes...";
}
