/*
 * Stores the time rates used to estimate work in two parallel sets of 26 values each: one grouped
 * under "Automatic" and one under "Manual". The display label of each rate names its unit, such as
 * seconds per device, minutes per circuit or flat hours. Each rate is a double backed by a private
 * field. Its setter stores a new value and raises PropertyChanged only when the value differs, so
 * a bound editor refreshes once per real change. The constructor fills in the defaults through
 * those same setters. No handler can be subscribed that early, so those assignments raise nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zalrora.Settings;

/// <summary>
/// Serializable marks the type for runtime serializers that honor the attribute, and the
/// Description text is what component-model tools show for the class as a whole.
/// </summary>
[Serializable]
[Description("Estimate Settings")]
public class EstimateSettings : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for the property below; it holds 0 until the constructor assigns 60 through
    /// the setter.
    /// </summary>
    double _cleanupBackgroundDrawings_Auto;
    /// <summary>
    /// DisplayName supplies the label an editor shows and Category groups the entry.
    /// CleanupBackgroundDrawings_Manual carries the identical label, so only the category separates
    /// the two in such an editor.
    /// </summary>
    [DisplayName("Cleanup Background Drawings. Minutes Per Drawing")]
    [Category("Automatic")]
    public double CleanupBackgroundDrawings_Auto
    {
        get => _cleanupBackgroundDrawings_Auto;
        set
        {
            // The guard suppresses the event when the value is unchanged. Because -0.0 == 0.0,
            // assigning -0.0 over 0 stores nothing and raises nothing. NaN never compares equal,
            // so every assignment of NaN stores it and raises again.
            if (value != _cleanupBackgroundDrawings_Auto)
            {
                _cleanupBackgroundDrawings_Auto = value;
                // CallerMemberName fills in "CleanupBackgroundDrawings_Auto" here, so renaming the
                // property changes the string that listeners receive.
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 15 in both categories. At 15 seconds per device, 120 devices come to 1800
    /// seconds, or 30 minutes.
    /// </summary>
    double _placeDevices_Auto;
    [DisplayName("Place Devices. Seconds Per Device")]
    [Category("Automatic")]
    public double PlaceDevices_Auto
    {
        get => _placeDevices_Auto;
        set
        {
            if (value != _placeDevices_Auto)
            {
                _placeDevices_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 5 here against 20 for DrawWirepaths_Manual. For 300 segments that is 1500
    /// seconds (25 minutes) versus 6000 seconds (100 minutes).
    /// </summary>
    double _drawWirepaths_Auto;
    [DisplayName("Draw Wirepaths. Seconds Per Segment")]
    [Category("Automatic")]
    public double DrawWirepaths_Auto
    {
        get => _drawWirepaths_Auto;
        set
        {
            if (value != _drawWirepaths_Auto)
            {
                _drawWirepaths_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 0, so at its labeled rate this task adds nothing for any device count until a
    /// user sets it. The manual counterpart starts at 20 seconds per device.
    /// </summary>
    double _setDeviceAttributes_Auto;
    [DisplayName("Set Device Attributes. Seconds Per Device")]
    [Category("Automatic")]
    public double SetDeviceAttributes_Auto
    {
        get => _setDeviceAttributes_Auto;
        set
        {
            if (value != _setDeviceAttributes_Auto)
            {
                _setDeviceAttributes_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Also defaults to 0. AddWirepathLabels_Manual starts at 20 seconds per label, so 50 labels
    /// come to 1000 seconds there and nothing here.
    /// </summary>
    double _addWirepathLabels_Auto;
    [DisplayName("Add Wirepath Labels. Seconds Per Label")]
    [Category("Automatic")]
    public double AddWirepathLabels_Auto
    {
        get => _addWirepathLabels_Auto;
        set
        {
            if (value != _addWirepathLabels_Auto)
            {
                _addWirepathLabels_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 2 seconds per device against 20 for the manual counterpart. For 200 devices that
    /// is 400 seconds versus 4000 seconds.
    /// </summary>
    double _spreadsheetAssignCircuitsAndCreateAddressLabels_Auto;
    [DisplayName("Spreadsheet - Assign Circuits And Create Address Labels. Seconds Per Device")]
    [Category("Automatic")]
    public double SpreadsheetAssignCircuitsAndCreateAddressLabels_Auto
    {
        get => _spreadsheetAssignCircuitsAndCreateAddressLabels_Auto;
        set
        {
            if (value != _spreadsheetAssignCircuitsAndCreateAddressLabels_Auto)
            {
                _spreadsheetAssignCircuitsAndCreateAddressLabels_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _spreadsheetCalculateWirefillAndCreateWirepathLabels_Auto;
    [DisplayName("Spreadsheet - Calculate Wirefill And Create Wirepath Labels. Seconds Per Label")]
    [Category("Automatic")]
    public double SpreadsheetCalculateWirefillAndCreateWirepathLabels_Auto
    {
        get => _spreadsheetCalculateWirefillAndCreateWirepathLabels_Auto;
        set
        {
            if (value != _spreadsheetCalculateWirefillAndCreateWirepathLabels_Auto)
            {
                _spreadsheetCalculateWirefillAndCreateWirepathLabels_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Counts per segment, the same unit as DrawWirepaths_Auto, so one segment count serves both
    /// rates. Its default is 0.
    /// </summary>
    double _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Auto;
    [DisplayName("Circuit Calculations - Measure Each Wirepath And Add To Spreadsheet. Seconds Per Segment")]
    [Category("Automatic")]
    public double CircuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Auto
    {
        get => _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Auto;
        set
        {
            if (value != _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Auto)
            {
                _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Auto;
    [DisplayName("Circuit Calculations - Add Device Current On Each Circuit And Add To Spreadsheet. Seconds Per Device")]
    [Category("Automatic")]
    public double CircuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Auto
    {
        get => _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Auto;
        set
        {
            if (value != _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Auto)
            {
                _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Counts in minutes per circuit. Combining it with the seconds-based rates above needs a
    /// factor of 60: 10 minutes per circuit equals 600 seconds per circuit.
    /// </summary>
    double _circuitCalculationsCreateCalculationTableInSpreadsheet_Auto;
    [DisplayName("Circuit Calculations - Create Calculation Table In Spreadsheet. Minutes Per Circuit")]
    [Category("Automatic")]
    public double CircuitCalculationsCreateCalculationTableInSpreadsheet_Auto
    {
        get => _circuitCalculationsCreateCalculationTableInSpreadsheet_Auto;
        set
        {
            if (value != _circuitCalculationsCreateCalculationTableInSpreadsheet_Auto)
            {
                _circuitCalculationsCreateCalculationTableInSpreadsheet_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 5 minutes per panel against 20 for the manual counterpart. Four panels come to
    /// 20 minutes versus 80 minutes.
    /// </summary>
    double _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Auto;
    [DisplayName("Battery Calculations - Apply Device And Circuit Loads For Each Panel And Add To Spreadsheet. Minutes Per Panel")]
    [Category("Automatic")]
    public double BatteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Auto
    {
        get => _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Auto;
        set
        {
            if (value != _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Auto)
            {
                _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 30 minutes per device type in both categories, so a project with 6 device types
    /// comes to 180 minutes either way.
    /// </summary>
    double _detailDrawingsCreateForEachDeviceType_Auto;
    [DisplayName("Detail Drawings - Create For Each Device Type. Minutes Per Device Type")]
    [Category("Automatic")]
    public double DetailDrawingsCreateForEachDeviceType_Auto
    {
        get => _detailDrawingsCreateForEachDeviceType_Auto;
        set
        {
            if (value != _detailDrawingsCreateForEachDeviceType_Auto)
            {
                _detailDrawingsCreateForEachDeviceType_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 0.12 minutes per device, the only fractional default, which is 7.2 seconds. For
    /// 100 devices that is 12 minutes, against 100 minutes at the manual default of 1.
    /// </summary>
    double _createRiserDiagram_Auto;
    [DisplayName("Create Riser Diagram. Minutes Per Device")]
    [Category("Automatic")]
    public double CreateRiserDiagram_Auto
    {
        get => _createRiserDiagram_Auto;
        set
        {
            if (value != _createRiserDiagram_Auto)
            {
                _createRiserDiagram_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 30 minutes per layout in both categories. Eight layouts come to 240 minutes, or
    /// 4 hours.
    /// </summary>
    double _createLayoutSheetsAndPopulateTitleBlocks_Auto;
    [DisplayName("Create Layout Sheets And Populate Title Blocks. Minutes Per Layout")]
    [Category("Automatic")]
    public double CreateLayoutSheetsAndPopulateTitleBlocks_Auto
    {
        get => _createLayoutSheetsAndPopulateTitleBlocks_Auto;
        set
        {
            if (value != _createLayoutSheetsAndPopulateTitleBlocks_Auto)
            {
                _createLayoutSheetsAndPopulateTitleBlocks_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Counts per device legend item, the same unit as ReportCutSheetList_Auto. The default here is
    /// 0, against 5 for the manual counterpart.
    /// </summary>
    double _createSummarizedBillOfMaterialFromApplianceList_Auto;
    [DisplayName("Create Summarized Bill Of Material From Appliance List. Minutes Per Device Legend Item")]
    [Category("Automatic")]
    public double CreateSummarizedBillOfMaterialFromApplianceList_Auto
    {
        get => _createSummarizedBillOfMaterialFromApplianceList_Auto;
        set
        {
            if (value != _createSummarizedBillOfMaterialFromApplianceList_Auto)
            {
                _createSummarizedBillOfMaterialFromApplianceList_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Counts per circuit, like the calculation-table rate. Both schedule reports default to 0 here
    /// and to 5 in the manual set.
    /// </summary>
    double _reportAddressableDeviceSchedule_Auto;
    [DisplayName("Report - Addressable Device Schedule. Minutes Per Circuit")]
    [Category("Automatic")]
    public double ReportAddressableDeviceSchedule_Auto
    {
        get => _reportAddressableDeviceSchedule_Auto;
        set
        {
            if (value != _reportAddressableDeviceSchedule_Auto)
            {
                _reportAddressableDeviceSchedule_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportSpeakerDeviceSchedule_Auto;
    [DisplayName("Report - Speaker Device Schedule. Minutes Per Circuit")]
    [Category("Automatic")]
    public double ReportSpeakerDeviceSchedule_Auto
    {
        get => _reportSpeakerDeviceSchedule_Auto;
        set
        {
            if (value != _reportSpeakerDeviceSchedule_Auto)
            {
                _reportSpeakerDeviceSchedule_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The label names no count, so this is a flat number of minutes rather than a per-item rate.
    /// Its default is 30.
    /// </summary>
    double _reportComments_Auto;
    [DisplayName("Report - Comments. Minutes")]
    [Category("Automatic")]
    public double ReportComments_Auto
    {
        get => _reportComments_Auto;
        set
        {
            if (value != _reportComments_Auto)
            {
                _reportComments_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportCutSheetList_Auto;
    [DisplayName("Report - Cut Sheet List. Minutes Per Device Legend Item")]
    [Category("Automatic")]
    public double ReportCutSheetList_Auto
    {
        get => _reportCutSheetList_Auto;
        set
        {
            if (value != _reportCutSheetList_Auto)
            {
                _reportCutSheetList_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A flat 60 minutes by default in both categories. The four legend reports that follow share
    /// the same flat 60.
    /// </summary>
    double _reportOperationalMatrix_Auto;
    [DisplayName("Report - Operational Matrix. Minutes")]
    [Category("Automatic")]
    public double ReportOperationalMatrix_Auto
    {
        get => _reportOperationalMatrix_Auto;
        set
        {
            if (value != _reportOperationalMatrix_Auto)
            {
                _reportOperationalMatrix_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportApplianceLabelLegend_Auto;
    [DisplayName("Report - Appliance Label Legend. Minutes")]
    [Category("Automatic")]
    public double ReportApplianceLabelLegend_Auto
    {
        get => _reportApplianceLabelLegend_Auto;
        set
        {
            if (value != _reportApplianceLabelLegend_Auto)
            {
                _reportApplianceLabelLegend_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportCircuitLegend_Auto;
    [DisplayName("Report - Circuit Legend. Minutes")]
    [Category("Automatic")]
    public double ReportCircuitLegend_Auto
    {
        get => _reportCircuitLegend_Auto;
        set
        {
            if (value != _reportCircuitLegend_Auto)
            {
                _reportCircuitLegend_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportWireListLegend_Auto;
    [DisplayName("Report - Wire List Legend. Minutes")]
    [Category("Automatic")]
    public double ReportWireListLegend_Auto
    {
        get => _reportWireListLegend_Auto;
        set
        {
            if (value != _reportWireListLegend_Auto)
            {
                _reportWireListLegend_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportWirePathLabelLegend_Auto;
    [DisplayName("Report - Wirepath Label Legend. Minutes")]
    [Category("Automatic")]
    public double ReportWirePathLabelLegend_Auto
    {
        get => _reportWirePathLabelLegend_Auto;
        set
        {
            if (value != _reportWirePathLabelLegend_Auto)
            {
                _reportWirePathLabelLegend_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Counts in hours, unlike the second- and minute-based rates above. The default of 16 hours
    /// equals 960 minutes, or 57600 seconds.
    /// </summary>
    double _initialDataCollectionAndGathering_Auto;
    [DisplayName("Initial Data Collection And Gathering. Hours")]
    [Category("Automatic")]
    public double InitialDataCollectionAndGathering_Auto
    {
        get => _initialDataCollectionAndGathering_Auto;
        set
        {
            if (value != _initialDataCollectionAndGathering_Auto)
            {
                _initialDataCollectionAndGathering_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Also a flat count in hours with a default of 16, matching the manual counterpart.
    /// </summary>
    double _revisionsAndorCorrectionsPerTechnicalInitialReview_Auto;
    [DisplayName("Revisions And/or Corrections Per Technical Initial Review. Hours")]
    [Category("Automatic")]
    public double RevisionsAndorCorrectionsPerTechnicalInitialReview_Auto
    {
        get => _revisionsAndorCorrectionsPerTechnicalInitialReview_Auto;
        set
        {
            if (value != _revisionsAndorCorrectionsPerTechnicalInitialReview_Auto)
            {
                _revisionsAndorCorrectionsPerTechnicalInitialReview_Auto = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The Manual block starts here. Each property mirrors an Automatic one with the same label and
    /// unit, and differs only in its Category and backing field.
    /// </summary>
    double _cleanupBackgroundDrawings_Manual;
    [DisplayName("Cleanup Background Drawings. Minutes Per Drawing")]
    [Category("Manual")]
    public double CleanupBackgroundDrawings_Manual
    {
        get => _cleanupBackgroundDrawings_Manual;
        set
        {
            if (value != _cleanupBackgroundDrawings_Manual)
            {
                _cleanupBackgroundDrawings_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _placeDevices_Manual;
    [DisplayName("Place Devices. Seconds Per Device")]
    [Category("Manual")]
    public double PlaceDevices_Manual
    {
        get => _placeDevices_Manual;
        set
        {
            if (value != _placeDevices_Manual)
            {
                _placeDevices_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 20 seconds per segment, four times the automatic 5.
    /// </summary>
    double _drawWirepaths_Manual;
    [DisplayName("Draw Wirepaths. Seconds Per Segment")]
    [Category("Manual")]
    public double DrawWirepaths_Manual
    {
        get => _drawWirepaths_Manual;
        set
        {
            if (value != _drawWirepaths_Manual)
            {
                _drawWirepaths_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 20 seconds per device, where the automatic counterpart is 0.
    /// </summary>
    double _setDeviceAttributes_Manual;
    [DisplayName("Set Device Attributes. Seconds Per Device")]
    [Category("Manual")]
    public double SetDeviceAttributes_Manual
    {
        get => _setDeviceAttributes_Manual;
        set
        {
            if (value != _setDeviceAttributes_Manual)
            {
                _setDeviceAttributes_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _addWirepathLabels_Manual;
    [DisplayName("Add Wirepath Labels. Seconds Per Label")]
    [Category("Manual")]
    public double AddWirepathLabels_Manual
    {
        get => _addWirepathLabels_Manual;
        set
        {
            if (value != _addWirepathLabels_Manual)
            {
                _addWirepathLabels_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _spreadsheetAssignCircuitsAndCreateAddressLabels_Manual;
    [DisplayName("Spreadsheet - Assign Circuits And Create Address Labels. Seconds Per Device")]
    [Category("Manual")]
    public double SpreadsheetAssignCircuitsAndCreateAddressLabels_Manual
    {
        get => _spreadsheetAssignCircuitsAndCreateAddressLabels_Manual;
        set
        {
            if (value != _spreadsheetAssignCircuitsAndCreateAddressLabels_Manual)
            {
                _spreadsheetAssignCircuitsAndCreateAddressLabels_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _spreadsheetCalculateWirefillAndCreateWirepathLabels_Manual;
    [DisplayName("Spreadsheet - Calculate Wirefill And Create Wirepath Labels. Seconds Per Label")]
    [Category("Manual")]
    public double SpreadsheetCalculateWirefillAndCreateWirepathLabels_Manual
    {
        get => _spreadsheetCalculateWirefillAndCreateWirepathLabels_Manual;
        set
        {
            if (value != _spreadsheetCalculateWirefillAndCreateWirepathLabels_Manual)
            {
                _spreadsheetCalculateWirefillAndCreateWirepathLabels_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Manual;
    [DisplayName("Circuit Calculations - Measure Each Wirepath And Add To Spreadsheet. Seconds Per Segment")]
    [Category("Manual")]
    public double CircuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Manual
    {
        get => _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Manual;
        set
        {
            if (value != _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Manual)
            {
                _circuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 40 seconds per device, the largest seconds-based default. Fifty devices come to
    /// 2000 seconds, about 33.3 minutes.
    /// </summary>
    double _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Manual;
    [DisplayName("Circuit Calculations - Add Device Current On Each Circuit And Add To Spreadsheet. Seconds Per Device")]
    [Category("Manual")]
    public double CircuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Manual
    {
        get => _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Manual;
        set
        {
            if (value != _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Manual)
            {
                _circuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 10 minutes per circuit. Twelve circuits come to 120 minutes, where the automatic
    /// default of 0 gives none.
    /// </summary>
    double _circuitCalculationsCreateCalculationTableInSpreadsheet_Manual;
    [DisplayName("Circuit Calculations - Create Calculation Table In Spreadsheet. Minutes Per Circuit")]
    [Category("Manual")]
    public double CircuitCalculationsCreateCalculationTableInSpreadsheet_Manual
    {
        get => _circuitCalculationsCreateCalculationTableInSpreadsheet_Manual;
        set
        {
            if (value != _circuitCalculationsCreateCalculationTableInSpreadsheet_Manual)
            {
                _circuitCalculationsCreateCalculationTableInSpreadsheet_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Manual;
    [DisplayName("Battery Calculations - Apply Device And Circuit Loads For Each Panel And Add To Spreadsheet. Minutes Per Panel")]
    [Category("Manual")]
    public double BatteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Manual
    {
        get => _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Manual;
        set
        {
            if (value != _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Manual)
            {
                _batteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _detailDrawingsCreateForEachDeviceType_Manual;
    [DisplayName("Detail Drawings - Create For Each Device Type. Minutes Per Device Type")]
    [Category("Manual")]
    public double DetailDrawingsCreateForEachDeviceType_Manual
    {
        get => _detailDrawingsCreateForEachDeviceType_Manual;
        set
        {
            if (value != _detailDrawingsCreateForEachDeviceType_Manual)
            {
                _detailDrawingsCreateForEachDeviceType_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 1 minute per device, against 0.12 in the Automatic set.
    /// </summary>
    double _createRiserDiagram_Manual;
    [DisplayName("Create Riser Diagram. Minutes Per Device")]
    [Category("Manual")]
    public double CreateRiserDiagram_Manual
    {
        get => _createRiserDiagram_Manual;
        set
        {
            if (value != _createRiserDiagram_Manual)
            {
                _createRiserDiagram_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _createLayoutSheetsAndPopulateTitleBlocks_Manual;
    [DisplayName("Create Layout Sheets And Populate Title Blocks. Minutes Per Layout")]
    [Category("Manual")]
    public double CreateLayoutSheetsAndPopulateTitleBlocks_Manual
    {
        get => _createLayoutSheetsAndPopulateTitleBlocks_Manual;
        set
        {
            if (value != _createLayoutSheetsAndPopulateTitleBlocks_Manual)
            {
                _createLayoutSheetsAndPopulateTitleBlocks_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Defaults to 5 minutes per device legend item. Twenty items come to 100 minutes.
    /// </summary>
    double _createSummarizedBillOfMaterialFromApplianceList_Manual;
    [DisplayName("Create Summarized Bill Of Material From Appliance List. Minutes Per Device Legend Item")]
    [Category("Manual")]
    public double CreateSummarizedBillOfMaterialFromApplianceList_Manual
    {
        get => _createSummarizedBillOfMaterialFromApplianceList_Manual;
        set
        {
            if (value != _createSummarizedBillOfMaterialFromApplianceList_Manual)
            {
                _createSummarizedBillOfMaterialFromApplianceList_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportAddressableDeviceSchedule_Manual;
    [DisplayName("Report - Addressable Device Schedule. Minutes Per Circuit")]
    [Category("Manual")]
    public double ReportAddressableDeviceSchedule_Manual
    {
        get => _reportAddressableDeviceSchedule_Manual;
        set
        {
            if (value != _reportAddressableDeviceSchedule_Manual)
            {
                _reportAddressableDeviceSchedule_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportSpeakerDeviceSchedule_Manual;
    [DisplayName("Report - Speaker Device Schedule. Minutes Per Circuit")]
    [Category("Manual")]
    public double ReportSpeakerDeviceSchedule_Manual
    {
        get => _reportSpeakerDeviceSchedule_Manual;
        set
        {
            if (value != _reportSpeakerDeviceSchedule_Manual)
            {
                _reportSpeakerDeviceSchedule_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A flat 30 minutes by default, equal to the automatic value.
    /// </summary>
    double _reportComments_Manual;
    [DisplayName("Report - Comments. Minutes")]
    [Category("Manual")]
    public double ReportComments_Manual
    {
        get => _reportComments_Manual;
        set
        {
            if (value != _reportComments_Manual)
            {
                _reportComments_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportCutSheetList_Manual;
    [DisplayName("Report - Cut Sheet List. Minutes Per Device Legend Item")]
    [Category("Manual")]
    public double ReportCutSheetList_Manual
    {
        get => _reportCutSheetList_Manual;
        set
        {
            if (value != _reportCutSheetList_Manual)
            {
                _reportCutSheetList_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportOperationalMatrix_Manual;
    [DisplayName("Report - Operational Matrix. Minutes")]
    [Category("Manual")]
    public double ReportOperationalMatrix_Manual
    {
        get => _reportOperationalMatrix_Manual;
        set
        {
            if (value != _reportOperationalMatrix_Manual)
            {
                _reportOperationalMatrix_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportApplianceLabelLegend_Manual;
    [DisplayName("Report - Appliance Label Legend. Minutes")]
    [Category("Manual")]
    public double ReportApplianceLabelLegend_Manual
    {
        get => _reportApplianceLabelLegend_Manual;
        set
        {
            if (value != _reportApplianceLabelLegend_Manual)
            {
                _reportApplianceLabelLegend_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportCircuitLegend_Manual;
    [DisplayName("Report - Circuit Legend. Minutes")]
    [Category("Manual")]
    public double ReportCircuitLegend_Manual
    {
        get => _reportCircuitLegend_Manual;
        set
        {
            if (value != _reportCircuitLegend_Manual)
            {
                _reportCircuitLegend_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportWireListLegend_Manual;
    [DisplayName("Report - Wire List Legend. Minutes")]
    [Category("Manual")]
    public double ReportWireListLegend_Manual
    {
        get => _reportWireListLegend_Manual;
        set
        {
            if (value != _reportWireListLegend_Manual)
            {
                _reportWireListLegend_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _reportWirePathLabelLegend_Manual;
    [DisplayName("Report - Wirepath Label Legend. Minutes")]
    [Category("Manual")]
    public double ReportWirePathLabelLegend_Manual
    {
        get => _reportWirePathLabelLegend_Manual;
        set
        {
            if (value != _reportWirePathLabelLegend_Manual)
            {
                _reportWirePathLabelLegend_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Counts in hours like its automatic twin. Both default to 16.
    /// </summary>
    double _initialDataCollectionAndGathering_Manual;
    [DisplayName("Initial Data Collection And Gathering. Hours")]
    [Category("Manual")]
    public double InitialDataCollectionAndGathering_Manual
    {
        get => _initialDataCollectionAndGathering_Manual;
        set
        {
            if (value != _initialDataCollectionAndGathering_Manual)
            {
                _initialDataCollectionAndGathering_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    double _revisionsAndorCorrectionsPerTechnicalInitialReview_Manual;
    [DisplayName("Revisions And/or Corrections Per Technical Initial Review. Hours")]
    [Category("Manual")]
    public double RevisionsAndorCorrectionsPerTechnicalInitialReview_Manual
    {
        get => _revisionsAndorCorrectionsPerTechnicalInitialReview_Manual;
        set
        {
            if (value != _revisionsAndorCorrectionsPerTechnicalInitialReview_Manual)
            {
                _revisionsAndorCorrectionsPerTechnicalInitialReview_Manual = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// A field-like event: it is null while no handler is subscribed, which is the case throughout
    /// the constructor.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged for the named property. Setters call it with no argument so the
    /// compiler passes their own name. Being protected virtual, a derived class can override it or
    /// call it with another name.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Reading the event into a local first means a handler removed between the null check and
        // the call cannot leave a null delegate to invoke.
        PropertyChangedEventHandler? handler = PropertyChanged;

        if (handler != null)
        {
            // The sender is this instance, and the event args carry the property name, which is
            // how a listener tells which of the 52 values changed.
            handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Assigns the defaults through the properties rather than the fields, so each value passes the
    /// same equality guard. Every field starts at 0, so assignments of 0 change nothing, and no
    /// handler is attached yet, so nothing is raised.
    /// </summary>
    public EstimateSettings()
    {
        // The Automatic defaults come first, in the same order as the declarations above.
        CleanupBackgroundDrawings_Auto = 60;
        PlaceDevices_Auto = 15;
        DrawWirepaths_Auto = 5;
        // SetDeviceAttributes_Auto, AddWirepathLabels_Auto and the other Automatic entries set to
        // 0 here match the field's starting value, so these lines leave the object unchanged.
        SetDeviceAttributes_Auto = 0;
        AddWirepathLabels_Auto = 0;
        SpreadsheetAssignCircuitsAndCreateAddressLabels_Auto = 2;
        SpreadsheetCalculateWirefillAndCreateWirepathLabels_Auto = 0;
        CircuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Auto = 0;
        CircuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Auto = 0;
        CircuitCalculationsCreateCalculationTableInSpreadsheet_Auto = 0;
        BatteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Auto = 5;
        DetailDrawingsCreateForEachDeviceType_Auto = 30;
        // 0.12 minutes per device. This is the only non-integer default in either set.
        CreateRiserDiagram_Auto = 0.12;
        CreateLayoutSheetsAndPopulateTitleBlocks_Auto = 30;
        CreateSummarizedBillOfMaterialFromApplianceList_Auto = 0;
        ReportAddressableDeviceSchedule_Auto = 0;
        ReportSpeakerDeviceSchedule_Auto = 0;
        ReportComments_Auto = 30;
        ReportCutSheetList_Auto = 10;
        ReportOperationalMatrix_Auto = 60;
        ReportApplianceLabelLegend_Auto = 60;
        ReportCircuitLegend_Auto = 60;
        ReportWireListLegend_Auto = 60;
        ReportWirePathLabelLegend_Auto = 60;
        // Both hour-based Automatic rates start at 16.
        InitialDataCollectionAndGathering_Auto = 16;
        RevisionsAndorCorrectionsPerTechnicalInitialReview_Auto = 16;
        // The Manual defaults follow in the same order. Many are larger than their Automatic
        // counterparts, and none is smaller.
        CleanupBackgroundDrawings_Manual = 60;
        PlaceDevices_Manual = 15;
        // 20 seconds per segment here against 5 for DrawWirepaths_Auto. This is the first place
        // the two sets diverge.
        DrawWirepaths_Manual = 20;
        SetDeviceAttributes_Manual = 20;
        AddWirepathLabels_Manual = 20;
        SpreadsheetAssignCircuitsAndCreateAddressLabels_Manual = 20;
        SpreadsheetCalculateWirefillAndCreateWirepathLabels_Manual = 10;
        CircuitCalculationsMeasureEachWirepathAndAddToSpreadsheet_Manual = 10;
        CircuitCalculationsAddDeviceCurrentOnEachCircuitAndAddToSpreadsheet_Manual = 40;
        CircuitCalculationsCreateCalculationTableInSpreadsheet_Manual = 10;
        BatteryCalculationsApplyDeviceAndCircuitLoadsForEachPanelAndAddToSpreadsheet_Manual = 20;
        DetailDrawingsCreateForEachDeviceType_Manual = 30;
        // 1 minute per device against 0.12 in the Automatic set, roughly eight times as much.
        CreateRiserDiagram_Manual = 1;
        CreateLayoutSheetsAndPopulateTitleBlocks_Manual = 30;
        CreateSummarizedBillOfMaterialFromApplianceList_Manual = 5;
        ReportAddressableDeviceSchedule_Manual = 5;
        ReportSpeakerDeviceSchedule_Manual = 5;
        ReportComments_Manual = 30;
        ReportCutSheetList_Manual = 10;
        ReportOperationalMatrix_Manual = 60;
        ReportApplianceLabelLegend_Manual = 60;
        ReportCircuitLegend_Manual = 60;
        ReportWireListLegend_Manual = 60;
        ReportWirePathLabelLegend_Manual = 60;
        // Both hour-based Manual rates also start at 16, so these two rates match across the two
        // sets.
        InitialDataCollectionAndGathering_Manual = 16;
        RevisionsAndorCorrectionsPerTechnicalInitialReview_Manual = 16;
    }
}
