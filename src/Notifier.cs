/*
 * Logs each message and, when the game canvas exists, also shows it as an in-game notification.
 */
using System.Reflection;

namespace StorageSorter
{
    internal static class Notifier
    {
        private static FieldInfo _cooldownField;
        private static bool _resolved;

        public static void Show(string message)
        {
            Plugin.Log.LogInfo("[Notify] " + message);
            var canvas = GameCanvas.Instance;
            if (canvas == null)
            {
                // Without a canvas the message is only logged.
                return;
            }
            try
            {
                if (!_resolved)
                {
                    // Set before the lookup, so the field is searched for only once. If it isn't
                    // found, SetValue is skipped and the notification is still created.
                    _resolved = true;
                    _cooldownField = typeof(GameCanvas).GetField("inCooldown", BindingFlags.Instance | BindingFlags.NonPublic);
                }
                _cooldownField?.SetValue(canvas, false);
                canvas.CreateCanvasNotification("`" + message);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Notification failed: " + e.Message);
            }
        }
    }
}
