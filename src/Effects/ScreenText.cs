/*
 * Puts a message on the HUD's top text strip for a set time, then restores the text it replaced or
 * hides the strip. Show records the message, its expiry and the displaced text, and Tick must keep
 * being called to notice the expiry.
 */
using MelonLoader;
using UnityEngine;

namespace OpioidMod.Effects
{
    /// <summary>
    /// The game's own on-screen text strip near the top of the screen, borrowed for messages that aren't notifications.
    /// </summary>
    internal static class ScreenText
    {
        private static string shown;
        private static string replaced;
        private static float hideAt;

        public static void Show(string title, string text, float seconds = 0f)
        {
            // A title ending in ! . : or ? is joined to the text with a space, any other title
            // with a colon, and an empty title leaves the text alone, so "Note" and "hi" give
            // "Note: hi".
            string message = title.Length == 0 ? text
                : title[title.Length - 1] is '!' or '.' or ':' or '?'
                    ? title + " " + text
                    : title + ": " + text;

            // The default time grows with length and is clamped to 4–10 seconds: 40 characters
            // give 2.5 + 2.8 = 5.3 seconds.
            if (seconds <= 0f)
                seconds = Mathf.Clamp(2.5f + message.Length * 0.07f, 4f, 10f);

            Log.Msg("On screen: " + message);
            try
            {
                if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.HUD>.InstanceExists)
                    return;
                var hud = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.HUD>.Instance;

                // The replaced text is saved only when none of ours is up, so a second message
                // doesn't save the first one as the text to restore.
                if (shown == null)
                    replaced = Showing(hud) ? hud.topScreenText.text : null;

                hud.ShowTopScreenText(message);
                shown = message;
                hideAt = Time.time + seconds;
            }
            catch (System.Exception e)
            {
                Log.Warning("On-screen text failed: " + e.Message);
            }
        }

        public static void Tick()
        {
            if (shown == null || Time.time < hideAt)
                return;

            // State is cleared before the HUD is checked, so each expiry is handled once even when
            // the HUD is gone.
            string mine = shown;
            string restore = replaced;
            replaced = null;
            shown = null;
            try
            {
                if (!Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.HUD>.InstanceExists)
                    return;
                var hud = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.HUD>.Instance;
                // If the strip has since changed or been hidden, it is no longer ours and is left
                // alone.
                if (!Showing(hud) || hud.topScreenText.text != mine)
                    return;
                if (restore != null)
                    hud.ShowTopScreenText(restore);
                else
                    hud.HideTopScreenText();
            }
            catch (System.Exception e)
            {
                Log.Warning("On-screen text failed to clear: " + e.Message);
            }
        }

        public static void Reset()
        {
            replaced = null;
            shown = null;
        }
        private static bool Showing(Il2CppScheduleOne.UI.HUD hud)
        {
            var background = hud.topScreenText_Background;
            return hud.topScreenText != null && background != null && background.gameObject.activeSelf;
        }
    }
}
