/*
 * Assigns every node of the graph to a cell of a rowCount by columnCount grid so that connected
 * nodes lie close together, scoring a grid by the Manhattan distance between the ends of each
 * edge. Run fills the grid twenty times, first in hierarchical layering order and then in shuffled
 * order. It moves nodes that have a cell descriptor into that cell, improves each filling by
 * simulated annealing over swaps of the other nodes, and keeps the cheapest grid. The rowOf,
 * columnOf and nodeCost mappers mirror the grid and must be updated on every move. Without fixed
 * cells, AssignCells then runs a hierarchical layout that stops after sequencing.
 */
namespace W3;

using System;
using MathLib        = System.Math;
using Tick           = System.DateTime;

using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Layout.Grid;

internal sealed class GridCellAssigner
{
    /// <summary>
    /// Writes a row and column only for nodes that hold a grid cell in the best grid; a node left
    /// out of the grid keeps whatever the mappers already held.
    /// </summary>
    internal static void AssignCells(LayoutGraph graph, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors, int rowCount, int columnCount, IMapper<Node, int> rowIndices, IMapper<Node, int?> columnIndices, TimeSpan maximumDuration)
    {
        new GridCellAssigner().Run(graph, rowCount, columnCount, cellDescriptors, rowIndices, columnIndices, maximumDuration);
        // When any node has a cell descriptor, the annealed cells are final and the hierarchical
        // pass is skipped.
        if (HasFixedCells(graph, cellDescriptors))
        {
            return;
        }
        // Registers rowIndices as the given layer input and columnIndices as the sequence index
        // result; the returned handles put back the previous item data once the layout has run.
        var layerIndexData = graph.Context.MapItemData(GivenLayersAssigner.LayerIndexDataKey, rowIndices);
        var sequenceIndexData = graph.Context.MapItemData(HierarchicalLayout.SequenceIndexResultDataKey, columnIndices);
        new HierarchicalLayout
        {
            FromScratchLayeringStrategy = LayeringStrategy.UserDefined,
            Core = {
                StopAfterSequencing = true
            }
        }.ApplyLayout(graph);
        layerIndexData.Restore();
        sequenceIndexData.Restore();
    }

    /// <summary>
    /// Current cell of each node, stored in arrays sized to the node count.
    /// </summary>
    private IMapper<Node, int> columnOf;
    private IMapper<Node, int> rowOf;
    /// <summary>
    /// Cached ComputeCost value per node; it is filled by ComputeTotalCost and updated for both
    /// nodes of an accepted swap.
    /// </summary>
    private IMapper<Node, double> nodeCost;
    private Tick startTime;
    private TimeSpan maximumDuration;
    private LayoutAbortController abortController;

    private GridCellAssigner()
    {
    }

