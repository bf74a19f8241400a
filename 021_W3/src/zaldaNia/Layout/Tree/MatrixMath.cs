// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>
  /// 2x2 matrices and 2D row vectors for turning and mirroring subtree shapes (screen
  /// coordinates: y grows downwards). A vector is transformed as v * M.
  /// </summary>
  public partial class MatrixMath
  {
    internal partial class Matrix
    {
      private readonly double[,] values;

      internal Matrix(double m00, double m01, double m10, double m11)
      {
        values = new double[,] { { m00, m01 }, { m10, m11 } };
      }

      internal double Get(int row, int column) => values[row, column];

      /// <summary>The matrix that applies the given transform to a row vector.</summary>
      internal static Matrix FromTransform(SubtreeTransform transform)
      {
        switch (transform)
        {
          case SubtreeTransform.FlipX:
            return new Matrix(-1, 0, 0, 1);
          case SubtreeTransform.FlipY:
            return new Matrix(1, 0, 0, -1);
          case SubtreeTransform.Rotate180:
            return new Matrix(-1, 0, 0, -1);
          case SubtreeTransform.RotateLeft:
            // (1, 0) (right) becomes (0, -1) (up).
            return new Matrix(0, -1, 1, 0);
          case SubtreeTransform.RotateRight:
            // (1, 0) (right) becomes (0, 1) (down).
            return new Matrix(0, 1, -1, 0);
          case SubtreeTransform.RotateLeftFlipY:
            return new Matrix(0, 1, 1, 0);
          case SubtreeTransform.RotateRightFlipY:
            return new Matrix(0, -1, -1, 0);
          default:
            return new Matrix(1, 0, 0, 1);
        }
      }

      internal Matrix Transposed() => new Matrix(values[0, 0], values[1, 0], values[0, 1], values[1, 1]);

      internal Vector GetRow(int row) => Vector.Create(values[row, 0], values[row, 1]);
    }

    internal sealed class Vector
    {
      private readonly double x;
      private readonly double y;

      private Vector(double x, double y)
      {
        this.x = x;
        this.y = y;
      }

      internal static Vector Create(double x, double y) => new Vector(x, y);

      internal static Vector FromPoint(PointD point) => new Vector(point.X, point.Y);

      /// <summary>
      /// The unit vector pointing to the side with the given index: 0 top, 1 right, 2 bottom,
      /// 3 left (the order of a subtree shape's border lines).
      /// </summary>
      internal static Vector FromDirection(ParentConnectorDirection side)
      {
        switch ((int) side)
        {
          case 0:
            return new Vector(0, -1);
          case 1:
            return new Vector(1, 0);
          case 2:
            return new Vector(0, 1);
          default:
            return new Vector(-1, 0);
        }
      }

      /// <summary>The side index (see <see cref="FromDirection"/>) this vector points to.</summary>
      internal int ToSideIndex()
      {
        if (System.Math.Abs(y) >= System.Math.Abs(x))
        {
          return y < 0 ? 0 : 2;
        }
        return x > 0 ? 1 : 3;
      }

      internal double Get(int index) => index == 0 ? x : y;

      internal double Sum() => x + y;

      internal Vector Multiply(Matrix matrix)
      {
        return new Vector(x * matrix.Get(0, 0) + y * matrix.Get(1, 0), x * matrix.Get(0, 1) + y * matrix.Get(1, 1));
      }
    }
  }
}
