/*
 * Exercises the pure logic that picks the API host and the assistant's identity environment.
 * ApiHostEnvironmentLogic.Resolve takes a debug flag and an environment name, followed by four
 * optional URLs. It returns the URL, the source it came from, and flags or notes about inputs it
 * passed over. AlriMexApiSettings.ResolveApiUrl reads two values through delegates and copes with
 * exceptions from either. AssistantEnvironmentOverride applies only known environment names, and
 * only when an identity URL exists.
 */
using SytaRa.Assistant.History;
using SytaRa.Configuration;
using Xunit;

namespace Program.Tests.SytaRaTests;

public class ApiHostSettingsTests
{
    [Fact]
    public void Release_builds_take_the_machine_value_and_ignore_everything_else()
    {
        // In a release build only the fifth argument counts: the result is that URL from Registry,
        // and the sixth value is reported as ignored.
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

        // "Dev" matches whatever its case, and it yields the fixed DevHost, with the http channel
        // value not used.
        var dev = ApiHostEnvironmentLogic.Resolve(true, "Dev", null, "http://insecure.example", null, null);
        Assert.Equal((ApiHostEnvironmentLogic.DevHost, ApiHostEnvironmentLogic.Source.DevHost), (dev.Url, dev.From));

        // For staging the channel URL is used with its trailing slash trimmed, the blank " " fifth
        // value is passed over, and a Note is set.
        var staging = ApiHostEnvironmentLogic.Resolve(true, "staging", null, "https://channel.example/", " ", null);
        Assert.Equal(("https://channel.example", ApiHostEnvironmentLogic.Source.Settings), (staging.Url, staging.From));
        Assert.NotNull(staging.Note);

        // With no environment name, debug falls back to DeveloperDefault even though a fifth URL
        // is supplied.
        var other = ApiHostEnvironmentLogic.Resolve(true, null, null, null, "https://machine.example", null);
        Assert.Equal(ApiHostEnvironmentLogic.DeveloperDefault, other.Url);
    }

    [Fact]
    public void Registry_read_failures_give_an_empty_host()
    {
        // When the first reader throws, the result is empty and the second reader's value is not
        // used. When the second throws, the first reader's value still stands.
        Assert.Equal(string.Empty, AlriMexApiSettings.ResolveApiUrl(() => throw new UnauthorizedAccessException(), () => "https://user.example"));
        Assert.Equal("https://machine.example", AlriMexApiSettings.ResolveApiUrl(() => "https://machine.example", () => throw new IOException()));
    }

    [Fact]
    public void Assistant_environment_override_applies_only_known_names_with_a_channel_on_sign_in()
    {
        // " STAGING " is trimmed and lower-cased, and the proxy URL is rebuilt as the identity URL
        // plus PathSuffix.
        var staging = AssistantEnvironmentOverride.Resolve("https://id.example", "https://id.example/assistant", " STAGING ", signIn: true);
        Assert.True(staging.Applied);
        Assert.Equal("staging", staging.Environment);
        Assert.Equal(staging.IdentityBaseUrl + AssistantProxyUrl.PathSuffix, staging.ProxyBaseUrl);
        Assert.Equal(AssistantEnvironmentOverride.IdentityHostKind.Staging,
            AssistantEnvironmentOverride.ClassifyIdentityHost(staging.IdentityBaseUrl!, "https://id.example"));

        // "prod" is not a known name, so nothing is applied, the identity URL is kept, and a
        // warning is returned.
        var unknown = AssistantEnvironmentOverride.Resolve("https://id.example", "https://proxy.example", "prod", signIn: false);
        Assert.False(unknown.Applied);
        Assert.Equal("https://id.example", unknown.IdentityBaseUrl);
        Assert.NotNull(unknown.Warning);

        // Without an identity URL a known name and sign-in are not enough to apply the override.
        Assert.False(AssistantEnvironmentOverride.Resolve(null, null, "staging", signIn: true).Applied);
        Assert.Equal(ConversationStoreFactory.AlriMexApi, AssistantEnvironmentOverride.HistoryProvider(true, "local"));
    }
}
