/*
 * Turns a laid-out graph into an XML document built with LINQ to XML and saves it to the
 * TextWriter given at construction. Report creates a top-level graph element and fills it through
 * WriteNodes/WriteNode and WriteEdges/WriteEdge. CreateDocument then wraps that element in a root
 * that carries the key declarations and namespace prefixes. When a layout grid and row boxes
 * exist, CreateFrameNode first builds one enclosing frame node whose table columns and rows follow
 * the level boxes, and the ordinary nodes are nested in its subgraph under a prefixed id. Node ids
 * and edge endpoint ids are formed from the same prefix and fixed piece, so edge endpoints resolve
 * to the nodes that were written. Colors come from GetColorForIndex, which falls back to
 * HslToColor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;

namespace CircuitTools.Graphing;

/// <summary>
/// Holds only the output writer and builds every element fresh in each Report call, so one instance
/// can report several graphs, each saved as a separate document to the same writer.
/// </summary>
public class GraphMLGenerator
{
    /// <summary>
    /// Namespace of the structural elements: the root, key declarations, graph elements, node and
    /// edge elements and their data wrappers all use it, while style content uses YNs.
    /// </summary>
    private static readonly XNamespace GraphMlNs = StringLookup.LookupString(735533170);

    /// <summary>
    /// Only bound to a prefix on the root in CreateDocument; no element or attribute here is
    /// created in it.
    /// </summary>
    private static readonly XNamespace XsiNs = StringLookup.LookupString(735533998);

    /// <summary>
    /// Namespace of every style element inside node and edge data and of the frame's table;
    /// CreateDocument binds it to a prefix on the root.
    /// </summary>
    private static readonly XNamespace YNs = StringLookup.LookupString(735533982);

    /// <summary>
    /// Only bound to a prefix on the root in CreateDocument; nothing here creates elements in it.
    /// </summary>
    private static readonly XNamespace CommonNs = StringLookup.LookupString(735534070);

    /// <summary>
    /// Only bound to a prefix on the root in CreateDocument; nothing here creates elements in it.
    /// </summary>
    private static readonly XNamespace PrimitivesNs = StringLookup.LookupString(735533864);

    /// <summary>
    /// Shared by both Report overloads; each call saves one complete document to it, after any
    /// document saved earlier.
    /// </summary>
    private readonly TextWriter writer;

    public GraphMLGenerator(TextWriter textWriter)
    {
        writer = textWriter;
    }

    /// <summary>
    /// Maps a color index to a color string. Indices listed in the switch use fixed lookups, and
    /// several of them share a value: 1, 10 and 240 use the same lookup, as do 2 and 50. Other
    /// indices from 1 to 249 get an evenly spaced hue. Anything else, meaning 0, negatives and 256
    /// and up, gets the same default that uncolored edges use.
    /// </summary>
    private static string GetColorForIndex(int colorIndex)
    {
        switch (colorIndex)
        {
            case 1:
                return StringLookup.LookupString(735533890);
            case 2:
                return StringLookup.LookupString(735533916);
            case 3:
                return StringLookup.LookupString(735533742);
            case 4:
                return StringLookup.LookupString(735533752);
            case 5:
                return StringLookup.LookupString(735533706);
            case 6:
                return StringLookup.LookupString(735533700);
            case 7:
                return StringLookup.LookupString(735533718);
            case 8:
                return StringLookup.LookupString(735533792);
            case 9:
                return StringLookup.LookupString(735533810);
            case 10:
                return StringLookup.LookupString(735533890);
            case 11:
                return StringLookup.LookupString(735533772);
            case 12:
                return StringLookup.LookupString(735533790);
            case 14:
                return StringLookup.LookupString(735533608);
            case 20:
                return StringLookup.LookupString(735533626);
            case 30:
                return StringLookup.LookupString(735533620);
            case 40:
                return StringLookup.LookupString(735533574);
            case 50:
                return StringLookup.LookupString(735533916);
            case 51:
                return StringLookup.LookupString(735533584);
            case 60:
                return StringLookup.LookupString(735533666);
            case 70:
                return StringLookup.LookupString(735533692);
            case 80:
                return StringLookup.LookupString(735533742);
            case 90:
                return StringLookup.LookupString(735533646);
            case 100:
                return StringLookup.LookupString(735533656);
            case 110:
                return StringLookup.LookupString(735534506);
            case 120:
                return StringLookup.LookupString(735533752);
            case 130:
                return StringLookup.LookupString(735534500);
            case 140:
                return StringLookup.LookupString(735534518);
            case 150:
                return StringLookup.LookupString(735534464);
            case 160:
                return StringLookup.LookupString(735533706);
            case 170:
                return StringLookup.LookupString(735534482);
            case 180:
                return StringLookup.LookupString(735534572);
            case 190:
                return StringLookup.LookupString(735534590);
            case 200:
                return StringLookup.LookupString(735533700);
            case 210:
                return StringLookup.LookupString(735534536);
            case 220:
                return StringLookup.LookupString(735534554);
            case 230:
                return StringLookup.LookupString(735534548);
            case 240:
                return StringLookup.LookupString(735533890);
            case 250:
                return StringLookup.LookupString(735534374);
            case 251:
                return StringLookup.LookupString(735534384);
            case 252:
                return StringLookup.LookupString(735534338);
            case 253:
                return StringLookup.LookupString(735534364);
            case 254:
                return StringLookup.LookupString(735534446);
            case 255:
                return StringLookup.LookupString(735533718);
        }
        // Reached only for unlisted indices. Because 250 to 255 are all listed, this range check
        // only excludes values below 1 or above 255.
        if (colorIndex >= 1 && colorIndex <= 249)
        {
            // Spreads indices 1..249 over [0, 360): index 1 maps to 0 and index 249 to about
            // 358.55, so the hue never reaches 360. Example: index 13 gives 12 * 360 / 249 ≈ 17.35
            // degrees.
            return HslToColor((double)(colorIndex - 1) * 360.0 / 249.0, 1.0, 0.5);
        }
        // Default for indices outside every case and range, including 0 and negatives.
        return StringLookup.LookupString(735534456);
    }

    /// <summary>
    /// Converts HSL (hue in degrees, saturation and lightness in 0..1) to three channel integers by
    /// the usual chroma method. It then formats each channel with a looked-up format and joins them
    /// after a looked-up prefix. Channels are truncated, not rounded.
    /// </summary>
    private static string HslToColor(double hue, double saturation, double lightness)
    {
        // Chroma, the spread between the largest and smallest channel; it is 1 for the saturation
        // 1 and lightness 0.5 that GetColorForIndex passes.
        double num = (1.0 - Math.Abs(2.0 * lightness - 1.0)) * saturation;
        // Middle channel component, which rises and falls within each 60-degree sector. For hue
        // 17.35: 17.35 / 60 ≈ 0.289, so this gives 1 - |0.289 - 1| = 0.289.
        double num2 = num * (1.0 - Math.Abs(hue / 60.0 % 2.0 - 1.0));
        double num4;
        double num5;
        double num3;
        // Each 60-degree sector places chroma, the middle component and zero in a different order
        // across the first (num4), second (num5) and third (num3) output channels. Hue 17.35 lands
        // here, giving 1, 0.289 and 0.
        if (hue < 60.0)
        {
            num4 = num;
            num5 = num2;
            num3 = 0.0;
        }
        else if (hue < 120.0)
        {
            num4 = num2;
            num5 = num;
            num3 = 0.0;
        }
        else if (hue < 180.0)
        {
            num4 = 0.0;
            num5 = num;
            num3 = num2;
        }
        else if (hue < 240.0)
        {
            num4 = 0.0;
            num5 = num2;
            num3 = num;
        }
        else if (hue < 300.0)
        {
            num4 = num2;
            num5 = 0.0;
            num3 = num;
        }
        else
        {
            num4 = num;
            num5 = 0.0;
            num3 = num2;
        }
        // Offset that lifts all channels to the requested lightness; it is 0 for lightness 0.5 and
        // saturation 1.
        double num6 = lightness - num / 2.0;
        // The cast truncates, so 0.289 * 255 ≈ 73.7 becomes 73 and index 13 yields channels 255,
        // 73 and 0. For inputs in range, values stay within 0..255.
        int num7 = (int)((num4 + num6) * 255.0);
        int num8 = (int)((num5 + num6) * 255.0);
        int num9 = (int)((num3 + num6) * 255.0);
        string format = StringLookup.LookupString(735534410);
        // Channels appear in the order computed above, each formatted alike, after a fixed
        // looked-up prefix.
        return StringLookup.LookupString(735573141) + num7.ToString(format) + num8.ToString(format) + num9.ToString(format);
    }

    /// <summary>
    /// Appends one edge element to parent, taking its color and label from an optional EdgeKey in
    /// the provider's primary edge data. Without a provider or key, the edge gets the default color
    /// and no label. Source and target ids are prefix, a fixed piece and the node index, the same
    /// form WriteNode uses, so prefix must equal the one the endpoint nodes were written with.
    /// </summary>
    private void WriteEdge(XElement parent, Edge edge, ref LayoutGraph graph, GraphDataProviderHelper dataProvider, string prefix)
    {
        // Both the provider and its primary edge data may be null; the as-cast also yields null
        // when the stored object is not an EdgeKey.
        EdgeKey edgeKey = dataProvider?.GetEdgeDataPrimary()?[edge] as EdgeKey;
        PointD sourcePortOffset;
        int? colorIndex;
        XElement xElement;
        string color = StringLookup.LookupString(735534456);
        // A color is taken only for indices 1..255 other than 7. A missing index, 0, 7, negatives
        // and values above 255 all keep the default.
        if (edgeKey != null && edgeKey.ColorIndex.HasValue)
        {
            colorIndex = edgeKey.ColorIndex;
            if (colorIndex.Value > 0)
            {
                colorIndex = edgeKey.ColorIndex;
                if (colorIndex.Value < 256)
                {
                    colorIndex = edgeKey.ColorIndex;
                    if (colorIndex.Value != 7)
                    {
                        colorIndex = edgeKey.ColorIndex;
                        color = GetColorForIndex(colorIndex.Value);
                    }
                }
            }
        }
        // The edge's own id is a looked-up piece plus the edge index, without the prefix argument.
        // Source and target ids do prepend the caller's prefix; with an empty prefix and source
        // node 4, the source id is the fixed piece followed by 4.
        XElement edgeElement = new XElement(GraphMlNs + StringLookup.LookupString(735534425), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735450336) + edge.Index), new XAttribute(StringLookup.LookupString(735534253), prefix + StringLookup.LookupString(735534401) + edge.Source.Index), new XAttribute(StringLookup.LookupString(735534264), prefix + StringLookup.LookupString(735534401) + edge.Target.Index));
        // Two data children, told apart by key attribute values that match key declarations in
        // CreateDocument; this first one stays empty, and the second carries all the style content
        // below.
        XElement label = new XElement(GraphMlNs + StringLookup.LookupString(735534219), new XAttribute(StringLookup.LookupString(735534208), StringLookup.LookupString(735534238)));
        XElement item = new XElement(GraphMlNs + StringLookup.LookupString(735534219), new XAttribute(StringLookup.LookupString(735534208), StringLookup.LookupString(735534229)));
        XElement item2 = new XElement(YNs + StringLookup.LookupString(735534307));
        // Path element: the port offsets go in as attributes, followed by one child per bend.
        XElement xElement3 = new XElement(YNs + StringLookup.LookupString(735534320));
        // Source and target offsets are read separately; the local only holds each PointD while
        // its X or Y is taken.
        xElement3.SetAttributeValue(StringLookup.LookupString(735534285), (sourcePortOffset = edge.SourcePortOffset).X);
        xElement3.SetAttributeValue(StringLookup.LookupString(735534276), (sourcePortOffset = edge.SourcePortOffset).Y);
        xElement3.SetAttributeValue(StringLookup.LookupString(735534291), (sourcePortOffset = edge.TargetPortOffset).X);
        xElement3.SetAttributeValue(StringLookup.LookupString(735534122), (sourcePortOffset = edge.TargetPortOffset).Y);
        // Bends are written in the order edge.Bends yields them; an edge with no bends gets a path
        // carrying only the offset attributes.
        foreach (Bend bend in edge.Bends)
        {
            xElement = new XElement(YNs + StringLookup.LookupString(735534113));
            xElement.SetAttributeValue(StringLookup.LookupString(735447140), bend.X);
            xElement.SetAttributeValue(StringLookup.LookupString(735534141), bend.Y);
            xElement3.Add(xElement);
        }
        item2.Add(xElement3);
        // Line style uses the color chosen above; the label below reuses the same color, so text
        // and line match.
        XElement xElement4 = new XElement(YNs + StringLookup.LookupString(735534133), new XAttribute(StringLookup.LookupString(735534085), color), new XAttribute(StringLookup.LookupString(735534097), StringLookup.LookupString(735534190)), new XAttribute(StringLookup.LookupString(735534203), StringLookup.LookupString(735534199)));
        XElement xElement5 = new XElement(YNs + StringLookup.LookupString(735534157), new XAttribute(StringLookup.LookupString(735534253), StringLookup.LookupString(735557207)), new XAttribute(StringLookup.LookupString(735534264), StringLookup.LookupString(735557207)));
        // Created here but appended after any label, so it is always the last child of the style
        // element.
        XElement jalsaTroPropertyElement = new XElement(YNs + StringLookup.LookupString(735534168), new XAttribute(StringLookup.LookupString(735535016), StringLookup.LookupString(735535033)));
        item2.Add(xElement4);
        item2.Add(xElement5);
        // A label is written only for a non-null EdgeKey whose Label is non-empty; a
        // whitespace-only label still counts as non-empty.
        if (edgeKey != null && !string.IsNullOrEmpty(edgeKey.Label))
        {
            XElement xElement6;
            (xElement6 = new XElement(YNs + StringLookup.LookupString(735535029), new XAttribute(StringLookup.LookupString(735534981), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735535072), StringLookup.LookupString(735535092)), new XAttribute(StringLookup.LookupString(735535068), StringLookup.LookupString(735534893)), new XAttribute(StringLookup.LookupString(735534907), StringLookup.LookupString(735534858)), new XAttribute(StringLookup.LookupString(735534853), StringLookup.LookupString(735534870)), new XAttribute(StringLookup.LookupString(735534957), StringLookup.LookupString(735534973)), new XAttribute(StringLookup.LookupString(735534921), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534928), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534757), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735534720), StringLookup.LookupString(735534742)), new XAttribute(StringLookup.LookupString(735534830), StringLookup.LookupString(735534846)), new XAttribute(StringLookup.LookupString(735534792), StringLookup.LookupString(735534812)), new XAttribute(StringLookup.LookupString(735534633), StringLookup.LookupString(735534640)), new XAttribute(StringLookup.LookupString(735534593), StringLookup.LookupString(735534621)), new XAttribute(StringLookup.LookupString(735534699), color), new XAttribute(StringLookup.LookupString(735534715), StringLookup.LookupString(735534656)), new XAttribute(StringLookup.LookupString(735534675), StringLookup.LookupString(735535533)))).SetValue(edgeKey.Label);
            // Child nested inside the label element, built only from fixed looked-up attributes.
            XElement content = new XElement(YNs + StringLookup.LookupString(735535546), new XAttribute(StringLookup.LookupString(735535519), StringLookup.LookupString(735535595)), new XAttribute(StringLookup.LookupString(735535585), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535564), StringLookup.LookupString(735535575)), new XAttribute(StringLookup.LookupString(735535392), StringLookup.LookupString(735535361)), new XAttribute(StringLookup.LookupString(735535068), StringLookup.LookupString(735535384)), new XAttribute(StringLookup.LookupString(735535381), StringLookup.LookupString(735535533)), new XAttribute(StringLookup.LookupString(735535456), StringLookup.LookupString(735534640)), new XAttribute(StringLookup.LookupString(735535472), StringLookup.LookupString(735534640)), new XAttribute(StringLookup.LookupString(735535437), StringLookup.LookupString(735535441)));
            xElement6.Add(content);
            item2.Add(xElement6);
        }
        item2.Add(jalsaTroPropertyElement);
        // item is attached before item2 is added to it. LINQ to XML attaches a parentless element
        // itself rather than a copy, so the later Add still appears in the output.
        edgeElement.Add(label);
        edgeElement.Add(item);
        item.Add(item2);
        parent.Add(edgeElement);
    }

    /// <summary>
    /// Writes every edge of the graph in enumeration order, all directly under parent with the same
    /// provider and prefix.
    /// </summary>
    private void WriteEdges(XElement parent, ref LayoutGraph graph, GraphDataProviderHelper dataProvider, string prefix)
    {
        foreach (Edge edge in graph.Edges)
        {
            WriteEdge(parent, edge, ref graph, dataProvider, prefix);
        }
    }

    /// <summary>
    /// Appends one node element whose geometry comes from the node's layout and whose style and
    /// texts come from the RoutingContext behind nodeKey. A null nodeKey gives the default fill, no
    /// title or value label and the default shape. The order label still appears if the list has
    /// entries for this node.
    /// </summary>
    private void WriteNode(XElement parent, Node node, NodeKey nodeKey, List<DfsNodeOrderInfo> dfsNodeOrderInfoList, string prefix)
    {
        // Every node-data decision below goes through this possibly null context.
        RoutingContext qbVar = nodeKey?.Key();
        NodeLayout layout = node.Layout;
        string text = StringLookup.LookupString(735535293);
        // An explicit color index wins over the marked state. Index 7 and out-of-range values fall
        // through to the marked check, and unmarked nodes keep the default fill.
        if (qbVar != null && qbVar.GetColorIndex() > 0 && qbVar.GetColorIndex() < 256 && qbVar.GetColorIndex() != 7)
        {
            text = GetColorForIndex((int)qbVar.GetColorIndex());
        }
        else if (qbVar != null && qbVar.IsMarked())
        {
            text = StringLookup.LookupString(735535247);
        }
        // Id is prefix, a fixed piece and the node index, matching the source and target ids
        // WriteEdge builds from the same prefix.
        XElement xElement = new XElement(GraphMlNs + StringLookup.LookupString(735535257), new XAttribute(StringLookup.LookupString(735534422), prefix + StringLookup.LookupString(735534401) + node.Index));
        XElement label = new XElement(GraphMlNs + StringLookup.LookupString(735534219), new XAttribute(StringLookup.LookupString(735534208), StringLookup.LookupString(735535254)));
        XElement item = new XElement(GraphMlNs + StringLookup.LookupString(735534219), new XAttribute(StringLookup.LookupString(735534208), StringLookup.LookupString(735535341)));
        XElement item2 = new XElement(YNs + StringLookup.LookupString(735535332));
        // Geometry is copied straight from the layout: height, width and the X, Y position.
        XElement content = new XElement(YNs + StringLookup.LookupString(735535348), new XAttribute(StringLookup.LookupString(735535301), layout.Height), new XAttribute(StringLookup.LookupString(735534203), layout.Width), new XAttribute(StringLookup.LookupString(735447140), layout.X), new XAttribute(StringLookup.LookupString(735534141), layout.Y));
        XElement content2 = new XElement(YNs + StringLookup.LookupString(735535312), new XAttribute(StringLookup.LookupString(735534085), text), new XAttribute(StringLookup.LookupString(735535149), StringLookup.LookupString(735535033)));
        XElement content3 = new XElement(YNs + StringLookup.LookupString(735535155), new XAttribute(StringLookup.LookupString(735534085), StringLookup.LookupString(735534456)), new XAttribute(StringLookup.LookupString(735535105), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534097), StringLookup.LookupString(735534190)), new XAttribute(StringLookup.LookupString(735534203), StringLookup.LookupString(735534199)));
        item2.Add(content);
        item2.Add(content2);
        item2.Add(content3);
        XElement xElement2;
        // Only null is tested, so an empty title still produces a label with empty text.
        if (qbVar?.GetTitle() != null)
        {
            xElement2 = new XElement(YNs + StringLookup.LookupString(735535132), new XAttribute(StringLookup.LookupString(735534981), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735535212), StringLookup.LookupString(735535223)), new XAttribute(StringLookup.LookupString(735534907), StringLookup.LookupString(735534858)), new XAttribute(StringLookup.LookupString(735534853), StringLookup.LookupString(735534870)), new XAttribute(StringLookup.LookupString(735534957), StringLookup.LookupString(735534973)), new XAttribute(StringLookup.LookupString(735534921), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534928), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534757), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735534720), StringLookup.LookupString(735534742)), new XAttribute(StringLookup.LookupString(735534830), StringLookup.LookupString(735535169)), new XAttribute(StringLookup.LookupString(735534792), StringLookup.LookupString(735474198)), new XAttribute(StringLookup.LookupString(735534699), StringLookup.LookupString(735534456)), new XAttribute(StringLookup.LookupString(735534715), StringLookup.LookupString(735534656)), new XAttribute(StringLookup.LookupString(735534675), StringLookup.LookupString(735535533)));
            xElement2.SetValue(qbVar.GetTitle());
            item2.Add(xElement2);
        }
        if (qbVar != null)
        {
            string text2 = string.Empty;
            // Value text is first value, a fixed piece and second value, built when either value
            // is non-empty. A first value "10" with an empty second gives "10" followed by the
            // piece; when both are empty this part is skipped.
            if (!string.IsNullOrEmpty(qbVar.GetFirstValue()) || !string.IsNullOrEmpty(qbVar.GetSecondValue()))
            {
                text2 = qbVar.GetFirstValue() + StringLookup.LookupString(735445296) + qbVar.GetSecondValue();
            }
            // The level is appended after a fixed piece; if both values were empty, the text
            // starts with that piece.
            if (qbVar.HasLevel())
            {
                text2 += StringLookup.LookupString(735535186) + qbVar.GetLevel().ToString();
            }
            // A value label is added only if one of the steps above produced text.
            if (!string.IsNullOrEmpty(text2))
            {
                XElement xElement3 = new XElement(YNs + StringLookup.LookupString(735535132), new XAttribute(StringLookup.LookupString(735534981), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735535212), StringLookup.LookupString(735535223)), new XAttribute(StringLookup.LookupString(735534907), StringLookup.LookupString(735534858)), new XAttribute(StringLookup.LookupString(735534853), StringLookup.LookupString(735536045)), new XAttribute(StringLookup.LookupString(735534957), StringLookup.LookupString(735534973)), new XAttribute(StringLookup.LookupString(735534921), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534928), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534757), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735534720), StringLookup.LookupString(735534742)), new XAttribute(StringLookup.LookupString(735534830), StringLookup.LookupString(735536037)), new XAttribute(StringLookup.LookupString(735534792), StringLookup.LookupString(735474952)), new XAttribute(StringLookup.LookupString(735534699), StringLookup.LookupString(735536053)), new XAttribute(StringLookup.LookupString(735534715), StringLookup.LookupString(735534656)), new XAttribute(StringLookup.LookupString(735534675), StringLookup.LookupString(735535533)));
                xElement3.SetValue(text2);
                item2.Add(xElement3);
            }
        }
        // Every list entry whose Node equals this node adds one line of circuit name, fixed piece
        // and order. The whole list is scanned once for each node.
        if (dfsNodeOrderInfoList != null)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (DfsNodeOrderInfo item3 in dfsNodeOrderInfoList.Where((DfsNodeOrderInfo di) => di.Node == node))
            {
                stringBuilder.AppendLine(item3.DfsCircuitName + StringLookup.LookupString(735472347) + item3.DfsNodeOrder);
            }
            if (stringBuilder.Length > 0)
            {
                XElement xElement4 = new XElement(YNs + StringLookup.LookupString(735535132), new XAttribute(StringLookup.LookupString(735534981), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735535212), StringLookup.LookupString(735535223)), new XAttribute(StringLookup.LookupString(735534907), StringLookup.LookupString(735534858)), new XAttribute(StringLookup.LookupString(735534853), StringLookup.LookupString(735536045)), new XAttribute(StringLookup.LookupString(735534957), StringLookup.LookupString(735534973)), new XAttribute(StringLookup.LookupString(735534921), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534928), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534757), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735534720), StringLookup.LookupString(735534742)), new XAttribute(StringLookup.LookupString(735534830), StringLookup.LookupString(735536037)), new XAttribute(StringLookup.LookupString(735534792), StringLookup.LookupString(735536007)), new XAttribute(StringLookup.LookupString(735534699), StringLookup.LookupString(735533706)), new XAttribute(StringLookup.LookupString(735534715), StringLookup.LookupString(735534656)), new XAttribute(StringLookup.LookupString(735534675), StringLookup.LookupString(735535533)));
                // TrimEnd drops the line break AppendLine left after the last entry, along with
                // any trailing whitespace.
                xElement4.SetValue(stringBuilder.ToString().TrimEnd());
                item2.Add(xElement4);
            }
        }
        // Shape type: marked takes precedence over special, and any other node, including one with
        // a null context, keeps the default.
        string value2 = StringLookup.LookupString(735536030);
        if (qbVar != null)
        {
            if (qbVar.IsMarked())
            {
                value2 = StringLookup.LookupString(735536110);
            }
            else if (qbVar.IsSpecial())
            {
                value2 = StringLookup.LookupString(735536120);
            }
        }
        item2.Add(new XElement(YNs + StringLookup.LookupString(735536074), new XAttribute(StringLookup.LookupString(735534097), value2)));
        // Same wiring as in WriteEdge: item joins the node before item2 is added to it, and item2
        // still appears in the output.
        xElement.Add(label);
        xElement.Add(item);
        item.Add(item2);
        parent.Add(xElement);
    }

    /// <summary>
    /// Writes each graph node in enumeration order. The key is found by scanning nodeLookup for a
    /// pair whose value is that node, so each node costs one pass over the dictionary. With no
    /// match, FirstOrDefault yields a default pair whose Key is null; if several keys map to one
    /// node, the first enumerated wins. nodeLookup must not be null.
    /// </summary>
    private void WriteNodes(XElement parent, ref LayoutGraph graph, Dictionary<NodeKey, Node> nodeLookup, List<DfsNodeOrderInfo> dfsNodeOrderInfoList, string prefix)
    {
        foreach (Node node in graph.Nodes)
        {
            WriteNode(parent, node, nodeLookup.FirstOrDefault((KeyValuePair<NodeKey, Node> kvp) => kvp.Value == node).Key, dfsNodeOrderInfoList, prefix);
        }
    }

    /// <summary>
    /// Builds the enclosing frame node. Its rectangle, table columns and rows come from the level
    /// boxes when both column and row boxes exist, otherwise from the bounding box of all nodes.
    /// Every graph node is written into its nested subgraph under the prefix frameId plus a suffix.
    /// frameId is returned so Report can give edges the same prefix.
    /// </summary>
    private XElement CreateFrameNode(ref LayoutGraph graph, GraphDataProviderHelper graphData, Dictionary<NodeKey, Node> nodeLookup, List<DfsNodeOrderInfo> dfsNodeOrderInfoList, out string frameId)
    {
        frameId = StringLookup.LookupString(735536070);
        // Prefix for the nested node ids; Report rebuilds the same string from frameId so that
        // edge endpoints match.
        string graphName = frameId + StringLookup.LookupString(735536093);
        List<LevelBox> source = GraphLayoutHelper.GetRowBoxes();
        List<LevelBox> source2 = GraphLayoutHelper.GetColumnBoxes();
        // Space kept before the first column (num) and above the first row (num2); the same values
        // reappear below as insets on rows and columns.
        double num = 40.0;
        double num2 = 25.0;
        List<double> list = null;
        List<double> list2 = null;
        double num3;
        double num4;
        double frameWidth;
        double frameHeight;
        // Box-based sizing needs both column and row boxes. If either list is null or empty, the
        // node bounding box is used and the width and height lists stay null.
        if (source2 != null && source2.Count > 0 && source != null && source.Count > 0)
        {
            List<LevelBox> list3 = source2.OrderBy((LevelBox g) => g.GetIndex()).ToList();
            List<LevelBox> list4 = source.OrderBy((LevelBox g) => g.GetIndex()).ToList();
            // The frame starts num before the first column and num2 above the first row, taking
            // boxes in index order.
            num3 = list3[0].GetStart() - num;
            num4 = list4[0].GetStart() - num2;
            list = new List<double>();
            for (int i = 0; i < list3.Count; i++)
            {
                // Each column's width is the distance to the next column's start; the last column
                // uses its own size, and every width is floored at 10. Example: starts 100, 250
                // and 420 with a last size of 90 give widths 150, 170 and 90, frame x 60 and width
                // 40 + 410 = 450.
                double num5 = ((i < list3.Count - 1) ? (list3[i + 1].GetStart() - list3[i].GetStart()) : list3[i].GetSize());
                list.Add(Math.Max(num5, 10.0));
            }
            list2 = new List<double>();
            for (int j = 0; j < list4.Count; j++)
            {
                // Row heights follow the same rule, using row starts and the last row's size.
                double num6 = ((j < list4.Count - 1) ? (list4[j + 1].GetStart() - list4[j].GetStart()) : list4[j].GetSize());
                list2.Add(Math.Max(num6, 10.0));
            }
            // Totals include the leading space, so the frame reaches from its x or y to the end of
            // the last box; in the example, 60 + 450 = 510 = 420 + 90.
            frameWidth = num + list.Sum();
            frameHeight = num2 + list2.Sum();
        }
        else
        {
            // Bounding box of all nodes, padded by 30 on every side. With no nodes the extremes
            // keep their starting values, so width and height come out as negative infinity.
            double val = double.MaxValue;
            double val2 = double.MaxValue;
            double val3 = double.MinValue;
            double val4 = double.MinValue;
            foreach (Node node in graph.Nodes)
            {
                NodeLayout layout = node.Layout;
                val = Math.Min(val, layout.X);
                val2 = Math.Min(val2, layout.Y);
                val3 = Math.Max(val3, layout.X + layout.Width);
                val4 = Math.Max(val4, layout.Y + layout.Height);
            }
            double num7 = 30.0;
            num3 = val - num7;
            num4 = val2 - num7;
            frameWidth = val3 - val + 2.0 * num7;
            frameHeight = val4 - val2 + 2.0 * num7;
        }
        // The frame node's id is frameId itself with no prefix, and it carries an extra attribute
        // that ordinary nodes lack.
        XElement xElement = new XElement(GraphMlNs + StringLookup.LookupString(735535257), new XAttribute(StringLookup.LookupString(735534422), frameId), new XAttribute(StringLookup.LookupString(735536084), StringLookup.LookupString(735535932)));
        // The data children reuse the node key values that WriteNode uses.
        XElement label = new XElement(GraphMlNs + StringLookup.LookupString(735534219), new XAttribute(StringLookup.LookupString(735534208), StringLookup.LookupString(735535254)));
        XElement content = new XElement(GraphMlNs + StringLookup.LookupString(735534219), new XAttribute(StringLookup.LookupString(735534208), StringLookup.LookupString(735535341)));
        XElement item = new XElement(YNs + StringLookup.LookupString(735535880));
        XElement geometry = new XElement(YNs + StringLookup.LookupString(735535348), new XAttribute(StringLookup.LookupString(735535301), frameHeight), new XAttribute(StringLookup.LookupString(735534203), frameWidth), new XAttribute(StringLookup.LookupString(735447140), num3), new XAttribute(StringLookup.LookupString(735534141), num4));
        // The frame's fill has its own fixed color and an extra attribute, while its border
        // matches the node borders.
        XElement fill = new XElement(YNs + StringLookup.LookupString(735535312), new XAttribute(StringLookup.LookupString(735534085), StringLookup.LookupString(735533718)), new XAttribute(StringLookup.LookupString(735535896), StringLookup.LookupString(735535979)), new XAttribute(StringLookup.LookupString(735535149), StringLookup.LookupString(735535033)));
        XElement border = new XElement(YNs + StringLookup.LookupString(735535155), new XAttribute(StringLookup.LookupString(735534085), StringLookup.LookupString(735534456)), new XAttribute(StringLookup.LookupString(735535105), StringLookup.LookupString(735535033)), new XAttribute(StringLookup.LookupString(735534097), StringLookup.LookupString(735534190)), new XAttribute(StringLookup.LookupString(735534203), StringLookup.LookupString(735534199)));
        item.Add(geometry);
        item.Add(fill);
        item.Add(border);
        XElement table = new XElement(YNs + StringLookup.LookupString(735535973), new XAttribute(StringLookup.LookupString(735535985), StringLookup.LookupString(735535960)), new XAttribute(StringLookup.LookupString(735535958), StringLookup.LookupString(735535807)));
        XElement columns = new XElement(YNs + StringLookup.LookupString(735535798));
        // Columns are sorted by index just as when widths were computed, so list[k] belongs to
        // list5[k].
        if (source2 != null && source2.Count > 0 && list != null)
        {
            List<LevelBox> list5 = source2.OrderBy((LevelBox g) => g.GetIndex()).ToList();
            for (int k = 0; k < list5.Count; k++)
            {
                LevelBox column = list5[k];
                double num9 = list[k];
                // Column id and header text both end in the box's index, not its position k.
                XElement XElement4 = new XElement(YNs + StringLookup.LookupString(735535744), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735474198) + column.GetIndex()), new XAttribute(StringLookup.LookupString(735534203), num9));
                // The inset child carries num2, the space kept above the first row.
                XElement4.Add(new XElement(YNs + StringLookup.LookupString(735535763), new XAttribute(StringLookup.LookupString(735534656), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535847), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535868), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535816), num2)));
                XElement item3 = new XElement(YNs + StringLookup.LookupString(735535814), new XAttribute(StringLookup.LookupString(735534981), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735535212), StringLookup.LookupString(735535223)), new XAttribute(StringLookup.LookupString(735534907), StringLookup.LookupString(735534858)), new XAttribute(StringLookup.LookupString(735534853), StringLookup.LookupString(735534870)), new XAttribute(StringLookup.LookupString(735534957), StringLookup.LookupString(735535659)), new XAttribute(StringLookup.LookupString(735534699), StringLookup.LookupString(735534456)), new XAttribute(StringLookup.LookupString(735534675), StringLookup.LookupString(735535533)));
                item3.SetValue(StringLookup.LookupString(735535648) + column.GetIndex());
                XElement4.Add(item3);
                columns.Add(XElement4);
            }
        }
        else
        {
            // A single fallback column spans the frame width minus the leading space.
            XElement XElement2 = new XElement(YNs + StringLookup.LookupString(735535744), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735535677)), new XAttribute(StringLookup.LookupString(735534203), frameWidth - num));
            XElement2.Add(new XElement(YNs + StringLookup.LookupString(735535763), new XAttribute(StringLookup.LookupString(735534656), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535847), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535868), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535816), StringLookup.LookupString(735470958))));
            columns.Add(XElement2);
        }
        table.Add(columns);
        XElement rows = new XElement(YNs + StringLookup.LookupString(735535668));
        if (source != null && source.Count > 0 && list2 != null)
        {
            // Maps a sequential position to a level text. Levels of all keyed nodes are grouped
            // and taken in descending order. The inner GroupBy uses the same key, so each outer
            // group yields exactly one inner group. Example: levels 3, 1, 3 and 2 give {0: "3", 1:
            // "2", 2: "1"}.
            Dictionary<int, string> rowLabels = new Dictionary<int, string>();
            if (graphData?.GetNodesByKey() != null)
            {
                int num8 = 0;
                foreach (IGrouping<decimal, NodeKey> group in graphData.GetNodesByKey().Keys.GroupBy((NodeKey nodeKey) => nodeKey.Key().GetLevel()).OrderByDescending((IGrouping<decimal, NodeKey> g) => g.Key))
                {
                    foreach (IGrouping<decimal, NodeKey> item2 in group.GroupBy((NodeKey gg) => gg.Key().GetLevel()).OrderByDescending((IGrouping<decimal, NodeKey> g) => g.Key))
                    {
                        RoutingContext qbVar = item2.First().Key();
                        // The interpolated level is formatted with the current culture.
                        rowLabels[num8] = $"{qbVar.GetLevel()}";
                        num8++;
                    }
                }
            }
            // Same ordering as for the heights, so list2[m] belongs to list6[m].
            List<LevelBox> list6 = source.OrderBy((LevelBox g) => g.GetIndex()).ToList();
            for (int m = 0; m < list6.Count; m++)
            {
                LevelBox row = list6[m];
                double num10 = list2[m];
                XElement rowElement = new XElement(YNs + StringLookup.LookupString(735535617), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735535647) + row.GetIndex()), new XAttribute(StringLookup.LookupString(735535301), num10));
                // The inset child carries num, the space kept before the first column.
                rowElement.Add(new XElement(YNs + StringLookup.LookupString(735535639), new XAttribute(StringLookup.LookupString(735534656), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535847), num), new XAttribute(StringLookup.LookupString(735535868), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535816), StringLookup.LookupString(735470958))));
                // A row's box index is looked up among the sequential positions above; an index
                // with no entry gets a fixed piece plus the index.
                string rowLabel = !rowLabels.ContainsKey(row.GetIndex()) ? StringLookup.LookupString(735575545) + row.GetIndex() : rowLabels[row.GetIndex()];
                XElement rowLabelElement = new XElement(YNs + StringLookup.LookupString(735535718), new XAttribute(StringLookup.LookupString(735534981), StringLookup.LookupString(735534997)), new XAttribute(StringLookup.LookupString(735535212), StringLookup.LookupString(735535223)), new XAttribute(StringLookup.LookupString(735534907), StringLookup.LookupString(735534858)), new XAttribute(StringLookup.LookupString(735534853), StringLookup.LookupString(735535734)), new XAttribute(StringLookup.LookupString(735534957), StringLookup.LookupString(735534973)), new XAttribute(StringLookup.LookupString(735534699), StringLookup.LookupString(735534456)), new XAttribute(StringLookup.LookupString(735534675), StringLookup.LookupString(735535533)));
                rowLabelElement.SetValue(rowLabel);
                rowElement.Add(rowLabelElement);
                rows.Add(rowElement);
            }
        }
        else
        {
            // A single fallback row spans the frame height minus the space above it.
            XElement rowElement = new XElement(YNs + StringLookup.LookupString(735535617), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735535694)), new XAttribute(StringLookup.LookupString(735535301), frameHeight - num2));
            rowElement.Add(new XElement(YNs + StringLookup.LookupString(735535639), new XAttribute(StringLookup.LookupString(735534656), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535847), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535868), StringLookup.LookupString(735470958)), new XAttribute(StringLookup.LookupString(735535816), StringLookup.LookupString(735470958))));
            rows.Add(rowElement);
        }
        table.Add(rows);
        item.Add(table);
        xElement.Add(label);
        xElement.Add(content);
        content.Add(item);
        // The nested subgraph's id is frameId plus a fixed piece; its nodes take ids prefixed with
        // graphName, so they never equal the frame's own id.
        XElement subgraph = new XElement(GraphMlNs + StringLookup.LookupString(735535685), new XAttribute(StringLookup.LookupString(735535697), StringLookup.LookupString(735536551)), new XAttribute(StringLookup.LookupString(735534422), frameId + StringLookup.LookupString(735445296)));
        // Only nodes go here; Report writes the edges at the outer graph level.
        WriteNodes(subgraph, ref graph, nodeLookup, dfsNodeOrderInfoList, graphName);
        xElement.Add(subgraph);
        return xElement;
    }

    /// <summary>
    /// Top-level graph element with a fixed id; Report adds either the frame node and edges, or the
    /// plain nodes and edges, to it.
    /// </summary>
    private static XElement CreateGraphElement()
    {
        return new XElement(GraphMlNs + StringLookup.LookupString(735535685), new XAttribute(StringLookup.LookupString(735535697), StringLookup.LookupString(735536551)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735565082)));
    }

    /// <summary>
    /// Wraps graphElement in the root: a comment, the key declarations, the graph, then a trailing
    /// data element whose key matches the first declaration. The declared ids are the key values
    /// that node, edge and graph data elements refer to. A key value changed in WriteNode,
    /// WriteEdge or CreateFrameNode needs its declaration changed here as well.
    /// </summary>
    private static XDocument CreateDocument(XElement graphElement)
    {
        XDocument document = new XDocument(new XElement(GraphMlNs + StringLookup.LookupString(735536560),
            new XComment(StringLookup.LookupString(735536514)),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735536560)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735536586)), new XAttribute(StringLookup.LookupString(735536577), StringLookup.LookupString(735536599))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735536423)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735536444)), new XAttribute(StringLookup.LookupString(735536577), StringLookup.LookupString(735536395))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735536423)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735536408)), new XAttribute(StringLookup.LookupString(735536577), StringLookup.LookupString(735536407))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735536423)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735536484)), new XAttribute(StringLookup.LookupString(735536577), StringLookup.LookupString(735536499))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536448), StringLookup.LookupString(735536464)), new XAttribute(StringLookup.LookupString(735536302), StringLookup.LookupString(735536318)), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735535257)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735536265))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536448), StringLookup.LookupString(735536256)), new XAttribute(StringLookup.LookupString(735536302), StringLookup.LookupString(735536318)), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735535257)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735535254))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735535257)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735535341)), new XAttribute(StringLookup.LookupString(735536577), StringLookup.LookupString(735536278))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536448), StringLookup.LookupString(735536379)), new XAttribute(StringLookup.LookupString(735536302), StringLookup.LookupString(735536318)), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735535685)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735536328)), new XElement(GraphMlNs + StringLookup.LookupString(735536327))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536448), StringLookup.LookupString(735536464)), new XAttribute(StringLookup.LookupString(735536302), StringLookup.LookupString(735536318)), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735534425)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735536337))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536448), StringLookup.LookupString(735536256)), new XAttribute(StringLookup.LookupString(735536302), StringLookup.LookupString(735536318)), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735534425)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735534238))),
            new XElement(GraphMlNs + StringLookup.LookupString(735534208), new XAttribute(StringLookup.LookupString(735536636), StringLookup.LookupString(735534425)), new XAttribute(StringLookup.LookupString(735534422), StringLookup.LookupString(735534229)), new XAttribute(StringLookup.LookupString(735536577), StringLookup.LookupString(735536168))),
            graphElement,
            new XElement(GraphMlNs + StringLookup.LookupString(735534219), new XAttribute(StringLookup.LookupString(735534208), StringLookup.LookupString(735536586)), new XElement(YNs + StringLookup.LookupString(735536189)))));
        // Prefixes are declared on the root after construction; LINQ to XML then serializes
        // descendants in these namespaces with the prefixes instead of declaring each namespace on
        // every element.
        document.Root.SetAttributeValue(XNamespace.Xmlns + StringLookup.LookupString(735534141), YNs);
        document.Root.SetAttributeValue(XNamespace.Xmlns + StringLookup.LookupString(735536141), XsiNs);
        document.Root.SetAttributeValue(XNamespace.Xmlns + StringLookup.LookupString(735536155), CommonNs);
        document.Root.SetAttributeValue(XNamespace.Xmlns + StringLookup.LookupString(735536145), PrimitivesNs);
        return document;
    }

    /// <summary>
    /// Writes one document for yGraph. graphSetup may be null; then the node lookup is empty, every
    /// node gets a null key, and edges carry no color or label. The frame layout is chosen only
    /// when graphSetup has a layout grid and row boxes exist; column boxes alone do not trigger it.
    /// </summary>
    public void Report(ref LayoutGraph yGraph, GraphDataProviderHelper graphSetup, List<DfsNodeOrderInfo> dfsNodeOrderInfoList)
    {
        Dictionary<NodeKey, Node> dictionary = graphSetup?.GetNodesByKey() ?? new Dictionary<NodeKey, Node>();
        XElement a = CreateGraphElement();
        // CreateFrameNode reads GetRowBoxes again from the same static helper instead of receiving
        // this value.
        if (graphSetup?.GetLayoutGrid() != null && GraphLayoutHelper.GetRowBoxes() != null && GraphLayoutHelper.GetRowBoxes().Count > 0)
        {
            XElement frameNode = CreateFrameNode(ref yGraph, graphSetup, dictionary, dfsNodeOrderInfoList, out string e);
            a.Add(frameNode);
            // This is the same prefix CreateFrameNode gave the nested nodes, so edge source and
            // target ids point at them.
            string text = e + StringLookup.LookupString(735536093);
            // Edges go to the outer graph, not into the frame's subgraph.
            WriteEdges(a, ref yGraph, graphSetup, text);
        }
        else
        {
            // Flat layout: nodes and edges sit side by side with no id prefix.
            WriteNodes(a, ref yGraph, dictionary, dfsNodeOrderInfoList, string.Empty);
            WriteEdges(a, ref yGraph, graphSetup, string.Empty);
        }
        // The whole document is built first, then saved to the shared writer.
        CreateDocument(a).Save(writer);
    }

    /// <summary>
    /// Flat report without a data provider. Nodes get their keys from nodeLookup, which must not be
    /// null; edges get the default color and no label, and no frame is built.
    /// </summary>
    public void Report(ref LayoutGraph yGraph, Dictionary<NodeKey, Node> nodeLookup, List<DfsNodeOrderInfo> dfsNodeOrderInfoList)
    {
        XElement a = CreateGraphElement();
        WriteNodes(a, ref yGraph, nodeLookup, dfsNodeOrderInfoList, string.Empty);
        WriteEdges(a, ref yGraph, null, string.Empty);
        CreateDocument(a).Save(writer);
    }
}
