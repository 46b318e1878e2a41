/*
 * Carries session traffic over one message channel: round-trip pings, chat, typing indicators,
 * notices and removing players, and hands other opcodes on to neighbouring classes. Tick runs the
 * timed work: it acts on a pending removal of the local player, disconnects removed players who
 * stay past their deadline, and every two seconds has the host ping ready clients and share the
 * measured table. OnSession reads the opcode byte first; the host relays chat and typing to the
 * other peers after swapping in the real sender id. The static ping, removal and typing state is
 * shared by all of these, and Reset clears it and turns game input back on.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;
using UnityEngine;

namespace GK2Coop;

/// <summary>
/// World-level session bookkeeping: ping, chat and removing players.
/// </summary>
internal static class SessionTools
{
    // 1 asks a peer to answer with 2; the host measures the round trip and shares the results with 3.
    private const byte OpPing = 1, OpPong = 2, OpPings = 3, OpSay = 4, OpRemoved = 5, OpTyping = 6, OpNotice = 7;

    /// <summary>
    /// Seconds between ping rounds; the same timer also paces the broadcast of the ping table.
    /// </summary>
    private const float PingInterval = 2f;

    /// <summary>
    /// Milliseconds per client id: the host fills it from pongs, and a client replaces it wholesale
    /// with each table the host sends.
    /// </summary>
    private static readonly Dictionary<ulong, int> pings = new();
    /// <summary>
    /// Unscaled time of the next ping round; Reset leaves it alone, so a new session just waits out
    /// whatever is left of the last interval.
    /// </summary>
    private static float nextPing;
    /// <summary>
    /// Name of whoever removed us, stored by OnSession and acted on in Tick, so the leave runs
    /// there and not inside the message handler.
    /// </summary>
    private static string removedBy;

    /// <summary>How long a removed player gets to go back and leave before being disconnected.</summary>
    private const float RemoveTimeout = 4f;

    /// <summary>
    /// Client id to the unscaled deadline for leaving; having an entry also makes repeated Remove
    /// calls for that id do nothing.
    /// </summary>
    private static readonly Dictionary<ulong, float> removing = new();

    /// <summary>
    /// Limit in characters that Clean applies to text and names.
    /// </summary>
    public const int MaxMessageLength = 120;

    /// <summary>
    /// Clearing both typing flags and calling ApplyTyping turns game input back on if a window had
    /// paused it.
    /// </summary>
    public static void Reset()
    {
        pings.Clear();
        removing.Clear();
        removedBy = null;
        menuTyping = false;
        chatTyping = false;
        ApplyTyping();
    }

    public static void Tick()
    {
        // Checked before the role test, and Tick returns right after Leave, so nothing else in
        // this Tick runs for the session just left.
        if (removedBy != null)
        {
            var by = removedBy;
            removedBy = null;
            CoopLog.Info($"{by} removed us from their world: leaving.");
            CoopSession.Leave(returnToMenu: true);
            CoopRunner.Toast($"{by} removed you from their world.", 8f);
            return;
        }

        if (CoopSession.Role == CoopRole.None) return;

        if (CoopSession.Role == CoopRole.Host)
        {
            // Iterates a snapshot because entries are removed along the way. An id that is neither
            // ready nor connected is dropped without a disconnect; otherwise, for example, a
            // removal at 10 s has a 14 s deadline and is disconnected on the first Tick at or
            // after 14 s.
            foreach (var entry in System.Linq.Enumerable.ToList(removing))
                if (!CoopSession.ReadyClients.Contains(entry.Key) && !IsConnected(entry.Key))
                    removing.Remove(entry.Key);  // Already gone: nothing left to disconnect.
                else if (Time.unscaledTime >= entry.Value)
                {
                    removing.Remove(entry.Key);
                    CoopLog.Info($"{PartnerProfiles.NameOf(entry.Key) ?? $"Player {entry.Key}"} didn't leave when removed: disconnecting them.");
                    NetworkManager.Singleton?.DisconnectClient(entry.Key, "Removed by the host.");
                }
        }

        if (Time.unscaledTime < nextPing) return;
        // Unscaled time, so game pauses or time scaling do not stretch the interval.
        nextPing = Time.unscaledTime + PingInterval;

        // The host writes its own clock into the ping and the client echoes it back, so the round
        // trip is measured on one clock and needs no synchronisation.
        if (CoopSession.Role == CoopRole.Host && CoopSession.HasReadyClients)
        {
            using (var w = CoopMessages.NewWriter())
            {
                w.WriteValueSafe(OpPing);
                w.WriteValueSafe(Time.unscaledTime);
                CoopMessages.SendToReadyClients(CoopMessages.Session, w);
            }

            // Only ready clients that have a measurement are listed, so ids that left drop out of
            // the table even though pings keeps them; the layout is a count followed by id and ms
            // pairs.
            var others = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(CoopSession.ReadyClients, id => pings.ContainsKey(id)));
            using (var w = CoopMessages.NewWriter())
            {
                w.WriteValueSafe(OpPings);
                w.WriteValueSafe(others.Count);
                foreach (var id in others)
                {
                    w.WriteValueSafe(id);
                    w.WriteValueSafe(pings[id]);
                }
                CoopMessages.SendToReadyClients(CoopMessages.Session, w);
            }
        }
    }

    private static bool IsConnected(ulong clientId)
    {
        var nm = NetworkManager.Singleton;
        // False when there is no NetworkManager or it is not listening.
        return nm != null && nm.IsListening && nm.ConnectedClientsIds.Contains(clientId);
    }

    /// <summary>
    /// For example "50 ms"; an id with no measurement gives an empty string.
    /// </summary>
    public static string PingOf(ulong clientId) => pings.TryGetValue(clientId, out var ms) ? $"{ms} ms" : "";

    /// <summary>
    /// Only a client has a value, read from the table the host broadcasts; the host gets an empty
    /// string.
    /// </summary>
    public static string OurPing() => CoopSession.Role == CoopRole.Client ? PingOf(CoopNetwork.LocalClientId) : "";

    /// <summary>Flattens line breaks, keeps it to <see cref="MaxMessageLength"/>: every
    /// message is passed through here again on arrival, whatever the sender did.</summary>
    private static string Clean(string text)
    {
        // Null becomes empty, and CR and LF become spaces before trimming; text over 120
        // characters keeps only its first 120.
        text = (text ?? "").Replace("\n", " ").Replace("\r", " ").Trim();
        text = text.Replace("<", "‹").Replace(">", "›");  // Never rich text, whatever was typed.
        return text.Length <= MaxMessageLength ? text : text.Substring(0, MaxMessageLength);
    }

    public static void Say(string text)
    {
        // Text that is empty after cleaning, or a call with no session, sends nothing.
        text = Clean(text);
        if (string.IsNullOrEmpty(text) || CoopSession.Role == CoopRole.None) return;

        Send(CoopNetwork.LocalClientId, Plugin.PlayerName.Value?.Trim(), text, except: null);
        // Shown locally because OnSession skips chat whose source is the local id.
        Show(CoopNetwork.LocalClientId, Plugin.PlayerName.Value?.Trim(), text);
    }

    /// <summary>The host relays to every other peer, in the world or still in the lobby.</summary>
    private static void Send(ulong source, string name, string text, ulong? except)
    {
        using var writer = CoopMessages.NewWriter();
        // A local copy is needed because a using variable cannot be passed by ref to WriteString.
        var w = writer;
        w.WriteValueSafe(OpSay);
        w.WriteValueSafe(source);
        CoopMessages.WriteString(ref w, text);
        // The name goes last so a receiver can tell from the remaining bytes whether one was sent.
        CoopMessages.WriteString(ref w, name ?? "");

        // The host fans out directly; a client only reaches the host, which relays.
        if (CoopSession.Role == CoopRole.Host)
        {
            SendToChat(w, except);
            return;
        }
        CoopMessages.SendToHost(CoopMessages.Session, w);
    }

    private static void SendToChat(FastBufferWriter w, ulong? except)
    {
        CoopMessages.SendToReadyClients(CoopMessages.Session, w, except: except);
        // Lobby peers that are not yet ready are sent to one by one; the ReadyClients test keeps
        // ready peers from getting it twice, and except skips the original sender.
        foreach (var id in System.Linq.Enumerable.ToList(PartnerProfiles.LobbyClients))
            if ((except == null || id != except) && !CoopSession.ReadyClients.Contains(id))
                CoopMessages.SendTo(CoopMessages.Session, id, w);
    }

    private static void Show(ulong source, string name, string text)
    {
        CoopLog.Info($"Message from {name}: {text}");
        // With no chat window available the message falls back to a notification, with "?" for a
        // missing name.
        if (CoopChat.Available || CoopChat.MenuAvailable)
            CoopChat.AddMessage(source, name, text);
        else
            CoopRunner.Notify($"{(string.IsNullOrEmpty(name) ? "?" : name)}: {text}");
    }

    public static void SendTyping(bool on)
    {
        // Needs a listening network as well as a session role.
        if (CoopSession.Role == CoopRole.None || !CoopNetwork.IsListening) return;
        SendTyping(CoopNetwork.LocalClientId, on, except: null);
    }

    private static void SendTyping(ulong source, bool on, ulong? except)
    {
        // Layout: opcode, source id, then 1 for typing or 0 for stopped.
        using var w = CoopMessages.NewWriter();
        w.WriteValueSafe(OpTyping);
        w.WriteValueSafe(source);
        w.WriteValueSafe(on ? (byte)1 : (byte)0);
        if (CoopSession.Role == CoopRole.Host) SendToChat(w, except);
        else CoopMessages.SendToHost(CoopMessages.Session, w);
    }

    /// <summary>A short notice from the host to every player in the world (and the log).</summary>
    public static void Notice(string text, ulong? except = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Shown locally in any role, but only a host with ready clients broadcasts it; lobby-only
        // peers do not get it.
        CoopRunner.Notify(text);
        if (CoopSession.Role != CoopRole.Host || !CoopSession.HasReadyClients) return;

        using var writer = CoopMessages.NewWriter();
        var w = writer;
        w.WriteValueSafe(OpNotice);
        CoopMessages.WriteString(ref w, text);
        CoopMessages.SendToReadyClients(CoopMessages.Session, w, except: except);
    }

    /// <summary>A notice aimed at one player only.</summary>
    public static void NoticeTo(ulong clientId, string text)
    {
        // Id 0 is the server's own id in Netcode, so the host cannot notice itself.
        if (CoopSession.Role != CoopRole.Host || string.IsNullOrEmpty(text) || clientId == 0) return;

        using var writer = CoopMessages.NewWriter();
        var w = writer;
        w.WriteValueSafe(OpNotice);
        CoopMessages.WriteString(ref w, text);
        CoopMessages.SendTo(CoopMessages.Session, clientId, w);
    }

    /// <summary>Removes somebody from a world the host is running. They leave and go back
    /// where they were; if they don't, they're disconnected after a short leave-time.</summary>
    public static void Remove(ulong clientId)
    {
        // Label falls back from profile name to player label to "Player id".
        if (CoopSession.Role != CoopRole.Host || removing.ContainsKey(clientId)) return;
        var label = PartnerProfiles.NameOf(clientId) ?? PlayerSync.Get(clientId)?.Label ?? $"Player {clientId}";

        using (var writer = CoopMessages.NewWriter())
        {
            var w = writer;
            w.WriteValueSafe(OpRemoved);
            CoopMessages.WriteString(ref w, Plugin.PlayerName.Value?.Trim() ?? "The host");
            CoopMessages.SendTo(CoopMessages.Session, clientId, w);
        }
        // The Tick loop enforces this deadline if the player is still there.
        removing[clientId] = Time.unscaledTime + RemoveTimeout;
        CoopLog.Info($"Removing {label} from the world.");
        CoopRunner.Notify($"{label} was removed from the world.");
    }

    // ----- Pausing the game's input while somebody is typing -----
    //
    // Anything pressed while one of these windows is open would also reach the game,
    // so the game's input is switched off for as long as one is open.

    private static readonly AccessTools.FieldRef<LazyInput, List<GameKey>> PressedKeys = AccessTools.FieldRefAccess<LazyInput, List<GameKey>>("pressedKeys");
    /// <summary>
    /// These reach non-public fields of the game's input class by name; the instance field is
    /// static, so it is read with a null target.
    /// </summary>
    private static readonly AccessTools.FieldRef<LazyInput, List<GameKey>> HeldKeys = AccessTools.FieldRefAccess<LazyInput, List<GameKey>>("holdedKeys");
    private static readonly AccessTools.FieldRef<LazyInput, Vector2> InputDirection = AccessTools.FieldRefAccess<LazyInput, Vector2>("direction");
    private static readonly System.Reflection.FieldInfo InputInstanceField = AccessTools.Field(typeof(LazyInput), "instance");

    /// <summary>Windows that are open but not part of the world: our own menus and the game's.</summary>
    public static void SetTyping(bool on)
    {
        menuTyping = on;
        ApplyTyping();
    }

    /// <summary>The world's chat window, tracked apart so it doesn't depend on draw order.</summary>
    public static void SetChatTyping(bool on)
    {
        chatTyping = on;
        ApplyTyping();
    }

    private static bool menuTyping, chatTyping;

    /// <summary>
    /// The state last applied, so ApplyTyping only acts when the combined state changes.
    /// </summary>
    private static bool typing;

    private static void ApplyTyping()
    {
        // Input stays off while either source is open, so closing chat over an open menu does not
        // turn it back on.
        var on = menuTyping || chatTyping;
        if (on == typing) return;
        // Set before the try, so a failure is logged once and not retried until the state flips
        // again.
        typing = on;

        try
        {
            LazyInput.SetInputActivity(!on);

            // Keys already pressed stay in the lists; empty them too, or they can still act
            // after the window has opened.
            var input = InputInstanceField?.GetValue(null) as LazyInput;
            // Lists are only emptied when pausing; resuming just turns input back on.
            if (on && input != null)
            {
                PressedKeys(input)?.Clear();
                HeldKeys(input)?.Clear();
                InputDirection(input) = Vector2.zero;
            }
        }
        catch (System.Exception ex) { CoopLog.Warn($"Pausing the game's input while typing failed: {ex.Message}"); }
    }

    public static void OnSession(ulong sender, FastBufferReader reader)
    {
        // The opcode byte comes first; guards on host stop clients from acting on host-only
        // replies and keep the host from obeying client-only orders.
        reader.ReadValueSafe(out byte op);
        var host = CoopSession.Role == CoopRole.Host;

        switch (op)
        {
            case OpPing:
                // Answered in any role by echoing the timestamp back to the sender.
                reader.ReadValueSafe(out float sent);
                using (var w = CoopMessages.NewWriter())
                {
                    w.WriteValueSafe(OpPong);
                    w.WriteValueSafe(sent);
                    CoopMessages.SendTo(CoopMessages.Session, sender, w);
                }
                break;

            case OpPong when host:
                reader.ReadValueSafe(out float started);
                // Example: sent at 100.00 s, pong handled at 100.05 s gives 50 ms; Max keeps the
                // value from going below zero.
                pings[sender] = Mathf.Max(0, Mathf.RoundToInt((Time.unscaledTime - started) * 1000f));
                break;

            case OpPings when !host:
                reader.ReadValueSafe(out int count);
                // Cleared first so players missing from the new table disappear.
                pings.Clear();
                for (var i = 0; i < count; i++)
                {
                    reader.ReadValueSafe(out ulong id);
                    reader.ReadValueSafe(out int ms);
                    pings[id] = ms;
                }
                break;

            case OpSay:
                reader.ReadValueSafe(out ulong source);
                var text = Clean(CoopMessages.ReadString(ref reader));
                // The sender's own name, if it sent one.
                var name = reader.Position < reader.Length ? CoopMessages.ReadString(ref reader) : null;
                if (host)
                {
                    // A refused message is neither relayed nor shown.
                    if (!HostGuard.ChatAllowed(sender)) break;
                    source = sender;  // The sender's address always wins: nobody can name another player.
                    // Relayed with the host's own record of the name, not the one the sender
                    // supplied.
                    Send(source, PartnerProfiles.NameOf(source), text, except: sender);
                }
                // Skips echoes of our own message and text that is empty after cleaning.
                if (source != CoopNetwork.LocalClientId && !string.IsNullOrEmpty(text))
                {
                    // The host trusts only its profiles; a client uses the relayed name, cleaned
                    // again.
                    var shown = host ? PartnerProfiles.NameOf(source)
                        : !string.IsNullOrEmpty(name) ? Clean(name) : null;
                    // The host itself, whose own game has no session player.
                    if (shown == null && source == NetworkManager.ServerClientId) shown = PartnerProfiles.LobbyHostName;
                    Show(source, shown ?? PlayerSync.Get(source)?.Label ?? $"Player {source}", text);
                }
                break;

            case OpTyping:
                reader.ReadValueSafe(out ulong who);
                reader.ReadValueSafe(out byte on);
                if (host)
                {
                    // Same substitution as chat, so a client cannot report typing for someone
                    // else.
                    who = sender;
                    SendTyping(who, on != 0, except: sender);
                }
                if (who != CoopNetwork.LocalClientId) CoopChat.OnTyping(who, on != 0);
                break;

            case OpNotice when !host:
                var notice = CoopMessages.ReadString(ref reader);
                CoopLog.Info($"Notice from the host: {notice}");
                CoopRunner.Notify(notice);
                break;

            case OpRemoved when !host:
                // Only stored here; the next Tick leaves the session and shows the toast.
                removedBy = CoopMessages.ReadString(ref reader);
                break;

            case StackSizes.Op when !host:
                StackSizes.OnMessage(ref reader);
                break;

            // Anywhere in the world, lobby peer or player: somebody can open the teleport window
            // without having joined yet.
            case PlayerTeleports.OpBring:
            case PlayerTeleports.OpWhere:
            case PlayerTeleports.OpHere:
            case PlayerTeleports.OpCantCome:
            case PlayerTeleports.OpGoRequest:
                PlayerTeleports.OnMessage(op, sender, ref reader);
                break;

            case GiveItems.OpGive:
                GiveItems.OnMessage(sender, ref reader);
                break;

            case RestSync.OpRest:
            case RestSync.OpSpeed:
                RestSync.OnMessage(op, sender, ref reader);
                break;

            case PrMachineSync.OpLoad:
            case PrMachineSync.OpUpgrade:
            case PrMachineSync.OpDone:
            case PrMachineSync.OpNotice:
                PrMachineSync.OnMessage(op, sender, ref reader);
                break;
        }
    }
}
