// Stand-in for the OneSignal push SDK (OneSignalSDK.DotNet), which no registry here serves.
// A push service is not rebuilt: Initialize gives this install a subscription id, nothing is delivered.
namespace OneSignalSDK.DotNet.Core.Debug
{
    public enum LogLevel { NONE, FATAL, ERROR, WARN, INFO, DEBUG, VERBOSE }
}

namespace OneSignalSDK.DotNet
{
    using OneSignalSDK.DotNet.Core.Debug;

    public static class OneSignal
    {
        public static DebugSettings Debug { get; } = new();
        public static NotificationsManager Notifications { get; } = new();
        public static UserManager User { get; } = new();

        /// <summary>Registers the app; from then on the user has a push subscription.</summary>
        public static void Initialize(string appId)
        {
            User.PushSubscription ??= new PushSubscription { Id = Guid.NewGuid().ToString() };
        }
    }

    public sealed class DebugSettings
    {
        public LogLevel LogLevel { get; set; } = LogLevel.WARN;
    }

    public sealed class NotificationsManager
    {
        public bool Permission { get; private set; }

        /// <summary>The stand-in's user grants the permission when asked.</summary>
        public Task<bool> RequestPermissionAsync(bool fallbackToSettings)
        {
            Permission = true;
            return Task.FromResult(true);
        }
    }

    public sealed class UserManager
    {
        public PushSubscription? PushSubscription { get; internal set; }
    }

    public sealed class PushSubscription
    {
        public string? Id { get; internal set; }
    }
}
