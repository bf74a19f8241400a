// StringCache stands for the class that held this code's hidden strings (table, column and type
// names, command texts, log messages). Each member returns a placeholder made from its own name
// and argument, never the hidden text.
public static class StringCache
{
    public static string jh(int id) => "jh" + id;

    public static string dra => "dra";

    public static string drc => "drc";

    public static string drd => "drd";

    public static string dre => "dre";
}
