using System;
using System.Collections.Generic;
using AlriMex.EntityCache.LabelGenerators;
using jalnenex.workingdb;

/// <summary>The device labels a keyword search reads: each device's custom properties text.</summary>
internal sealed class CodeInfo
{
    /// <summary>Null when the entity cache is not the project cache: the labels are then empty.</summary>
    internal CustomPropertiesGenerator PropertiesGenerator;

    internal Dictionary<Guid, string> LabelCache;

    internal string GetLabel(DeviceTable device) =>
        PropertiesGenerator?.GenerateAllCustomPropertiesString(device.DeviceId) ?? string.Empty;
}

/// <summary>
/// One keyword of a keyword search (given in lower case) and the four device fields it is looked
/// for in: part number, description, model and label.
/// </summary>
internal sealed class CodeScope
{
    internal CodeInfo Code;

    internal string Text;

    private bool Holds(string value) => value != null && value.ToLowerInvariant().Contains(Text);

    internal bool MatchesFirst(DeviceTable device) => Holds(device.PartNo);

    internal bool MatchesSecond(DeviceTable device) => Holds(device.Description);

    internal bool MatchesThird(DeviceTable device) => Holds(device.Model);

    internal bool MatchesFourth(DeviceTable device) =>
        Code.LabelCache != null && Code.LabelCache.TryGetValue(device.DeviceId, out string label) && Holds(label);
}
