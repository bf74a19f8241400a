/*
 * Holds one edge, two nodes and a list of edges, all fixed at construction and returned by
 * getters; the list is stored by reference, so changes made through it are seen by every holder.
 */
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace zaldaNia.Layout.Internal {
internal sealed class EdgeRecord {

 private readonly Edge m_edge;
 private readonly Node m_firstNode;
 private readonly Node m_secondNode;
 private readonly YList<Edge> m_edges;

 internal EdgeRecord(Edge edge,
  Node firstNode,
  Node secondNode,
  YList<Edge> edges) {
  m_edge=edge;
  m_firstNode=firstNode;
  m_secondNode=secondNode;
  m_edges=edges;
 }

 internal Edge GetEdge() {
  return m_edge;
 }

 internal Node GetFirstNode() {
  return m_firstNode;
 }

 internal Node GetSecondNode() {
  return m_secondNode;
 }

 internal YList<Edge> GetEdges() {
  return m_edges;
 }
}
}
