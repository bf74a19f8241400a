using System;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3 {
	/// <summary>
	/// Holds per-node grid data for one tree layout pass; the constructor fills postorder numbers
	/// and size multiples, so every node has a TreeNodeData entry before any getter runs.
	/// </summary>
	internal class Utc {
		/// <summary>************************* CONSTRUCTION ****************************</summary>
		internal Utc(LayoutGraph graph, IMapper<Node, bool> subtreeRootMap, TreeLayout tLayout) {
			this.graph = graph;
			this.root = TreeAlgorithms.GetRoot(graph); 
			this.subtreeRootMap = subtreeRootMap;
			this.tLayout = tLayout;
			// Node data is created lazily by GetCtcNData, so getters never see a null TreeNodeData, though
			// its array fields stay null until set.
			this.nData = graph.CreateNodeDataMap<TreeNodeData>();
			this.merge = graph.Context.GetItemData(TreeLayout.OutEdgeComparisonDataKey);
      // Runs before DetermineWNGMinMax; both only read the graph, but wng must exist for
      // GetNormalizedHeight.
      DetermineNodeTypes();
      DetermineWNGMinMax();
      SetDeleteSingleNode(false);
		}

		internal bool IsSubtreeRoot(Node node) {
			return subtreeRootMap[node];
		}

		/// <summary>
		/// Assigns each node its postorder number.
		/// </summary>
		private void DetermineNodeTypes() {
			// The postorder number of each node is written into this array-backed mapper, one slot
			// per node.
			IMapper<Node, int> m = ArrayMappers.CreateNodeMapper<int>(new int[graph.Nodes.Count]);
			GraphHelper.DFSPostorder(graph, m);
			foreach (Node node in graph.Nodes) {
				GetCtcNData(node).wng = m[node];
			}
		}


		private TreeNodeData GetCtcNData(Node node) {
			TreeNodeData n = nData[node];
			if (n == null) {
				n = new TreeNodeData();
				nData[node] = n;
			}
			return n;
		}

    /// <summary>**************************** RESOURCES *********************************</summary>
    public void Destructor() {
      // The wrapper key is removed only when this instance added it, so a key supplied by the
      // caller stays in the context.
      if (addedWrapperData) {
        graph.Context.Remove(MultiLayerSubtreePlacer.ahZ);
      }
      graph.DisposeDataMap(nData);
    }
    /// <summary>******************************** METHODS ***********************************</summary>
    private void DetermineWNGMinMax() {
      // Despite the names, minNodeSize becomes the smallest side of any node and minEdgeLength the
      // largest side; with no nodes they stay int.MaxValue and 0.
      minNodeSize = int.MaxValue;
      minEdgeLength = 0.0;
      foreach (Node node in graph.Nodes) {
        NodeLayout nLayout = node.Layout;
        minNodeSize = Math.Min(minNodeSize, nLayout.Height);
        minNodeSize = Math.Min(minNodeSize, nLayout.Width);
        minEdgeLength = Math.Max(minEdgeLength, nLayout.Height);
        minEdgeLength = Math.Max(minEdgeLength, nLayout.Width);
      }
      // A second pass is needed because MultiI depends on the final minimum and maximum over all
      // nodes.
      foreach(Node node in graph.Nodes) {
        GetCtcNData(node).multiI = MultiI(new SizeD(node.Layout.Width, node.Layout.Height));
      }
      // Both grid limits are node count plus one, e.g. 10 nodes give 11.
      maxWNG = (int)(1.0 * graph.Nodes.Count) + 1;
      maxHNG = (int)(1.0 * graph.Nodes.Count) + 1;

      cachingEnabled = true;
    }

    internal SizeD MultiINode(RectD layout) {
      return MultiI(new SizeD(layout.Width, layout.Height));
    }

    internal SizeD MultiI(SizeD minGridInfo) {
      // The numerator is always 0, so d is 0 and the middle branch always yields 1.
      double factor = minEdgeLength - minNodeSize;
      double d = factor == 0 ? 0 : (double) 0 / factor;

      double multiWidth;
      // Sides below the smallest side count as one cell; sides above the largest side are divided
      // by it and rounded up, e.g. width 250 with largest side 100 gives 3.
      if (minGridInfo.Width < minNodeSize) {
        multiWidth = 1;
      } else if (minGridInfo.Width > minEdgeLength) {
        multiWidth = Math.Ceiling(1.0 * minGridInfo.Width / minEdgeLength);
      } else {
        multiWidth = Math.Ceiling(1 + d * (minGridInfo.Width - minNodeSize));
      }
      double multiHeight;
      if (minGridInfo.Height < minNodeSize) {
        multiHeight = 1;
      } else if (minGridInfo.Height > minEdgeLength) {
        multiHeight = Math.Ceiling(1.0 * minGridInfo.Height/ minEdgeLength); 
      } else {
        multiHeight = Math.Ceiling(1 + d * (minGridInfo.Height - minNodeSize));
      }
      return new SizeD(multiWidth, multiHeight);
    }

    internal SizeD SingleI(SizeD multiInfo) {
		  // With len fixed at 0, d is 0 and a multiple of exactly 1 maps back to minEdgeLength.
		  const double len = 0;
			double d = len == 0 ? 0 : (minEdgeLength - minNodeSize) / len;
		  
      double width;
      if (multiInfo.Width < 1) {
        width = minNodeSize;
      } else if (multiInfo.Width > 1) {
        // A multiple above 1 scales the largest side, e.g. 3 with largest side 100 gives 300.
        width = Math.Ceiling(minEdgeLength * multiInfo.Width / 1.0); 
      } else {
        width = Math.Ceiling(minEdgeLength - d * (1 - multiInfo.Width));
      }
      double height;
      if (multiInfo.Height < 1) {
        height = minNodeSize;
      } else if (multiInfo.Height > 1) {
        height = Math.Ceiling(minEdgeLength * multiInfo.Height / 1.0); 
      } else {
        height = Math.Ceiling( minEdgeLength - d * (1 - multiInfo.Height));
      }
      return new SizeD(width, height);
    }

    internal void GetALOnNodes(Node[] nodes, ExtentTable[] knorksArray , ExtentTable[] orandoljonitesArray) {
      //     If nodes are described by n_1, n_2, ..., n_k, then the function
      //      fills the arrays: L(n_1), L(n_2), ..., L(n_k), A(n_1), A(n_2), ..., A(n_k).
      var i = 0;
      foreach (Node node in nodes) {
        TreeNodeData ctc = GetCtcNData(node);
        orandoljonitesArray[i] = ctc.L;
        knorksArray[i] = ctc.A;
        i++;
      }
    }

    /// <summary>
    /// A cell holding int.MaxValue counts as unset; unset cells return maxHNG + 1 so they compare
    /// greater than any valid grid height.
    /// </summary>
    internal int LH(Node node, int h, ExtentTable L) {
      //      if L is null, the L array of node is used.
      //      Returns L_h if it is set.
      if (L != null) {
        if (L.Get(h) != int.MaxValue) {
          return L.Get(h);
        }
        return maxHNG + 1; //in the case that L[h] isnt set: return something greater than NG.H(T)
      }
      ExtentTable l = Leftwards(node);
      if (l.Get(h) != int.MaxValue) {
        return l.Get(h);
      }
      return maxHNG + 1;
    }

    internal int AH(Node node, int h, ExtentTable A) {
      //if A is null, the A array of node is used.
      //Returns A_h if it is set.
      if (A != null) {
        if (A.Get(h) != int.MaxValue) {
          return A.Get(h);
        }
        // Unset A cells return maxWNG + 1, one past any valid width.
        return maxWNG + 1;
      }
      ExtentTable L = GetCtcNData(node).A;
      if (L.Get(h) != int.MaxValue) {
        return L.Get(h);
      }
      return maxWNG + 1;
    }

    internal int GetMaxHNG() {
      //returns max(H(T))

      return maxHNG;
    }

    internal int GetMaxWNG() {
      //returns max(W(T))
      return maxWNG;
    }

    internal ExtentTable Leftwards(Node node) {
      return GetCtcNData(node).L;
    }

    internal void SetL(Node node, ExtentTable L) {
      GetCtcNData(node).L = L;
    }

    internal ExtentTable GetA(Node node) {
      return GetCtcNData(node).A;
    }

    internal void SetA(Node node, ExtentTable A) {
      GetCtcNData(node).A = A;
    }

    internal ExtentTable[] GetAL(Node node) {
      //gets the arrays corresponding to node
      return GetCtcNData(node).knorksArray;
    }

    internal void SetAL(Node node, ExtentTable[] knorkses) {
      //sets the arrays for node
      GetCtcNData(node).knorksArray = knorkses;
    }

    internal SizeD GetMultiINode(Node node) {
      return GetCtcNData(node).multiI;
    }

		internal Node GetDummyRoot() {
			return root;
		}

		internal LayoutGraph GetLayoutGraph() {
			return graph;
		}

		internal void SetOptimalHeight(int n, int h, Node node) {
			//sets height(n,h) for node
			TreeNodeData ncMn = GetCtcNData(node);
			int[] opH = ncMn.opH;
			if (opH == null) {
				// Both optimal arrays have maxHNG slots, so h and w must be below node count plus
				// one.
				opH = new int[maxHNG];
				ncMn.opH = opH;
			}
			opH[h] = n;
		}

		internal int GetOptimalHeight(int h, Node node) {
			//returns height(h) for node
			return GetCtcNData(node).opH[h];
		}

		internal void SetOptimalWidth(int n, int w, Node node) {
			//sets width(n,w) for node
			TreeNodeData ncMn = GetCtcNData(node);
			int[] opW = ncMn.opW;
			if (opW == null) {
				// This array is sized by maxHNG, not maxWNG; both hold the same value here.
				opW = new int[maxHNG];
				ncMn.opW = opW;
			}
			opW[w] = n;
		}

		internal void SetSubtreeMapping(int h, IMapper<Node, int> mapping, Node node) {
			//sets the subtree mapping for h for node
			TreeNodeData ctcNd = GetCtcNData(node);
			IMapper<Node, int>[] smp = ctcNd.submapping;
			if ( smp == null) {
				smp = new IMapper<Node, int>[maxHNG];
				ctcNd.submapping = smp;
			}
			smp[h] = mapping;
		}

		internal IMapper<Node, int> GetSubtreeMapping(int h, Node node) {
			//returns the optimal solution for subtreeMapping for node
			return GetCtcNData(node).submapping[h];
		}

		internal int GetNumberDark(int width, Node node) {
			//returns the number of dark areas in subtree of node which 
			//width's size is width
			return GetCtcNData(node).opW[width];
		}

		/// <summary>
		/// Returns the first set cell of A, or 0 when none is set; A must already be assigned or
		/// this throws.
		/// </summary>
		internal int GetMaximalHeight(Node node) {
      ExtentTable ctc = GetCtcNData(node).A;
      //return the first set cell of the array
      for (int i = 0; i < ctc.Count(); i++) {
        if (ctc.Get(i) != int.MaxValue) {
          return ctc.Get(i);
        }
      }
      return 0;
		}

		internal int GetMaximalWidth(Node node) {
      var ctc = GetCtcNData(node).L;
      //return the first set cell of the array
      for (int i = 0; i < ctc.Count(); i++) {
        if (ctc.Get(i) != int.MaxValue) {
          return ctc.Get(i);
        }
      }
      return 0;
		}

		internal void SetUp(Node node, SubtreePlacement setUpInfo) {
			//sets up{node, i)= j
			GetCtcNData(node).setUp = setUpInfo;
		}

		internal SubtreePlacement GetSetUp(Node i) {
			//gets the SetUp information of node
			return GetCtcNData(i).setUp;
		}

		internal void SetAlternativeNodeSize(Node node, SizeD nodeSize) {
      GetCtcNData(node).alternativeNodeSize = nodeSize;
    }

		internal SizeD? GetAlternativeNodeSize(Node node) {
		  return GetCtcNData(node).alternativeNodeSize;
		}

    internal int GetNormalizedHeight(Node node) {
      // Scales the postorder number into the height range, e.g. postorder 5 of 10 nodes with
      // maxHNG 11 gives ceil(5.5) = 6; an empty graph divides by zero.
      return (int) Math.Ceiling(GetCtcNData(node).wng * ((double) maxHNG / graph.Nodes.Count));
    }
    
		internal void SetDeleteSingleNode(bool b) {
			deleteSingleNode = b;
		}

		internal void SetDistance(Node node, int distance) {
			GetCtcNData(node).distance = distance;
		}

		internal int GetDistance(Node node) {
			return GetCtcNData(node).distance;
		}

		internal bool GetDeleteSingleNode() {
			return deleteSingleNode;
		}

    /// <summary>
    /// One record per node, created on first access and released together with the map in
    /// Destructor.
    /// </summary>
    internal class TreeNodeData {
      //management of nodewise data like sizes, mappings and grid graphs
      internal int[] opW; // Node.height x (H(T) + 1)
      internal int[] opH; // Node.width  x (W(T) + 1)
      internal int wng;
      internal ExtentTable A;
      internal ExtentTable L;
      internal ExtentTable[] knorksArray;// all arrays for a node
      internal IMapper<Node, int>[] submapping;
      internal SizeD multiI;
      internal SizeD? alternativeNodeSize;
      internal SubtreePlacement setUp;
			internal int distance;
    }

    /// <summary>********************** private attributes ************************</summary>

		internal readonly IMapper<Node, Comparison<Edge>> merge;
		private readonly LayoutGraph graph;
    private readonly IMapper<Node, TreeNodeData> nData;
    // stores the contents described in TreeNodeData, e.g. A, L, multiI etc.
    private readonly IMapper<Node, bool> subtreeRootMap;
    private readonly Node root;
    private int maxWNG; //length of SI array (widthCount, heightCount)
    private int maxHNG; //length of LA array (width, height)
    internal bool addedWrapperData;// flagged if the context does not contain the wrapper node dp key
    internal bool cachingEnabled;
    internal readonly TreeLayout tLayout;
    private bool deleteSingleNode;
    internal double minEdgeLength;
    internal double minNodeSize;
  }
}
