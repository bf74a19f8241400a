/*
 * Immutable row for the address window, holding a label, an address and the UTC time at which the
 * row was created.
 */
using System;
using System.Windows.Media;

namespace zalrora.App.Models
{
    public class HatchAddress
    {
        public DateTime Timestamp { get; }
        public String Address { get; }
        public string Message { get; }
        /// <summary>
        /// Not assigned in this class, so it stays null.
        /// </summary>
        public Brush MessageBrush { get; }
        public static HatchAddress ForInfo(String t, String a) => new HatchAddress(t, a);

        public HatchAddress(String t, String a)
        {
            Timestamp = DateTime.UtcNow;
            Message = t;
            Address = a;
        }
    }
}
