// Plays the host's part: the server's task manager asks a scheduled task for its default
// triggers when it registers the task, and schedules one run per trigger.
using Jellyfin.Plugin.JavaScriptInjector.JellyfinVersionSpecific;

foreach (var trigger in StartupServiceHelper.GetDefaultTriggers())
{
    System.Console.WriteLine($"Trigger: {trigger.Type}");
}
