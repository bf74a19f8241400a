// These classes stands for a class that held this code's hidden strings. Each member returns a
// placeholder made from its own name and argument, never the hidden text.
public static class surs
{
    public static string o => "o";
    public static string p => "p";
    public static string q => "q";
    public static string r => "r";
    public static string s => "s";
    public static string t => "t";
    public static string u => "u";
    public static string v => "v";
    public static string w => "w";
    public static string x => "x";
    public static string y => "y";
    public static string z => "z";
    public static string aa => "aa";
    public static string ab => "ab";
    public static string ac => "ac";
    public static string ad => "ad";
    public static string ae => "ae";
}

public static class sts
{
    public static string c => "c";
    public static string d => "d";
    public static string e => "e";
}

public static class fcs
{
    public static string r => "r";
    public static string s => "s";
}

public static class amtStrings
{
    public static string mx(int id) => "mx" + id;
}

public static class AssistantStrings
{
    public static string S(int id) => "S" + id;
}
