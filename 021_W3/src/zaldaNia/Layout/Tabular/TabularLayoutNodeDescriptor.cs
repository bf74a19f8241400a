using System;
using zaldaNia.Annotations;
using zaldaNia.Layout.Tabular;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Tabular
{
  /// <summary>
  /// Holds properties that configure <see cref="TabularLayout"/>.
  /// </summary>
  public sealed class TabularLayoutNodeDescriptor
  {
    /// <summary>
    /// Both alignments default to 0.5, which centers the node in its cell.
    /// </summary>
    private double verticalAlignment = 0.5;

    private double horizontalAlignment = 0.5;

    /// <summary>
    /// Gets or sets the alignment of the node inside its cell relative to the node height.
    /// </summary>
    /// <value>
    /// The vertical alignment.  0 means that <see cref="TabularLayout"/> tries to place the node at the top of the cell, 0.5 means
    /// that the node is centered vertically in the cell, and 1 means that <see cref="TabularLayout"/> tries to place the node at
    /// the bottom of the cell.
    /// </value>
    public double VerticalAlignment 
    {
      get { return verticalAlignment; }
      set
      {
        // Values outside [0,1] throw an ArgumentException and leave the old value in place; NaN
        // passes this check, since both comparisons are false.
        if(value < 0 || value > 1) 
        {
          throw new ArgumentException("Vertical alignment must be in [0,1]");
        }
        verticalAlignment = value;
      }
    }
    /// <summary>
    /// Gets or sets the alignment of the node inside its cell relative to the node width.
    /// </summary>
    /// <value>
    /// The horizontal alignment. 0 means that <see cref="TabularLayout"/> tries to place the node at the left side of the cell, 0.5
    /// means that the node is centered horizontally in the cell, and 1 means that <see cref="TabularLayout"/> tries to place the node
    /// at the right side of the cell.
    /// </value>
    public double HorizontalAlignment 
    {
      get { return horizontalAlignment; }
      set
      {
        if(value < 0 || value > 1) 
        {
          throw new ArgumentException("Horizontal alignment must be in [0,1]");
        }
        horizontalAlignment = value;
      }
    }
    /// Returns a copy of this instance
    /// <returns>a deep copy of this instance</returns>
    [NotNull]
    public TabularLayoutNodeDescriptor CreateCopy() 
    {
      // The copy is made through the setters, so it passes the same range checks as the source.
      return new TabularLayoutNodeDescriptor() {
          VerticalAlignment = VerticalAlignment,
          HorizontalAlignment = HorizontalAlignment
      };
    }
  }
}
