using System;

namespace W3
{
  /// <summary>
  /// Represents the subset of the number line between two points.
  /// The interval can be open at both ends or at one end, or closed.
  /// </summary>
  internal class NumberLineInterval
  {
    /// <summary>
    /// A property used to specify the starting point coordinate of the interval.
    /// </summary>
    public double Start { get; set; }

    /// <summary>
    /// A property used to specify the ending point coordinate of the interval.
    /// </summary>
    public double End { get; set; }

    #region "Interval constructor"

    /// <summary>
    /// Creates an instance of an Interval representing the subset of the number line between Start and End
    /// containing All the points between them according to the values of isLeftClosed and isRightClosed.
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    /// <param name="isLeftClosed">whether the start point is a closed end-point</param>
    /// <param name="isRightClosed">whether the end point is a closed end-point</param>
    public NumberLineInterval(double start, double end, bool isLeftClosed = false, bool isRightClosed = false)
    {
      Start = start;
      End = end;
      // Both end points are open unless the caller says otherwise.
      this.leftClosed = isLeftClosed;
      this.rightClosed = isRightClosed;
    }

    #endregion

    /// <summary>
    /// Returns the middle value of the interval from Start to End.
    /// </summary>
    /// <returns>the middle value of the interval</returns>
    public double e7tD()
    {
      // With the default constructor values this can be outside the interval if Start is greater
      // than End, because nothing here enforces Start <= End.
      return (Start + End) / 2;
    }

    #region "Boolean Flags"

    /// <summary>
    /// The Boolean flag remembering if the left  point is a closed 
    /// end-point of the interval.  True if closed, False if open. 
    /// </summary>
    private bool leftClosed;

    /// <summary>
    /// The Boolean flag remembering if the right  point is a closed 
    /// end-point of the interval.  True if closed, False if open. 
    /// </summary>
    private bool rightClosed;

    /// <summary>
    /// returns true if the left end point of the interval is closed
    /// </summary>
    /// <returns></returns>
    public bool r7tT()
    {
      return leftClosed;
    }

    /// <summary>
    /// sets the flag for the left end point of the interval (closed or open)
    /// </summary>
    /// <param name="value">true if the left end point is closed</param>
    public void S7tv(bool value)
    {
      leftClosed = value;
    }

    /// <summary>
    /// returns true if the right end point of the interval is closed
    /// </summary>
    /// <returns></returns>
    public bool H7tH()
    {
      return rightClosed;
    }

    /// <summary>
    /// sets the flag for the right end point of the interval (closed or open)
    /// </summary>
    /// <param name="value">true if the right end point is closed</param>
    public void D7ta(bool value)
    {
      rightClosed = value;
    }

    #endregion

    #region "Misc functions"

    /// <summary>
    /// returns the distance between Start and End endpoints
    /// </summary>
    /// <returns>the distance between Start and End endpoints</returns>
    public double I7tc()
    {
      // Negative when End is less than Start; this is not checked.
      return End - Start;
    }

    #endregion

    #region Overrides of Object

    public override string ToString()
    {
      // The brackets follow the standard notation: a closed left end prints '[' and a closed right
      // end prints ']'.
      return string.Format("{0}{1}, {2}{3}",
          r7tT() ? '[' : '(',
          Start, End,
          H7tH() ? ']' : ')');
    }

    /// <summary>
    /// Retrieves the number of bound ends.
    /// </summary>
    /// <returns>The number of bound ends of the interval</returns>
    public int V7tq()
    {
      // Gives 0, 1 or 2.
      return (r7tT() ? 1 : 0) + (H7tH() ? 1 : 0);
    }

    #endregion
  }
}
