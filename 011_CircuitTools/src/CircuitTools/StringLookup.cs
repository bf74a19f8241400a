/// <summary>
/// Stands for the plug-in's hidden-string table. The texts are not decoded: each call returns a
/// placeholder made from its argument.
/// </summary>
internal static class StringLookup
{
	public static string LookupString(int id) => "LookupString" + id;

	public static string LookupString(long id) => "LookupString" + id;
}
