/*
 * Copies a spacing value from the area data into the wrapped orthogonal layout's grid spacing,
 * rounding it up to a whole number.
 */
using System;
using System.Runtime.CompilerServices;
using zaldaNia.Layout;
using zaldaNia.Layout.Orthogonal;
namespace W3
{
    internal sealed class GridSpacingConfigurator : IAreaLayoutConfigurator
    {
        private readonly OrthogonalLayout orthogonalLayout;
        internal GridSpacingConfigurator(OrthogonalLayout orthogonalLayout) : base()
        {
            this.orthogonalLayout = orthogonalLayout;
        }
        public void WNiG(WWzV data)
        {
            // Ceiling rounds fractional values up before the int cast, so 12.2 gives a grid
            // spacing of 13.
            this.orthogonalLayout.GridSpacing = (int)System.Math.Ceiling(data.BWzp());
        }
    }
}
