using BelveTix.AutocadDrawing.Helpers;

namespace BelveTix.AutocadDrawing.Services;

/// <summary>
/// Keys, fingerprint markers and log texts of the drawing scale, drawing properties and title
/// block services.
/// </summary>
internal static class FireCADConstants
{
    /// <summary>Name given to a title block drawn as a table, which has no block definition.</summary>
    public const string FIRECAD_TITLE_BLOCK = "TitleBlockTable";

    /// <summary>Markers of the text that a scale entity's fingerprint is hashed from.</summary>
    public static class SHA256
    {
        public const string DBText = "DBText";
        public const string MText = "MText";
        public const string ContentPrefix = "[";
        public const string ContentSuffix = "]";
        public const string HeightPrefix = "H[";
        public const string PositionPrefix = "P[";
        public const string LocationPrefix = "L[";
        public const string PositionSeparator = ",";
        public const string HyphenSeparator = "-";
    }

    public static class AutoCADKeys
    {
        public const string PlStyleDictionary = "ACAD_PLOTSTYLENAME";
        public const string AcDbVariableDictionary = "AcDbVariableDictionary";
    }

    public static class TechnicalConstants
    {
        /// <summary>Key of the drawing scale entry.</summary>
        public const string DrawingScalePrefix = XRecordEnums.DRAWING_SCALE_INFO_KEY;
    }

    public static class PropertyNames
    {
        /// <summary>Display text that marks a scale field as holding several values.</summary>
        public const string FireCAD_Scale = "Scale";
    }

    public static class ErrorMessages
    {
        public const string ScaleTextNull = "Scale text cannot be empty.";
        public const string SaveScaleFailed = "The drawing scale could not be saved.";
        public const string ServiceSetScaleFailed = "Setting the drawing scale failed.";
        public const string ServiceGetScaleFailed = "Reading the drawing scale failed.";
        public const string ServiceRemoveScaleFailed = "Removing the drawing scale failed.";
        public const string ServiceEntityExistsCheckFailed = "Checking the scale entity failed for handle ";
        public const string ServiceScanningFailed = "Scanning the drawing for property fields failed.";
        public const string ServiceEntityScanFailed = "Scanning an entity for property fields failed.";
        public const string EntityCannotBeNullCast = "The object is not an entity.";
    }

    public static class LogMessages
    {
        public const string ScaleSaved = "Drawing scale saved: {ScaleText} ({ScaleFactor}), entity {Fingerprint}";
        public const string ScaleEntityMissing = "Drawing scale entity {Handle} no longer exists";
        public const string ScaleKeyRemoved = "Drawing scale entry removed";
    }

    public static class LogMethods
    {
        public const string SetDrawingScale = "SetDrawingScale";
        public const string GetDrawingScale = "GetDrawingScale";
        public const string RemoveDrawingScale = "RemoveDrawingScale";
        public const string ValidateScaleEntityExists = "ValidateScaleEntityExists";
        public const string ScanDrawingForPropertyReferences = "ScanDrawingForPropertyReferences";
    }

    public static class LogKeys
    {
        public const string DrawingScaleService = "DrawingScaleService.cs";
        public const string ScanEntityForProperties = "ScanEntityForProperties";
        public const string NoFingerprintAvailable = "none";

        /// <summary>Opening of a field code in text, e.g. %&lt;\AcVar CustomDP.Name&gt;%.</summary>
        public const string FieldStart = "%<";

        /// <summary>Field code of a custom drawing property, followed by the property name.</summary>
        public const string FieldIdentifier = "\\AcVar CustomDP.";
    }
}
