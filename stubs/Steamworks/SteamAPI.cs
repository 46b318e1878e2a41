// Stand-in of Steamworks.NET and a running Steam client (not Steam): the API entry points, callbacks and
// call results. One signed-in user per process. Lobbies and P2P sockets are of this process only, unless
// GK2COOP_STEAM_DIR names a folder that other processes on this machine share (Shared.cs): then lobbies are
// kept there, the users there who name each other are friends, and P2P connections to their users go over
// TCP on 127.0.0.1 (Wire.cs).
//
// Environment settings, read on SteamAPI.Init():
//   GK2COOP_STEAM_ID       the signed-in user's Steam id (default 76561198000000001)
//   GK2COOP_STEAM_NAME     the user's persona name (default "Player")
//   GK2COOP_STEAM_FRIENDS  the Steam ids of the user's friends, comma-separated (default: none)
//   GK2COOP_STEAM_APPID    the running game's app id (default 480)
//   GK2COOP_STEAM_RUNNING  "0": Steam is not running, SteamAPI.Init() fails (default: running)
//   GK2COOP_STEAM_OVERLAY  "0": the overlay is switched off (default: on)
//   GK2COOP_STEAM_DECK     "1": running on a Steam Deck, the floating keyboard is offered (default: off)
//   GK2COOP_STEAM_DIR      a folder shared with other processes: one Steam for all of them (default: none)
//   GK2COOP_STEAM_PORT     the TCP port this user's P2P listen sockets are reached on (default: one the system picks)
//
// Callbacks (Callback<T>.Create) and call results (CallResult<T>.Set) are queued and delivered on
// SteamAPI.RunCallbacks(), never before. SteamStandIn is the host's part's handle on the user's side of
// Steam (typing into the gamepad keyboard, accepting an invite) and shows what the game asked of Steam.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        public static bool Init()
        {
            lock (Client.Gate)
            {
                if (Client.Initialized) return true;
                if (Env("GK2COOP_STEAM_RUNNING", "1") == "0") return false;
                Client.User = ulong.TryParse(Env("GK2COOP_STEAM_ID", ""), out var id) ? id : 76561198000000001UL;
                Client.Name = Env("GK2COOP_STEAM_NAME", "Player");
                Client.Friends = new List<ulong>();
                foreach (var friend in Env("GK2COOP_STEAM_FRIENDS", "").Split(','))
                    if (ulong.TryParse(friend, out var f)) Client.Friends.Add(f);
                Client.AppId = uint.TryParse(Env("GK2COOP_STEAM_APPID", ""), out var app) ? app : 480u;
                SteamStandIn.OverlayEnabled = Env("GK2COOP_STEAM_OVERLAY", "1") != "0";
                SteamStandIn.OnSteamDeck = Env("GK2COOP_STEAM_DECK", "0") == "1";
                Shared.Dir = Env("GK2COOP_STEAM_DIR", null);
                Wire.Port = int.TryParse(Env("GK2COOP_STEAM_PORT", ""), out var port) ? port : 0;
                Client.Initialized = true;
                Shared.SignIn(true);
                return true;
            }
        }

        public static void RunCallbacks()
        {
            List<Client.Queued> due;
            lock (Client.Gate)
            {
                if (!Client.Initialized) return;
                Net.Pump();
                Net.CheckTimeouts();
                due = new List<Client.Queued>(Client.Queue);
                Client.Queue.Clear();
            }
            foreach (var q in due) Client.Dispatch(q);
        }

        public static void Shutdown()
        {
            lock (Client.Gate)
            {
                if (!Client.Initialized) return;
                Lobbies.LeaveAll();
                Net.CloseAll();
                Shared.SignIn(false);
                Client.Queue.Clear();
                Client.Bound.Clear();
                Client.RichPresence.Clear();
                Client.Initialized = false;
            }
        }

        private static string Env(string name, string fallback)
        {
            var v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }
    }

    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
        public override string ToString() => m_SteamAPICall.ToString();
    }

    public sealed class Callback<T> : IDisposable, Client.IListener where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate func;

        private Callback(DispatchDelegate func)
        {
            this.func = func;
            lock (Client.Gate)
            {
                if (!Client.Listeners.TryGetValue(typeof(T), out var list)) Client.Listeners[typeof(T)] = list = new List<Client.IListener>();
                list.Add(this);
            }
        }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public void Dispose()
        {
            lock (Client.Gate)
            {
                if (Client.Listeners.TryGetValue(typeof(T), out var list)) list.Remove(this);
                func = null;
            }
        }

        void Client.IListener.Deliver(object payload)
        {
            var f = func;
            if (f != null && payload is T t) f(t);
        }
    }

    public sealed class CallResult<T> : IDisposable, Client.IListener where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate func;
        private ulong call;

        private CallResult(APIDispatchDelegate func) { this.func = func; }

        public static CallResult<T> Create(APIDispatchDelegate func = null) => new CallResult<T>(func);

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            lock (Client.Gate)
            {
                if (func != null) this.func = func;
                if (call != 0 && Client.Bound.TryGetValue(call, out var was) && was == this) Client.Bound.Remove(call);
                call = hAPICall.m_SteamAPICall;
                if (call != 0) Client.Bound[call] = this;
            }
        }

        public void Dispose()
        {
            lock (Client.Gate)
            {
                if (call != 0 && Client.Bound.TryGetValue(call, out var was) && was == this) Client.Bound.Remove(call);
                call = 0;
                func = null;
            }
        }

        void Client.IListener.Deliver(object payload)
        {
            call = 0;
            var f = func;
            if (f != null && payload is T t) f(t, false);
        }
    }

    // What the user does on Steam's side, and what the game asked Steam to show.
    public static class SteamStandIn
    {
        public static bool OverlayEnabled { get; set; } = true;
        public static bool OnSteamDeck { get; set; }

        // Every overlay window the game opened, e.g. "InviteDialog 109212290963734529".
        public static readonly List<string> OverlayOpened = new List<string>();

        public static IReadOnlyDictionary<string, string> RichPresence => Client.RichPresence;

        // The lobbies of this process (or of the shared folder) as Steam keeps them: id, type, member limit, member count and data.
        public static List<(ulong Id, ELobbyType Type, int Limit, int Members, Dictionary<string, string> Data)> Lobbies
        {
            get
            {
                lock (Client.Gate)
                {
                    using var shared = Shared.Open();
                    var list = new List<(ulong, ELobbyType, int, int, Dictionary<string, string>)>();
                    foreach (var l in Steamworks.Lobbies.All.Values) list.Add((l.Id, l.Type, l.Limit, l.Members.Count, new Dictionary<string, string>(l.Data)));
                    return list;
                }
            }
        }

        public static bool RelayNetworkAccessStarted { get; internal set; }

        // The full-screen gamepad keyboard while it is up (null when not).
        public static string GamepadTextDescription { get; internal set; }
        public static string GamepadTextExisting { get; internal set; }
        public static uint GamepadTextMax { get; internal set; }
        public static bool GamepadTextOpen { get; internal set; }

        // The floating keyboard while it is up: x, y, width, height.
        public static bool FloatingKeyboardOpen { get; internal set; }
        public static int[] FloatingKeyboardRect { get; internal set; }

        // The user typed into the full-screen keyboard and submitted: GamepadTextInputDismissed_t is raised.
        public static bool SubmitGamepadText(string text) => Utils.Dismiss(true, text ?? "");

        // The user closed the full-screen keyboard without submitting.
        public static bool CancelGamepadText() => Utils.Dismiss(false, null);

        // The user accepted an invite to a lobby (or chose Join Game on a friend): GameLobbyJoinRequested_t.
        public static void RequestJoin(ulong lobby, ulong friend)
        {
            lock (Client.Gate)
            {
                Client.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby), m_steamIDFriend = new CSteamID(friend) });
            }
        }
    }

    internal static class Client
    {
        internal interface IListener { void Deliver(object payload); }

        internal struct Queued
        {
            public object Payload;
            public ulong Call;
            public Action Before;
        }

        internal static readonly object Gate = new object();
        internal static bool Initialized;
        internal static ulong User;
        internal static string Name;
        internal static List<ulong> Friends = new List<ulong>();
        internal static uint AppId;
        internal static readonly Dictionary<string, string> RichPresence = new Dictionary<string, string>();
        internal static readonly List<Queued> Queue = new List<Queued>();
        internal static readonly Dictionary<Type, List<IListener>> Listeners = new Dictionary<Type, List<IListener>>();
        internal static readonly Dictionary<ulong, IListener> Bound = new Dictionary<ulong, IListener>();
        private static ulong nextCall = 1;

        internal static void Check()
        {
            if (!Initialized) throw new InvalidOperationException("Steamworks is not initialized.");
        }

        // A callback for every Callback<T> of its type.
        internal static void Post(object payload) => Queue.Add(new Queued { Payload = payload });

        // An API call's result: to the CallResult<T> bound to the call, and (as Steam does) to the callbacks.
        internal static SteamAPICall_t Result(object payload, Action before = null)
        {
            var call = nextCall++;
            Queue.Add(new Queued { Payload = payload, Call = call, Before = before });
            return new SteamAPICall_t(call);
        }

        internal static void Dispatch(Queued q)
        {
            IListener bound = null;
            List<IListener> listeners;
            lock (Gate)
            {
                q.Before?.Invoke();
                if (q.Call != 0 && Bound.TryGetValue(q.Call, out bound)) Bound.Remove(q.Call);
                listeners = Listeners.TryGetValue(q.Payload.GetType(), out var list) ? new List<IListener>(list) : new List<IListener>();
            }
            bound?.Deliver(q.Payload);
            foreach (var l in listeners) l.Deliver(q.Payload);
        }
    }
}
