/*
 * Wraps a layout node and a rectangle as a plane object. Node and bounds are fixed at
 * construction, while the tag slot can be read and replaced at any time by code handling the
 * object.
 */
using System.Runtime.CompilerServices;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
namespace W3
{
    internal sealed class NodePlaneObject : IPlaneObject
    {
        private readonly Node node;
        private readonly RectD bounds;
        /// <summary>
        /// Stays null until SetTag is called.
        /// </summary>
        private object tag = null;
        internal NodePlaneObject(Node node, RectD bounds)
        {
            this.node = node;
            this.bounds = bounds;
        }
        [SpecialName]
        public Node GetNode()
        {
            return this.node;
        }
        public RectD Bounds
        {
            get
            {
                return this.bounds;
            }
        }
        [SpecialName]
        public object GetTag()
        {
            return this.tag;
        }
        [SpecialName]
        public void SetTag(object value)
        {
            this.tag = value;
        }
    }
}
