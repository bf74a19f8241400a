/*
 * Static class exposing DialogForm, which takes a XAML file path and returns nothing.
 */
using System.Windows;

namespace zalrora.Infrastructure;

public static class Display
{
    public static void DialogForm(string xamlPath)
    {
    }
}
