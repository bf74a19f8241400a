/*
 * Subtree placements that stack a parent's children vertically, plus an edge comparer by target
 * center x. During DetermineCandidates each placement derives (height, width) pairs from child
 * sizes and step functions and offers them via AddCandidate; Apply later turns the parent's chosen
 * functions into its final size and placement type. VerticalPlacement keeps the layouter in a
 * field that its sort comparison reads, so that field must be set before SortChildren runs.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Tree {
internal class VerticalLeafsPlacement : SubtreePlacement {
public override void DetermineCandidates (Node parent, StepFunction minSeparation, StepFunction preferredSeparation, StepFunction[] sortOrderPriorities, GenericTreeLayoutContext layouter ){
int totalHeight = 0;
int maxRowWidth = 0;
int rowWidth = 0;
int childCount = 0;
int childHeight = 0;
Node[] children = LinkedItemEnumerableExtensions . ToArray < Node > ( parent . Children );
// Pairs children into rows of two: every even index closes the previous row, so widths 30, 40, 50
// yield rows of 70 and 50, and maxRowWidth ends at 70.
for ( int childIndex = 0; childIndex < children . Length; ++ childIndex ) {
SizeD size = layouter . GetSize ( children [ childIndex ]);
totalHeight = ( int) ( totalHeight + size . Height );
childHeight = ( int) size . Height;
if ( childCount % 2 == 0 ) {
maxRowWidth = Math . Max ( maxRowWidth, rowWidth );
rowWidth = 0;
}
rowWidth = ( int) ( rowWidth + size . Width );
++ childCount;
}
maxRowWidth = Math . Max ( maxRowWidth, rowWidth );


SizeD parentSize = layouter . GetSize ( parent );
// Halves the summed height for two columns, then rounds up to a multiple of the last child's
// height: heights 20, 20, 20 give 60, halved to 30, raised to 40.
totalHeight = ( int) Math . Ceiling ( totalHeight * 0.5 );
while ( totalHeight % childHeight != 0 ) {
++ totalHeight;
}
int height = ( int) ( totalHeight + parentSize . Height );
if ( height < preferredSeparation . GetLimit ( ) ) {
AddCandidate ( height, maxRowWidth, preferredSeparation, minSeparation, sortOrderPriorities );
}
}
public override void Apply ( Node parent, SizeD preferredSize, GenericTreeLayoutContext layouter ){
}

public override PlacementType GetPlacementType () {
return PlacementType.VerticalLeafs;
}
}
internal class VerticalPlacement : SubtreePlacement {
private GenericTreeLayoutContext currentLayouter;
public override void DetermineCandidates ( Node parent, StepFunction minSeparation, StepFunction preferredSeparation, StepFunction[] sortOrderPriorities, GenericTreeLayoutContext layouter ){
currentLayouter = layouter;


SortChildren ( layouter, parent, CompareByOrder );


SizeD parentSize = layouter . GetSize ( parent );

int parentWidth = ( int) parentSize . Width;
int parentHeight = ( int) parentSize . Height;
Node[] children = LinkedItemEnumerableExtensions.ToArray<Node>(parent.Children);
StepFunction[] widthFunctions = new StepFunction[children.Length];
StepFunction[] heightFunctions = new StepFunction[children.Length];

layouter.InitChildFunctions(children, heightFunctions, widthFunctions);
// Tries each total width above the parent's; children sit beside the parent column, so each gets
// width minus parentWidth.
for ( int width = parentWidth + 1; width < layouter . GetMaxWidth (  ); ++ width ) {
int height = parentHeight;
int requiredWidth = parentWidth;
for ( int childIndex = 0; childIndex < children . Length; ++ childIndex ) {
int childHeight = layouter . GetChildHeight ( children [ childIndex ], width - parentWidth, heightFunctions [ childIndex ]);
height += childHeight;
// Widths of children that would push past the maximum height are ignored, and such a width yields
// no candidate anyway.
if ( height < layouter . GetMaxHeight (  )) {
requiredWidth = Math . Max ( requiredWidth, widthFunctions [ childIndex ]. Evaluate ( childHeight ) + parentWidth );
}
}


if ( height < layouter . GetMaxHeight (  ) && requiredWidth < layouter . GetMaxWidth (  ) && requiredWidth <= width ) {
AddCandidate ( height, requiredWidth, preferredSeparation, minSeparation, sortOrderPriorities );
}
}
}
public override void Apply ( Node parent, SizeD preferredSize, GenericTreeLayoutContext layouter ){
StepFunction[] functions = layouter.GetFunctions(parent);
StepFunction heightFunction = layouter.GetHeightFunction(parent);
StepFunction widthFunction = layouter.GetWidthFunction(parent);
SizeD firstChildSize = layouter.GetSize(parent.FirstChild);
// Walks the parent's functions in sequence: width left after the first child, height at that
// width, width at that height, then the placement type at that width.
int availableWidth = (int) (preferredSize.Width - firstChildSize.Width);
int height = heightFunction.Evaluate(availableWidth);
int width = widthFunction.Evaluate(height);
int placementType = functions[PlacementTypeIndex].Evaluate(width);
if (placementType == 3)
{
IMapper<Node, int> columns = layouter.AssignColumns(width, parent);
foreach (Node child in parent.Children)
{
layouter.SetColumn(child, columns[child]);
}
}
layouter.SetPlacementType(parent, (PlacementType) placementType);
layouter.SetSize(parent, new SizeD(width, height));
}
public override PlacementType GetPlacementType () {
return PlacementType.Vertical;
}
/// <summary>
/// Orders edges by their targets' layouter order, read through currentLayouter as assigned in
/// DetermineCandidates.
/// </summary>
private int CompareByOrder ( Edge edge1, Edge edge2 ){
Node node1 = edge1.Target;
Node node2 = edge2.Target;
return Comparisons.Compare(currentLayouter.GetOrder(node1), currentLayouter.GetOrder(node2));
}
}
internal sealed class TargetCenterXComparer : IComparer<Edge> {
public TargetCenterXComparer (){
}


/// <summary>
/// Null edges are ordered by CompareNulls; otherwise this is the same 100x truncated center-x
/// difference as TreeNodeUtil's comparison.
/// </summary>
public int Compare ( Edge edge1, Edge edge2 ){
if ( edge1 == null || edge2 == null ) {
return Comparisons . CompareNulls < Edge > ( edge1, edge2 );
}
Node node1 = edge1.Target;
Node node2 = edge2.Target;
return ( int) ( 100.0 * ( node1.Layout.CenterX - node2.Layout.CenterX ) );
}
}}
