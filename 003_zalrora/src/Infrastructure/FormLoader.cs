/*
 * Static class in the Infrastructure namespace that declares no members.
 */
using System.Windows;
using System.Windows.Controls;

namespace zalrora.Infrastructure
{
    public static class FormLoader
    {
    }
}
