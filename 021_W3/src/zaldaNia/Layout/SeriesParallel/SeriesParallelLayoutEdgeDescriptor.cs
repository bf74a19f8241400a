using System;
using zaldaNia.Annotations;
namespace zaldaNia.Layout.SeriesParallel{
    /// <summary>
    /// Every setter rejects negative values with ArgumentException. A new descriptor starts with a
    /// minimum length of 0 and first and last segment minimums of 15.
    /// </summary>
    public sealed class SeriesParallelLayoutEdgeDescriptor{
        double minimumLength;
double minimumFirstSegmentLength=15.0;
double minimumLastSegmentLength=15.0;
        public SeriesParallelLayoutEdgeDescriptor(){
}
        /// <summary>
///Specifies the minimum length of this edge.
///</summary>
/// <remarks><p>
///This property may be used to configure an edge length above the normally used minimum.
/// </p></remarks>
///<exception cref="ArgumentException">If the value is negative.</exception>
/// <seealso cref="MinimumFirstSegmentLength">
/// </seealso>
/// <seealso cref="MinimumLastSegmentLength">
/// </seealso>
public double MinimumLength{
get{
return minimumLength;
}
set{
// Zero is allowed; only values below 0 throw.
if(value<0.0){
throw new ArgumentException();
}
minimumLength=value;
}
}
        /// <summary>
///Specifies the minimum length of the first segment of the edge.
///</summary>
/// <remarks><p>
///See <see cref="SeriesParallelLayout.MinimumFirstSegmentLength" />; this property may be used
///to define a different lenght for a specific edge.
/// </p></remarks>
///<exception cref="ArgumentException">Negative minimum first segment length: value</exception>
/// <seealso cref="MinimumLength">
/// </seealso>
/// <seealso cref="MinimumLastSegmentLength">
/// </seealso>
/// <seealso cref="SeriesParallelLayout.MinimumFirstSegmentLength">
/// </seealso>
public double MinimumFirstSegmentLength{
get{
return minimumFirstSegmentLength;
}
set{
// Zero is valid and means no extra first segment. The context sets it to 0 for inner edges.
if(value<0.0){
throw new ArgumentException("Negative minimum first segment length: "+value.ToString());
}
minimumFirstSegmentLength=value;
}
}
        /// <summary>
///Specifies the minimum length of the last segment of the edge.
///</summary>
/// <remarks><p>
///See <see cref="SeriesParallelLayout.MinimumLastSegmentLength" />; this property may be used
///to define a different lenght for a specific edge.
///</p>
///</remarks>
///<exception cref="ArgumentException">Negative minimum last segment length: value</exception>
/// <seealso cref="MinimumLength">
/// </seealso>
/// <seealso cref="MinimumFirstSegmentLength">
/// </seealso>
/// <seealso cref="SeriesParallelLayout.MinimumLastSegmentLength">
/// </seealso>
public double MinimumLastSegmentLength{
get{
return minimumLastSegmentLength;
}
set{
// Zero is valid and is what the context assigns to edges that do not end at the original target.
if(value<0.0){
throw new ArgumentException("Negative minimum last segment length: "+value.ToString());
}
minimumLastSegmentLength=value;
}
}
        [NotNull]
public SeriesParallelLayoutEdgeDescriptor CreateCopy(){
SeriesParallelLayoutEdgeDescriptor copy=new SeriesParallelLayoutEdgeDescriptor();
copy.MinimumFirstSegmentLength=this.MinimumFirstSegmentLength;
copy.MinimumLastSegmentLength=MinimumLastSegmentLength;
copy.MinimumLength=this.MinimumLength;
return copy;
}
    }
}
