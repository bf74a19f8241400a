/*
 * Holds fixed sets of BOM parameter labels and small immutable record types that compare by value.
 * The label arrays mix constants from Constants.BomParameterNames with strings resolved through
 * StringLookup.LookupString. All of them are built once, when the class is first initialized.
 */
using System;
using zalrora;
using zalrora.Helpers;
using CircuitTools.Data;

internal static class ProjectCodeFilters
{
    /// <summary>
    /// Static readonly fixes only the array reference, so callers can still overwrite elements and
    /// change the labels for every user of this class.
    /// </summary>
    internal static readonly string[] PrimaryLabels =
    {
        Constants.BomParameterNames.DeviceType,
        Constants.BomParameterNames.SlrCode,
        Constants.BomParameterNames.DeviceSymbol,
        Constants.BomParameterNames.DeviceDescription,
        Constants.BomParameterNames.DeviceCategory,
        Constants.BomParameterNames.AddressableDeviceType
    };

    /// <summary>
    /// Each lookup runs once during type initialization, in field order, so these strings stay
    /// fixed for the life of the process.
    /// </summary>
    internal static readonly string[] SecondaryLabels =
    {
        StringLookup.LookupString(735561057),
        StringLookup.LookupString(735561087),
        StringLookup.LookupString(735561032),
        StringLookup.LookupString(735561049),
        StringLookup.LookupString(735561045),
        StringLookup.LookupString(735560891),
        StringLookup.LookupString(735560880)
    };

    internal static readonly string[] TertiaryLabels =
    {
        Constants.BomParameterNames.CardType,
        Constants.BomParameterNames.CardName,
        Constants.BomParameterNames.CardAssemblyProgram,
        Constants.BomParameterNames.CardFsvPattern
    };

    internal static readonly string[] QuaternaryLabels =
    {
        StringLookup.LookupString(735418384),
        StringLookup.LookupString(735418465),
        StringLookup.LookupString(735418483),
        StringLookup.LookupString(735418445)
    };

    /// <summary>
    /// DeviceType is also in PrimaryLabels, so one label can belong to more than one set.
    /// </summary>
    internal static readonly string[] PanelLabels =
    {
        Constants.BomParameterNames.DeviceType,
        StringLookup.LookupString(735418463),
        StringLookup.LookupString(735418452),
        StringLookup.LookupString(735419297),
        StringLookup.LookupString(735419319)
    };

    internal static readonly string[] CircuitLabels =
    {
        StringLookup.LookupString(735419291),
        StringLookup.LookupString(735316835),
        StringLookup.LookupString(735419284),
        StringLookup.LookupString(735419390),
        StringLookup.LookupString(735419337)
    };

    internal readonly record struct IntTriple(int First, int Second, int Third);

    /// <summary>
    /// Record equality compares all seven members, so two keys match only when every string and
    /// both nullable numbers agree, with null equal to null.
    /// </summary>
    internal sealed record SpecificationKey(
        string First,
        string Second,
        string Third,
        double? FirstValue,
        double? SecondValue,
        string Fourth,
        string Fifth);

    internal sealed record PartRecord(string part, string card, string group, int devices, object options, object templates);

    internal sealed record PartIdentity(Guid Id, string PartNo, int Quantity);

    /// <summary>
    /// Keys whose Id and ParentId are both null are equal when their Level matches, because
    /// nullable Guids compare by value.
    /// </summary>
    internal readonly record struct GuidPairKey(Guid? Id, Guid? ParentId, int Level);
}