    /// <summary>
    /// A null mapper counts as having no fixed cells; otherwise the loop stops at the first node
    /// with a descriptor.
    /// </summary>
    private static bool HasFixedCells(LayoutGraph graph, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors)
    {
        if (cellDescriptors == null)
        {
            return false;
        }
        foreach (var node in graph.Nodes)
        {
            if (cellDescriptors[node] != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stops on either the time budget measured from startTime or a request from the layout's abort
    /// controller.
    /// </summary>
    private bool CanContinue()
    {
        if (TimeLimitClock.Elapsed(startTime) > maximumDuration || abortController.Check())
        {
            return false;
        }
        return true;
    }

    private void Run(LayoutGraph graph, int rowCount, int columnCount, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors, IMapper<Node, int> rowIndices, IMapper<Node, int?> columnIndices, TimeSpan duration)
    {
        // A null cell is empty; cells stay null when there are fewer nodes than rowCount times
        // columnCount.
        var grid = ArrayOps.NewJaggedArray<Node>(rowCount, columnCount);
        maximumDuration = duration;
        startTime = TimeLimitClock.Start();
        abortController = graph.Context.LayoutAbortController;
        rowOf = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
        columnOf = W3.ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
        nodeCost = W3.ArrayMappers.CreateNodeMapper<double>(new double[graph.Nodes.Count]);
        // The fixed seed makes the shuffles and acceptance draws repeat for the same input.
        var random = new RandomSource(42L);
        double bestCost = double.MaxValue;
        var bestGrid = ArrayOps.NewJaggedArray<Node>(rowCount, columnCount);
        var nodes = graph.Collect_All_Nodes();
        Node[] movableNodes = GetMovableNodes(nodes, cellDescriptors);
        for (int round = 0; round < 20; round++)
        {
            if (round == 0)
            {
                FillByLayering(grid, nodes, graph);
            }
            else
            {
                FillShuffled(grid, nodes, random);
            }
            UpdatePositions(grid);
            // Must follow UpdatePositions, because PlaceFixedNodes reads rowOf and columnOf to
            // clear or swap a node's old cell.
            PlaceFixedNodes(grid, graph, cellDescriptors);
            // With zero or one movable node no swap is possible, so the first filled grid is used
            // directly and bestGrid refers to grid itself.
            if (movableNodes.Length <= 1)
            {
                bestGrid = grid;
                break;
            }
            double cost = Anneal(grid, movableNodes, graph, random);
            if (cost < bestCost)
            {
                // Cells are copied rather than the array reference kept, because grid is refilled
                // in the next round.
                for (int row = 0; row < rowCount; row++)
                {
                    for (int column = 0; column < bestGrid[row].Length; column++)
                    {
                        bestGrid[row][column] = grid[row][column];
                    }
                }
                bestCost = cost;
            }
            // The time check follows the round, so at least one round always completes.
            if (!CanContinue())
            {
                break;
            }
        }
        for (int row = 0; row < rowCount; row++)
        {
            for (int column = 0; column < bestGrid[row].Length; column++)
            {
                Node node = bestGrid[row][column];
                if (node != null)
                {
                    rowIndices[node] = row;
                    columnIndices[node] = column;
                }
            }
        }
    }

    /// <summary>
    /// A null mapper makes every node movable and returns the input array itself.
    /// </summary>
    private Node[] GetMovableNodes(Node[] nodes, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors)
    {
        if (cellDescriptors == null)
        {
            return nodes;
        }
        var result = new YList<Node>();
        for (int index = 0; index < nodes.Length; index++)
        {
            Node node = nodes[index];
            if (cellDescriptors[node] == null)
            {
                result.Add(node);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Runs at 43 temperatures, from 100 down by a factor of 0.85 while above 0.1, each with
    /// max(1000, 20 × node count) random pairs; 30 nodes get 1000 pairs and 100 nodes get 2000.
    /// </summary>
    private double Anneal(Node[][] grid, Node[] movableNodes, LayoutGraph graph, RandomSource random)
    {
        double totalCost = ComputeTotalCost(graph);
        int iterations = MathLib.Max(1000, 20 * graph.Nodes.Count);
        for (double temperature = 100; temperature > 0.1 && CanContinue(); temperature *= 0.85)
        {
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                Node first = movableNodes[random.PNoX(movableNodes.Length)];
                Node second = movableNodes[random.PNoX(movableNodes.Length)];
                if (first != second)
                {
                    // The change is measured on the two swapped nodes only, by recomputing their
                    // costs at the new positions.
                    double oldCost = nodeCost[first] + nodeCost[second];
                    Swap(first, second, grid);
                    double firstCost = ComputeCost(first);
                    double secondCost = ComputeCost(second);
                    double delta = firstCost + secondCost - oldCost;
                    if (Accept(delta, temperature, random))
                    {
                        totalCost += delta;
                        nodeCost[first] = firstCost;
                        nodeCost[second] = secondCost;
                    }
                    else
                    {
                        // A rejected swap is undone by swapping back, which restores both the grid
                        // and the position mappers.
                        Swap(first, second, grid);
                    }
                }
            }
        }
        return totalCost;
    }

    /// <summary>
    /// Both positions are read before any write, so two filled cells exchange cleanly.
    /// </summary>
    private void Swap(Node first, Node second, Node[][] grid)
    {
        int firstRow = rowOf[first];
        int firstColumn = columnOf[first];
        int secondRow = rowOf[second];
        int secondColumn = columnOf[second];
        grid[firstRow][firstColumn] = second;
        SetPosition(second, firstRow, firstColumn);
        grid[secondRow][secondColumn] = first;
        SetPosition(first, secondRow, secondColumn);
    }

    /// <summary>
    /// Improvements are always taken; a worse move is taken with probability
    /// e^(-delta/temperature), so delta 10 passes about 90% of draws at temperature 100 but about
    /// 0.005% at temperature 1.
    /// </summary>
    private bool Accept(double delta, double temperature, RandomSource random)
    {
        if (delta <= 0)
        {
            return true;
        }
        return MathLib.Exp(-delta / temperature) >= random.NextDouble();
    }

    private void UpdatePositions(Node[][] grid)
    {
        for (int row = 0; row < grid.Length; row++)
        {
            for (int column = 0; column < grid[row].Length; column++)
            {
                Node node = grid[row][column];
                if (node != null)
                {
                    rowOf[node] = row;
                    columnOf[node] = column;
                }
            }
        }
    }

    /// <summary>
    /// Fills cells row by row from the node array after random.HRJ is called on it; this is the
    /// same fill order that FillByLayering uses.
    /// </summary>
    private void FillShuffled(Node[][] grid, Node[] nodes, RandomSource random)
    {
        random.HRJ(nodes);
        int next = 0;
        for (int row = 0; row < grid.Length; row++)
        {
            for (int column = 0; column < grid[0].Length; column++)
            {
                grid[row][column] = next < nodes.Length ? nodes[next++] : null;
            }
        }
    }

    /// <summary>
    /// A node whose target cell is empty leaves its old cell empty; one whose cell is taken trades
    /// places with the occupant, and the occupant is moved to the node's old cell.
    /// </summary>
    private void PlaceFixedNodes(Node[][] grid, LayoutGraph graph, IMapper<Node, LayoutGrid.CellDescriptor> cellDescriptors)
    {
        if (cellDescriptors == null)
        {
            return;
        }
        foreach (Node node in graph.Nodes)
        {
            LayoutGrid.CellDescriptor cell = cellDescriptors[node];
            if (cell != null)
            {
                int row = cell.Row.Index;
                int column = cell.Column.Index;
                Node occupant = grid[row][column];
                if (occupant == null)
                {
                    grid[rowOf[node]][columnOf[node]] = null;
                    grid[row][column] = node;
                    SetPosition(node, row, column);
                }
                else if (occupant != node)
                {
                    Swap(node, occupant, grid);
                }
            }
        }
    }

    private void SetPosition(Node node, int row, int column)
    {
        rowOf[node] = row;
        columnOf[node] = column;
    }

    /// <summary>
    /// Runs a hierarchical layout that stops after layering, then stable-sorts the nodes by layer
    /// and breaks ties by in-degree minus out-degree. It fills the grid row by row, so layers do
    /// not map to rows; with three columns and layers 0,0,1,1,2, row 0 holds both layer 0 nodes and
    /// one layer 1 node.
    /// </summary>
    private void FillByLayering(Node[][] grid, Node[] nodes, LayoutGraph graph)
    {
        CompositeMapper<Node, int?> layerIndices = graph.Context.MapItemData<int?>(HierarchicalLayout.LayerIndexResultDataKey, (IMapper<Node, int?>) null);
        var layout = new HierarchicalLayout();
        // Large graphs with more than 1000 edges use BFS layering instead of the optimal layering.
        if (graph.Edges.Count > 1000)
        {
            layout.FromScratchLayeringStrategy = LayeringStrategy.Bfs;
        }
        else
        {
            layout.FromScratchLayeringStrategy = LayeringStrategy.HierarchicalOptimal;
        }
        layout.Core.StopAfterLayering = true;
        layout.ApplyLayout(graph);
        ArrayOps.StableSort<Node>(nodes, (Node first, Node second) =>
        {
            int? firstLayer = layerIndices[first];
            int? secondLayer = layerIndices[second];
            // A node without a layer index sorts as layer 0.
            int result = IEnumerableExtensions.Compare(firstLayer.GetValueOrDefault(), secondLayer.GetValueOrDefault());
            if (result == 0)
            {
                int firstBalance = first.InDegree - first.OutDegree;
                int secondBalance = second.InDegree - second.OutDegree;
                return IEnumerableExtensions.Compare(firstBalance, secondBalance);
            }
            return result;
        });
        // Restores the layer result data that was mapped for the sort.
        layerIndices.Restore();
        int next = 0;
        for (int row = 0; row < grid.Length; row++)
        {
            for (int column = 0; column < grid[0].Length; column++)
            {
                grid[row][column] = next < nodes.Length ? nodes[next++] : null;
            }
        }
    }

    /// <summary>
    /// Must run before annealing so that nodeCost holds a value for every node.
    /// </summary>
    private double ComputeTotalCost(LayoutGraph graph)
    {
        double total = 0;
        foreach (Node node in graph.Nodes)
        {
            double cost = ComputeCost(node);
            nodeCost[node] = cost;
            total += cost;
        }
        return total;
    }

    /// <summary>
    /// Sums the Manhattan distance to the other end of each incoming and outgoing edge and skips
    /// self-loops. A node at row 1, column 2 with a source at row 0, column 0 adds 2 + 1 = 3; each
    /// edge is counted once at each end.
    /// </summary>
    private double ComputeCost(Node node)
    {
        int row = rowOf[node];
        int column = columnOf[node];
        double cost = 0;
        for (Edge edge = node.FirstInEdge; edge != null; edge = edge.NextLinked)
        {
            if (!edge.SelfLoop)
            {
                cost += MathLib.Abs(column - columnOf[edge.source]) + MathLib.Abs(row - rowOf[edge.source]);
            }
        }
        for (Edge edge = node.FirstOutEdge; edge != null; edge = edge.Next)
        {
            if (!edge.SelfLoop)
            {
                cost += MathLib.Abs(column - columnOf[edge.target]) + MathLib.Abs(row - rowOf[edge.target]);
            }
        }
        return cost;
    }
}
