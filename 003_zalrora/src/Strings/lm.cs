// Stands for the class that held this code's hidden strings (the chat rail's). Each member returns a
// placeholder made from its own name, never the hidden text.
namespace zalrora.Strings;

public static class lm
{
    public static string s4397 => "s4397";
    public static string s4398 => "s4398";
    public static string s4399 => "s4399";
    public static string s4401 => "s4401";
    public static string s4403 => "s4403";
    public static string s4404 => "s4404";
    public static string s4406 => "s4406";
    public static string s4407 => "s4407";
    public static string s4439 => "s4439";
    public static string s4440 => "s4440";
    public static string s4441 => "s4441";
    public static string s4442 => "s4442";
}
