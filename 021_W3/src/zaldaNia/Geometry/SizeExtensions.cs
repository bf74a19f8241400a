using zaldaNia.Annotations;

namespace zaldaNia.Geometry
{
  /// <summary>
  /// Provides extension methods for <see cref="ISize"/> and <see cref="IMutableSize"/> instances.
  /// </summary>
  public static class SizeExtensions
  {
    /// <summary>
    /// Provides a <see cref="SizeD"/> instance with the same layout and dimensions as this instance.
    /// </summary>
    /// <returns>A new <see cref="SizeD"/> instance with the same size.</returns>
    /// <seealso cref="ISize">ISize.</seealso>
    /// <seealso cref="SizeD">SizeD.</seealso>
    /// <seealso cref="IMutableSize">IMutableSize.</seealso>
    public static SizeD ToSizeD([NotNull] this ISize size) => new SizeD(size.Width, size.Height);

    /// <summary>
    /// Determines whether this size is the empty size <see cref="SizeD.Empty"/>.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if and only if <code>size.Width &lt; 0 || size.Height &lt; 0</code>.
    /// </returns>
    public static bool IsEmpty([NotNull] this ISize size) => size.Width < 0 || size.Height < 0;

    /// <summary>
    /// Sets the size properties <see cref="IMutableSize.Width"/> and <see cref="IMutableSize.Height"/>
    /// simultaneously.
    /// </summary>
    /// <param name="size">The size instance</param>
    /// <param name="newWidth">The new width.</param>
    /// <param name="newHeight">The new height.</param>
    /// <seealso cref="IMutableSize">IMutableSize implementations</seealso>
    /// <seealso cref="ISize">ISize.</seealso>
    /// <seealso cref="IMutableSize">IMutableSize.</seealso>
    public static void SetSize([NotNull] this IMutableSize size, double newWidth, double newHeight)
    {
      // The two assignments are separate, so observers of IMutableSize may briefly see the new
      // width with the old height.
      size.Width = newWidth;
      size.Height = newHeight;
    }

    /// <summary>
    /// Sets the size properties <see cref="IMutableSize.Width"/> and <see cref="IMutableSize.Height"/>
    /// simultaneously.
    /// </summary>
    /// <param name="size">The size instance</param>
    /// <param name="newSize">The new size.</param>
    /// <seealso cref="IMutableSize">IMutableSize implementations</seealso>
    /// <seealso cref="ISize">ISize.</seealso>
    /// <seealso cref="IMutableSize">IMutableSize.</seealso>
    public static void SetSize([NotNull] this IMutableSize size, [NotNull] ISize newSize)
    {
      size.Width = newSize.Width;
      size.Height = newSize.Height;
    }
  }
}
