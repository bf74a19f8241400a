/*
 * Lays out a subtree whose root has assistant children by temporarily moving every non-assistant
 * child under a new 1×1 dummy node, so the root's successors become the assistants plus that
 * dummy. oNof stores the context, root and assistant flags in fields, redirects the edges, offers
 * candidate sizes through AddCandidates, and then RestoreChildren moves the edges back and deletes
 * the dummy edge and node. The three dummy lookups all read the dummy's first successor, so they
 * depend on the redirection having run first.
 */
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3 {
  internal class AssistantPlacerStrategy : SubtreePlacerStrategy {
    /// <summary>
    /// Temporary node created by RedirectNonAssistantChildren; the field still refers to it after
    /// RestoreChildren has removed it.
    /// </summary>
    private Node dummyNode;

    private Node localRoot;

    private Utc context;

    private IMapper<Node, bool> assistantMap;

    private bool RedirectNonAssistantChildren(ILinkedItemEnumerable<Node> children) {
      YList<Edge> edges = new YList<Edge>();
      if (assistantMap == null) {
        return false;
      }

      // Edges are only collected here and are changed after the loop, so the root's successors are
      // not altered while they are being enumerated.
      foreach (Node child in children) {
        if (!assistantMap[child]) {
          edges.Add(localRoot.GetEdgeTo(child));
        }
      }

      Edge[] edgeArray = edges.ToArray();
      // The dummy is created even when every child is an assistant; it then has no successor, and
      // the dummy lookups return 0.
      dummyNode = context.GetLayoutGraph().CreateNode(1, 1);
      for (int i = 0; i < edgeArray.Length; i++) {
        context.GetLayoutGraph().ChangeEdge(edgeArray[i], dummyNode, edgeArray[i].Target, null, RelativePosition.After, null, RelativePosition.After);
      }

      context.GetLayoutGraph().CreateEdge(localRoot, dummyNode, null, RelativePosition.After, null, RelativePosition.After);
      return true;
    }

    public override void oNof(Node root, ExtentTable first, ExtentTable second, ExtentTable[] additional, Utc layoutContext) {
      context = layoutContext;
      localRoot = root;
      assistantMap = layoutContext.GetLayoutGraph().Context.GetItemData<bool>(AssistantSubtreePlacer.AssistantNodeDataKey);
      if (RedirectNonAssistantChildren(root.Successors)) {
        // After redirection, OutDegree counts the assistants plus the dummy, and AddCandidates
        // skips the dummy by identity.
        Node[] children = new Node[root.OutDegree];
        int count = 0;
        foreach (Node child in root.Successors) {
          children[count] = child;
          count++;
        }

        AddCandidates(children, first, second, additional);
        RestoreChildren();
      }
    }

    private void AddCandidates(Node[] children, ExtentTable first, ExtentTable second, ExtentTable[] additional) {
      int start = FindMinimumDummyChildWidth();
      SizeD rootSize = context.GetMultiINode(localRoot);
      for (int i = start; i < context.GetMaxWNG(); i++) {
        int height = LookupDummyChildHeight(i);
        if (height <= context.GetMaxHNG()) {
          // A height of zero, which the lookup also returns when the dummy has no child, is
          // replaced by the root's height; an int.MaxValue entry arrives here already turned into
          // GetMaxHNG.
          if (height == 0) {
            height = (int)rootSize.Height;
          }

          int width = LookupDummyChildWidth(height);
          if (width >= context.GetMaxHNG()) {
            continue;
          }

          // Height accumulates across the assistants. For example, a start height of 40 with AH
          // values 10 and 15 becomes 50 and then 65, and at each step width grows to that
          // assistant's Leftwards value at the running height plus the root width, if that is
          // larger.
          for (int j = 0; j < children.Length; j++) {
            Node node = children[j];
            if (node != dummyNode) {
              ExtentTable table = context.Leftwards(node);
              height += context.AH(node, i, null);
              if (height < context.GetMaxWNG()) {
                width = (int)System.Math.Max(width, table.Get(height) + rootSize.Width);
              }
            }
          }

          if (height < context.GetMaxWNG() && width < context.GetMaxHNG()) {
            nNo0(height, width, second, first, additional);
          }
        }
      }
    }

    public override void YNoI(Node node, SizeD size, Utc layoutContext) {
      // The applied size is read as a chain: the requested width indexes the A table to give a
      // height, that height indexes the Leftwards table to give a width, and that width indexes
      // the AL table at C9T to give a placement code.
      ExtentTable heightTable = layoutContext.GetA(node);
      ExtentTable widthTable = layoutContext.Leftwards(node);
      int sizeWidth = (int)size.Width;
      int height = heightTable.Get(sizeWidth);
      int width = widthTable.Get(height);
      int placement = layoutContext.GetAL(node)[C9T].Get(width);
      layoutContext.SetUp(node, (SubtreePlacement)placement);
      layoutContext.SetAlternativeNodeSize(node, new SizeD(width, height));
      // Per-child distances are set only for placement code 3, and they are taken from the subtree
      // mapping at the chosen width.
      if (placement == 3) {
        IMapper<Node, int> childMap = layoutContext.GetSubtreeMapping(width, node);
        foreach (Node child in node.Successors) {
          layoutContext.SetDistance(child, childMap[child]);
        }
      }
    }

    public override SubtreePlacement yNoZ() {
      return SubtreePlacement.Assistant;
    }

    private int LookupDummyChildHeight(int index) {
      int height = 0;
      if (dummyNode.GetSuccessorCursor().Ok) {
        Node child = dummyNode.FirstSuccessor;
        height = context.GetA(child).Get(index);
      }

      if (height == int.MaxValue) {
        return context.GetMaxHNG();
      }

      return height;
    }

    private void RestoreChildren() {
      if (dummyNode == null) {
        return;
      }

      foreach (Edge edge in dummyNode.OutEdges.ToArray()) {
        context.GetLayoutGraph().ChangeEdge(edge, localRoot, edge.Target, null, RelativePosition.After, null, RelativePosition.After);
      }

      Edge dummyEdge = localRoot.GetConnectingEdge(dummyNode);
      context.GetLayoutGraph().Remove(dummyEdge);
      context.GetLayoutGraph().Remove(dummyNode);
    }

    private int FindMinimumDummyChildWidth() {
      int minimum = int.MaxValue;
      if (dummyNode.GetSuccessorCursor().Ok) {
        Node child = dummyNode.FirstSuccessor;
        ExtentTable table = context.Leftwards(child);
        for (int i = 0; i < table.Count(); i++) {
          minimum = System.Math.Min(minimum, table.Get(i));
        }

        return minimum;
      }

      return 0;
    }

    private int LookupDummyChildWidth(int height) {
      if (dummyNode.GetSuccessorCursor().Ok) {
        Node child = dummyNode.FirstSuccessor;
        return context.Leftwards(child).Get(height);
      }

      return 0;
    }

    /// <summary>
    /// oNof overwrites localRoot and assistantMap on each call, so any values set here are replaced
    /// when it runs.
    /// </summary>
    public void SetLocalRoot(Node value) {
      localRoot = value;
    }

    public void SetAssistantMap(IMapper<Node, bool> value) {
      assistantMap = value;
    }
  }
}
