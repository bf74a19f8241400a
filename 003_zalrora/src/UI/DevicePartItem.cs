/*
 * Immutable record of three strings: a label, a drawing and a handle, all fixed at construction.
 */
using System.Diagnostics;

namespace zalrora.UI
{
    public sealed class DevicePartItem
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string label;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string drawing;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly string handle;
        /// <summary>
        /// Values are stored exactly as given, without checks, so null or empty arguments come back
        /// unchanged from the properties.
        /// </summary>
        public DevicePartItem(string label, string drawing, string handle)
        {
            this.label = label;
            this.drawing = drawing;
            this.handle = handle;
        }

        public string Label
        {
            get
            {
                return this.label;
            }
        }

        public string Drawing
        {
            get
            {
                return this.drawing;
            }
        }

        public string Handle
        {
            get
            {
                return this.handle;
            }
        }
    }
}
