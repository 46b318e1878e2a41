using Steamworks;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// Steam's on-screen keyboard: the floating one where Steam offers it, otherwise the
/// full-screen one, whose text is handed over when it is dismissed.
/// </summary>
internal static class SteamKeyboard
{
    public enum How { None, Floating, FullScreen }

    public static bool FullScreen { get; private set; }

    private static Callback<GamepadTextInputDismissed_t> dismissed;
    private static System.Action<string> whenDone;

    /// <summary>
    /// Opens the floating keyboard over <paramref name="screenRect"/>, or failing that the
    /// full-screen one, which passes what was typed to <paramref name="done"/> when it closes.
    /// </summary>
    public static How Show(Rect screenRect, System.Action<string> done)
    {
        if (!SteamLobby.Available) return How.None;
        try
        {
            if (SteamUtils.ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine,
                    Mathf.RoundToInt(screenRect.x), Mathf.RoundToInt(screenRect.y),
                    Mathf.RoundToInt(screenRect.width), Mathf.RoundToInt(screenRect.height)))
                return How.Floating;

            // The dismissal callback is registered once and reused for every later full-screen
            // keyboard.
            dismissed ??= Callback<GamepadTextInputDismissed_t>.Create(OnDismissed);
            // Set before opening, so a dismissal that arrives early still finds the callback.
            whenDone = done;
            if (SteamUtils.ShowGamepadTextInput(EGamepadTextInputMode.k_EGamepadTextInputModeNormal,
                    EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine, "Chat", 200, ""))
            {
                FullScreen = true;
                return How.FullScreen;
            }

            // The full-screen keyboard did not open either, so no dismissal will come to clear
            // this.
            whenDone = null;
        }
        catch (System.Exception e) { CoopLog.Debug($"Steam's keyboard didn't come up: {e.Message}"); }
        return How.None;
    }

    /// <summary>Takes the box down; what was typed into it is thrown away.</summary>
    public static void Hide()
    {
        // Cleared first, so a later dismissal of this box hands nothing over.
        whenDone = null;
        FullScreen = false;
        if (!SteamLobby.Available) return;
        try { SteamUtils.DismissFloatingGamepadTextInput(); }
        catch { }
    }

    private static void OnDismissed(GamepadTextInputDismissed_t result)
    {
        FullScreen = false;
        var done = whenDone;
        // Taken and cleared before the call, so each opening reports at most once even if the
        // callback reopens the keyboard.
        whenDone = null;
        if (done == null) return;

        string text = null;
        try
        {
            // A cancelled keyboard passes null rather than an empty string.
            if (result.m_bSubmitted)
            {
                var length = SteamUtils.GetEnteredGamepadTextLength();
                // One more than the reported length, to leave room for the terminating null.
                SteamUtils.GetEnteredGamepadTextInput(out text, length + 1);
            }
        }
        catch (System.Exception e) { CoopLog.Debug($"Reading what was typed in Steam's keyboard failed: {e.Message}"); }

        done(text);
    }
}
