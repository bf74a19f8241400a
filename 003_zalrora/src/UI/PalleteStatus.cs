/*
 * Holds the active palette name in one static, process-wide property.
 */
namespace zalrora.UI;
public class PalleteStatus
{
    public static string ActivePalette { get; set; }
}
