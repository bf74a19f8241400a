/*
 * Writes project settings to a temporary XML file, loads them back through the settings helper,
 * and checks that the battery calculation reads the loaded values.
 */
using System.IO;
using System.Xml.Serialization;
using zalrora.Settings;
using Xunit;

namespace Program.Tests.ZalroraTests;

[Collection("AutoCAD documents")] // the current project settings are one per process
public class SettingsRoundTripTests
{
    [Fact]
    public void Project_settings_file_loads_back_and_reach_the_battery_calculation()
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
        try
        {
            // The file is written with XmlSerializer directly, with the extra settings types
            // passed as known types.
            var saved = new ProjectSettings { DeratingFactor = 1.5, BatterySpareCapacityPercent = 10, BatteryCalcAlarmMinutes = 15 };
            // SaveProjectSettingsAs reaches a WPF message box on its error path, which Linux can't load.
            using (var fs = File.Create(file))
                new XmlSerializer(typeof(ProjectSettings), new[] { typeof(EstimateSettings), typeof(TreeLayoutSettings), typeof(ComponentLayoutSettings) })
                    .Serialize(fs, saved);

            SettingsHelper.CurrentProjectSettings = SettingsHelper.LoadProjectSettings(file);
            // The battery settings instance is expected to pick up whatever CurrentProjectSettings
            // was just set to.
            var battery = global::BelveTix.Reports.Circuit.BatteryCalcProjectSettings.Instance;

            Assert.Equal(1.5, battery.DeratingFactor);
            Assert.Equal(10, battery.SpareCapacityPercent);
            Assert.Equal(15, battery.AlarmMinutes);
        }
        finally
        {
            // File.Delete does nothing if the file was never created.
            File.Delete(file);
        }
    }
}
