/*
 * Supplies the default schedule for a Jellyfin scheduled task: one trigger that fires at server
 * startup.
 */
using System.Collections.Generic;
using MediaBrowser.Model.Tasks;
namespace Jellyfin.Plugin.JavaScriptInjector.JellyfinVersionSpecific;
public static class StartupServiceHelper
{
    public static IEnumerable<TaskTriggerInfo> GetDefaultTriggers()
    {
        // Because this is an iterator, each enumeration builds a new trigger object.
        yield return new TaskTriggerInfo { Type = TaskTriggerInfoType.StartupTrigger };
    }
}
