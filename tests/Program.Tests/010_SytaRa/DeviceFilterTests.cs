/*
 * Parses search text into DeviceFilter terms and matches them against two indexed devices.
 * Prefixed terms target one field and are lower-cased, quoted text stays one term, and a leading
 * minus negates. Values given for the same field are ORed, while different fields are ANDed.
 * Incomplete or unknown prefixes fall back to plain text, or to no term at all.
 */
using SytaRa.Search;
using Xunit;

namespace Program.Tests.SytaRaTests;

public class DeviceFilterTests
{
    private static readonly DeviceSearchIndex Smoke = new("Notifier", "Smoke detector", "FSP-851", "photoelectric");
    private static readonly DeviceSearchIndex Beam = new("Fike", "Beam detector", "OSID", "optical beam");

    [Fact]
    public void Parse_reads_prefixes_quotes_and_negation_and_matches_devices()
    {
        // The filter holds three terms. Smoke passes all of them, while Beam fails the Notifier
        // make.
        var filter = DeviceFilter.Parse("make:NOTIFIER \"smoke det\" -beam");

        Assert.Equal(DeviceSearchField.Manufacturer, filter.Terms[0].Field);
        Assert.Equal("notifier", filter.Terms[0].Value);
        Assert.Equal("smoke det", filter.Terms[1].Value);
        Assert.True(filter.Terms[2].Negated);
        Assert.True(filter.Matches(Smoke));
        Assert.False(filter.Matches(Beam));
    }

    [Fact]
    public void Values_of_one_field_are_ored_and_fields_are_anded()
    {
        // Two values for the same field are ORed, so Fike alone passes.
        var either = DeviceFilter.Parse("manufacturer:edwards manufacturer:fike");
        Assert.True(either.Matches(Beam));
        Assert.False(either.Matches(Smoke));

        // The fields are ANDed, so Beam passes the manufacturer but fails category:smoke.
        var both = DeviceFilter.Parse("manufacturer:fike category:smoke");
        Assert.False(both.Matches(Beam));
    }

    [Fact]
    public void Half_typed_and_unknown_prefixes_do_not_become_field_terms()
    {
        // An empty prefix and bare signs yield no terms at all, and an empty filter matches every
        // device.
        Assert.True(DeviceFilter.Parse("manufacturer: - +").IsEmpty);
        Assert.True(DeviceFilter.Parse("manufacturer: -").Matches(Beam));

        // An unknown prefix stays as one whole term on Any, keeping its colon.
        var unknown = DeviceFilter.Parse("foo:bar");
        Assert.Equal(DeviceSearchField.Any, unknown.Terms.Single().Field);
        Assert.Equal("foo:bar", unknown.Terms.Single().Value);
        // The prefix table is looked up without regard to case.
        Assert.True(DeviceFilter.Prefixes.ContainsKey("RANGE"));
    }

    [Fact]
    public void A_negated_field_term_excludes_the_devices_it_names()
    {
        // A negated field term drops only the devices whose field matches, here Fike.
        var filter = DeviceFilter.Parse("-make:fike");

        Assert.True(filter.Matches(Smoke));
        Assert.False(filter.Matches(Beam));
    }
}
