// Stand-in of Steamworks.NET and the Steam client (not Steam): the signed-in user, friends (the users of the
// shared folder who name each other, Shared.cs), rich presence, the overlay and the gamepad keyboards.
using System;
using System.Text;

namespace Steamworks
{
    public static class SteamUser
    {
        public static CSteamID GetSteamID()
        {
            lock (Client.Gate) { Client.Check(); return new CSteamID(Client.User); }
        }
    }

    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            lock (Client.Gate) { Client.Check(); return Client.Name; }
        }

        public static string GetFriendPersonaName(CSteamID steamIDFriend)
        {
            // Other users are known by name only when they are signed in to the shared folder (Shared.cs).
            lock (Client.Gate) { Client.Check(); return steamIDFriend.m_SteamID == Client.User ? Client.Name : Shared.Find(steamIDFriend.m_SteamID)?.Name ?? "[unknown]"; }
        }

        // Friends are the users signed in to the shared folder whom the user names and who name the user (Shared.Friends).
        public static int GetFriendCount(EFriendFlags iFriendFlags)
        {
            lock (Client.Gate) { Client.Check(); return Shared.Friends().Count; }
        }

        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags)
        {
            lock (Client.Gate)
            {
                Client.Check();
                var friends = Shared.Friends();
                return iFriend >= 0 && iFriend < friends.Count ? new CSteamID(friends[iFriend]) : CSteamID.Nil;
            }
        }

        public static bool HasFriend(CSteamID steamIDFriend, EFriendFlags iFriendFlags)
        {
            lock (Client.Gate) { Client.Check(); return Shared.Friends().Contains(steamIDFriend.m_SteamID); }
        }

        // A friend plays the game their Steam runs, in the lobby of theirs that friends may see (not a private one).
        public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                pFriendGameInfo = default(FriendGameInfo_t);
                if (!Shared.Friends().Contains(steamIDFriend.m_SteamID)) return false;
                pFriendGameInfo.m_gameID.m_GameID = Shared.Users[steamIDFriend.m_SteamID].AppId;
                foreach (var lobby in Lobbies.All.Values)
                    if (lobby.Type != ELobbyType.k_ELobbyTypePrivate && lobby.Members.Contains(steamIDFriend.m_SteamID)) { pFriendGameInfo.m_steamIDLobby = new CSteamID(lobby.Id); break; }
                return true;
            }
        }

        // The user's own rich presence, and a friend's as that friend set it.
        public static string GetFriendRichPresence(CSteamID steamIDFriend, string pchKey)
        {
            lock (Client.Gate)
            {
                Client.Check();
                using var shared = Shared.Open();
                var presence = steamIDFriend.m_SteamID == Client.User ? Client.RichPresence
                    : Shared.Friends().Contains(steamIDFriend.m_SteamID) ? Shared.Users[steamIDFriend.m_SteamID].RichPresence : null;
                return presence != null && pchKey != null && presence.TryGetValue(pchKey, out var v) ? v : "";
            }
        }

        public static void RequestFriendRichPresence(CSteamID steamIDFriend)
        {
            lock (Client.Gate) Client.Check();
        }

        // Steam's limits: keys up to 63 characters, values up to 255, at most 30 keys; an empty value removes the key.
        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (string.IsNullOrEmpty(pchKey) || pchKey.Length >= 64) return false;
                if (string.IsNullOrEmpty(pchValue)) { Client.RichPresence.Remove(pchKey); Shared.Publish(); return true; }
                if (pchValue.Length >= 256) return false;
                if (!Client.RichPresence.ContainsKey(pchKey) && Client.RichPresence.Count >= 30) return false;
                Client.RichPresence[pchKey] = pchValue;
                Shared.Publish();
                return true;
            }
        }

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (SteamStandIn.OverlayEnabled) SteamStandIn.OverlayOpened.Add("InviteDialog " + steamIDLobby.m_SteamID);
            }
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            lock (Client.Gate) { Client.Check(); return new AppId_t(Client.AppId); }
        }

        public static bool IsOverlayEnabled()
        {
            lock (Client.Gate) { Client.Check(); return SteamStandIn.OverlayEnabled; }
        }

        // Offered only on a Steam Deck; what is typed goes to the game's focused field as key presses.
        public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!SteamStandIn.OnSteamDeck || !SteamStandIn.OverlayEnabled) return false;
                SteamStandIn.FloatingKeyboardOpen = true;
                SteamStandIn.FloatingKeyboardRect = new[] { nTextFieldXPosition, nTextFieldYPosition, nTextFieldWidth, nTextFieldHeight };
                return true;
            }
        }

        public static bool DismissFloatingGamepadTextInput()
        {
            lock (Client.Gate)
            {
                Client.Check();
                SteamStandIn.FloatingKeyboardOpen = false;
                SteamStandIn.FloatingKeyboardRect = null;
                return true;
            }
        }

        // The full-screen keyboard is part of the overlay; it stays up until SteamStandIn submits or cancels it.
        public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode, string pchDescription, uint unCharMax, string pchExistingText)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (!SteamStandIn.OverlayEnabled) return false;
                SteamStandIn.GamepadTextOpen = true;
                SteamStandIn.GamepadTextDescription = pchDescription ?? "";
                SteamStandIn.GamepadTextExisting = pchExistingText ?? "";
                SteamStandIn.GamepadTextMax = unCharMax;
                return true;
            }
        }

        // In bytes of UTF-8, without the terminating zero.
        public static uint GetEnteredGamepadTextLength()
        {
            lock (Client.Gate) { Client.Check(); return (uint)Encoding.UTF8.GetByteCount(Utils.Entered ?? ""); }
        }

        // cchText counts the terminating zero, as the buffer Steam fills does.
        public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
        {
            lock (Client.Gate)
            {
                Client.Check();
                if (Utils.Entered == null || cchText == 0) { pchText = ""; return false; }
                var bytes = Encoding.UTF8.GetBytes(Utils.Entered);
                pchText = Encoding.UTF8.GetString(bytes, 0, (int)Math.Min((uint)bytes.Length, cchText - 1));
                return true;
            }
        }
    }

    internal static class Utils
    {
        internal static string Entered;

        internal static bool Dismiss(bool submitted, string text)
        {
            lock (Client.Gate)
            {
                if (!Client.Initialized || !SteamStandIn.GamepadTextOpen) return false;
                if (submitted && SteamStandIn.GamepadTextMax > 0 && text.Length > SteamStandIn.GamepadTextMax)
                    text = text.Substring(0, (int)SteamStandIn.GamepadTextMax);
                SteamStandIn.GamepadTextOpen = false;
                SteamStandIn.GamepadTextDescription = null;
                SteamStandIn.GamepadTextExisting = null;
                Entered = submitted ? text : null;
                Client.Post(new GamepadTextInputDismissed_t { m_bSubmitted = submitted, m_unSubmittedText = submitted ? (uint)Encoding.UTF8.GetByteCount(text) : 0 });
                return true;
            }
        }
    }
}
