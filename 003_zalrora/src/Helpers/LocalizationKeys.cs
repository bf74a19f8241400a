// LocalizationKeys stands for the class that held this code's hidden strings. Each member returns a
// placeholder made from its own name and argument, never the hidden text.
public static class LocalizationKeys
{
    public static string λt(int id) => "λt" + id;
}
