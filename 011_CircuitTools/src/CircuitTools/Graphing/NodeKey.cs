/*
 * Keeps one RoutingContext reference behind two internal Key overloads: the parameterless one
 * returns the stored context and the other replaces it.
 */
using CircuitTools.Data;
using jalnenex.workingdb;
using Autodesk.AutoCAD.LayerManager.Framework;
using Microsoft.EntityFrameworkCore;
using jalnenex.projectdb;

namespace CircuitTools.Graphing
{
    public class NodeKey
    {
        private RoutingContext routingContext;

        internal RoutingContext Key()
        {
            return routingContext;
        }

        internal void Key(RoutingContext context)
        {
            routingContext = context;
        }
    }
}
