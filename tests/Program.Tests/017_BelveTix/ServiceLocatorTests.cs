/*
 * This test starts the plug-in's ServiceLocator with an empty configuration and checks the wiring.
 * The design assistant must build with all precheck rules, and the entity cache must be registered
 * as one shared instance.
 */
using AlriMex.EntityCache.Core;
using BelveTix.DependencyInjection;
using BelveTix.DesignAssistant.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Program.Tests.BelveTix;

public class ServiceLocatorTests
{
    [Fact]
    public void The_locator_builds_the_design_assistant_with_every_precheck_rule_and_the_entity_cache()
    {
        // An empty configuration is enough to build the container.
        ServiceLocator.Initialize(new ConfigurationBuilder().Build());

        var assistant = ServiceLocator.GetRequiredService<IDesignAssistantService>();

        // The count is fixed, so adding or removing a precheck rule registration breaks this
        // assertion.
        Assert.Equal(27, assistant.GetRuleCounts()["Precheck"]);
        // ProjectCache and ICacheProvider resolve to the same object, so every consumer shares one
        // cache.
        Assert.Same(ServiceLocator.GetRequiredService<ProjectCache>(), ServiceLocator.GetRequiredService<ICacheProvider>());
    }
}
