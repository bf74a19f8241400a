/*
 * Immutable row for the address window, holding a label, an address and the UTC time at which it
 * was created. Its brush is not assigned and stays null.
 */
using System;
using System.Windows.Media;

namespace zalrora.Infrastructure
{
    public class HatchAddress
    {
        public DateTime Timestamp { get; }
        public String Address { get; }
        public string Message { get; }
        public Brush MessageBrush { get; }
        public static HatchAddress ForInfo(String t,String a) => new HatchAddress(t,a);
       

     
        public HatchAddress(String t,String a)
        {
            Timestamp = DateTime.UtcNow;
            Message = t;
            Address = a;
        }
    }
}
