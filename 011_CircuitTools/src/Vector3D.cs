/// <summary>
/// Immutable three-coordinate value with value equality, where z defaults to zero.
/// </summary>
internal readonly record struct Vector3D
{
    private readonly double x;
    private readonly double y;
    private readonly double z;

    public Vector3D(double x, double y, double z = 0d)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }
}
