using SytaRa.Configuration;
using Xunit;

namespace Program.Tests.SytaRaTests;

public class ApiHostSettingsTests
{
    [Fact]
    public void Release_builds_take_the_machine_value_and_ignore_everything_else()
    {
        var result = ApiHostEnvironmentLogic.Resolve(false, "dev", "http://localhost:5000", "https://channel.example",
            "https://machine.example", "https://user.example");

        Assert.Equal("https://machine.example", result.Url);
        Assert.Equal(ApiHostEnvironmentLogic.Source.Registry, result.From);
        Assert.True(result.IgnoredUserValue);
        Assert.Equal("registry", ApiHostEnvironmentLogic.SourceName(result.From));
    }

    [Fact]
    public void Debug_builds_pick_loopback_override_then_environment()
    {
        var local = ApiHostEnvironmentLogic.Resolve(true, "staging", "http://localhost:7296/api/", null, "https://machine.example", null);
        Assert.Equal(("http://localhost:7296", ApiHostEnvironmentLogic.Source.LocalStack), (local.Url, local.From));

        var dev = ApiHostEnvironmentLogic.Resolve(true, "Dev", null, "http://insecure.example", null, null);
        Assert.Equal((ApiHostEnvironmentLogic.DevHost, ApiHostEnvironmentLogic.Source.DevHost), (dev.Url, dev.From));

        var staging = ApiHostEnvironmentLogic.Resolve(true, "staging", null, "https://channel.example/", " ", null);
        Assert.Equal(("https://channel.example", ApiHostEnvironmentLogic.Source.Settings), (staging.Url, staging.From));
        Assert.NotNull(staging.Note);

        var other = ApiHostEnvironmentLogic.Resolve(true, null, null, null, "https://machine.example", null);
        Assert.Equal(ApiHostEnvironmentLogic.DeveloperDefault, other.Url);
    }

    [Fact]
    public void Registry_read_failures_give_an_empty_host()
    {
        Assert.Equal(string.Empty, AlriMexApiSettings.ResolveApiUrl(() => throw new UnauthorizedAccessException(), () => "https://user.example"));
        Assert.Equal("https://machine.example", AlriMexApiSettings.ResolveApiUrl(() => "https://machine.example", () => throw new IOException()));
    }
}
