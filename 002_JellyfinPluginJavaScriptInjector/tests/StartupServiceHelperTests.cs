/*
 * Checks that the helper's default triggers are exactly one trigger, and that it is of the startup
 * type.
 */
using System.Linq;
using Jellyfin.Plugin.JavaScriptInjector.JellyfinVersionSpecific;
using MediaBrowser.Model.Tasks;
using Xunit;

namespace Jellyfin.Plugin.JavaScriptInjector.Tests;

public class StartupServiceHelperTests
{
    [Fact]
    public void DefaultTriggersAreOneStartupTrigger()
    {
        var triggers = StartupServiceHelper.GetDefaultTriggers().ToList();

        var trigger = Assert.Single(triggers);
        Assert.Equal(TaskTriggerInfoType.StartupTrigger, trigger.Type);
    }
}
