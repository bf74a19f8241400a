/*
 * Registers the AutoCAD command atassistant_pick, which passes straight to CommandHost's circuit
 * pick handler; the CommandClass attribute lets AutoCAD find this class.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AlriMex.Assistant.Contract;

[assembly: Autodesk.AutoCAD.Runtime.CommandClass(typeof(CircuitTools.WPF_Controls.AssistantPickCommands))]

namespace CircuitTools.WPF_Controls
{
public static class AssistantPickCommands
{
[CommandMethod("atassistant_pick", CommandFlags.NoHistory)]
public static void AtAssistantPick()
{
CommandHost.HandlePickCircuitCommandPublic();
}
}
}
