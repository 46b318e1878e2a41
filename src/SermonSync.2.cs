/*
 * Keeps a client's sermon in its own game while sending the results that belong in the host's
 * save. Patches call BeforeStart, AfterStart and AfterFinish around the sermon; these open and
 * close the active window and send the three week's flags. BeforeStoreResult and TryTakeReward
 * turn the collection and the taking of money into messages on the GK2Coop.Sermons channel.
 * OnSermons applies those on the host and answers a take with OpTaken. Parishioners noted during
 * the sermon are tracked by unique id and ticked here until LeaveSeconds after it ends.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;
using LazyBearTechnology;

namespace GK2Coop
{
    // --- Sermons -------------------------------------------------------------
    // A sermon plays in the game of the player who holds it. On a client, the
    // week's flags it raises, the collection it makes and the taking of the
    // money from the results box go to the host, whose save holds them; the
    // parishioners a client's sermon adds are his to move until they have
    // walked out after it.
    internal static class SermonSync
    {
        /// <summary>
        /// Each message starts with one of these op bytes, which OnSermons switches on. OpFlags and
        /// OpReward travel from client to host.
        /// </summary>
        private const byte OpFlags = 1;
        private const byte OpReward = 2;
        private const byte OpTake = 3;      // client -> host: take the money from a box
        private const byte OpTaken = 4;     // host -> client: it was there; the money is ours

        /// <summary>
        /// A take may only name one of these steps, and both sides check this.
        /// </summary>
        private static readonly string[] RewardSteps = { "sermon_reward", "palette_trading_reward" };
        private static readonly string[] Flags = { "sermon_ready", "last_sermon_with_organ_activity", "last_sermon_with_choir_activity" };

        /// <summary>
        /// A sermon still active after MaxLength seconds no longer counts as Active, even if
        /// AfterFinish never ran.
        /// </summary>
        private const float MaxLength = 300f;   // past this, whatever was in flight has ended
        private const float LeaveSeconds = 120f;    // after the sermon ends, our parishioners go on their way

        /// <summary>
        /// A client in the world while the host runs it; every sending path checks this first.
        /// </summary>
        private static bool ClientActive => CoopSession.Role == CoopRole.Client
                                            && CoopSession.ClientInWorld && Plugin.HostRunsWorld.Value;

        /// <summary>
        /// Unscaled time is used, so pausing or slowing the game doesn't stretch the limit.
        /// </summary>
        public static bool Active
            => active && Time.unscaledTime - startedAt < MaxLength;

        // True when the parishioners are ours to move about - our own
        // sermon, or the minutes of their leaving after it ends.
        private static bool ActorsAround => Active || Time.unscaledTime < actorsUntil;

        private static bool active;
        private static float startedAt;
        /// <summary>
        /// -1 means no sermon has ended since Reset, which keeps OwnReport's ten-second window
        /// closed.
        /// </summary>
        private static float endedAt = -1f;
        private static bool reportOpen;

        /// <summary>
        /// The craft patches set this only for the length of a patched call.
        /// </summary>
        public static bool LocalCraft;
        /// <summary>
        /// Counts every message sent to the host, for Describe.
        /// </summary>
        public static int Sent;

        /// <summary>
        /// Until this time, IsActor and Tick still treat the noted parishioners as ours; -1 keeps
        /// the window closed.
        /// </summary>
        private static float actorsUntil = -1f;
        private static readonly HashSet<string> actors = new HashSet<string>();   // the unique ids of our sermon's parishioners

        private static readonly AccessTools.FieldRef<MovementComponent, IMovable> MovableField =
            AccessTools.FieldRefAccess<MovementComponent, IMovable>("assignedMovableObject");

        public static void Reset()
        {
            active = false;
            endedAt = -1f;
            reportOpen = false;
            actorsUntil = -1f;
            actors.Clear();
            LocalCraft = false;
            Sent = 0;
        }

        // --- the hook points on a client -------------------------------------

        public static void BeforeStart()
        {
            if (!ClientActive) return;
            active = true;
            startedAt = Time.unscaledTime;
            // A new sermon drops the last one's walking-out parishioners at once.
            actorsUntil = -1f;
            actors.Clear();
            CoopLog.Info($"Our sermon starts: it plays in our game; the week's flags and the collection go to the host.");
        }

        public static void AfterStart()
        {
            // This is skipped if BeforeStart didn't open the sermon, so a host's sermon sends
            // nothing.
            if (!active || !ClientActive) return;
            SendFlags("started");
        }

        public static void AfterFinish()
        {
            if (!active) return;
            // The flags are sent only if we are still a client in the world, but the sermon closes
            // either way.
            if (ClientActive) SendFlags("over");
            active = false;
            endedAt = Time.unscaledTime;
            // Starts the two-minute window in which our parishioners are still ours to move.
            actorsUntil = Time.unscaledTime + LeaveSeconds;
            CoopLog.Info($"Our sermon is over ({actors.Count} parishioner(s) were ours; they walk out now).");
        }

        // Whether the results window being opened is our own: on a client,
        // during our sermon or up to ten seconds after it. On closing, tells
        // whether the one that was open was ours.
        public static bool OwnReport(bool opening)
        {
            if (opening)
            {
                // For example, a window opened 9 seconds after AfterFinish counts as ours, but one
                // opened at 10 seconds doesn't.
                reportOpen = ClientActive && (active || (endedAt >= 0f && Time.unscaledTime - endedAt < 10f));
                return reportOpen;
            }
            bool was = reportOpen;
            // Closing clears the flag, so a second close reports false.
            reportOpen = false;
            return was;
        }

        // --- our own parishioners --------------------------------------------

        // Runs the delayed events of our parishioners while they are ours.
        public static void Tick()
        {
            // Nothing runs once the walking-out window ends, though the ids stay until the next
            // sermon or Reset.
            if (!ClientActive || actors.Count == 0 || !ActorsAround) return;
            float delta = Time.deltaTime;
            // The loop runs over a copy, so the set can change while delayed events run without
            // breaking the loop.
            foreach (string uid in new List<string>(actors))
            {
                WgoData data = null;
                // An id that doesn't parse or isn't found is skipped.
                try { data = MainGame.WorldData?.GetWgoData(SGuid.Parse(uid)); } catch { }
                data?.UpdateDelayedEvents(delta);
            }
        }

        // An object our sermon added: remember it as one of our parishioners.
        public static void NoteLocalAdd(string uid, string id)
        {
            // Only objects added while our sermon is Active are noted. Add ignores a duplicate,
            // and nothing is logged then.
            if (!Active || !ClientActive || string.IsNullOrEmpty(uid)) return;
            if (actors.Add(uid)) CoopLog.Debug($"{id} ({uid}) is one of our sermon's parishioners.");
        }

        // Whether an object, or the mover of one, is one of our parishioners.

        public static bool IsActor(string uid)
            => ActorsAround && uid != null && actors.Contains(uid);

        public static bool IsActorMover(MovementComponent component)
        {
            if (!ActorsAround || component == null) return false;
            // The mover's owner is read from its private movable field; the mover of anything
            // other than a WgoData with an id isn't ours.
            if (!(MovableField(component) is WgoData owner) || owner.UniqueId == null) return false;
            return actors.Contains(owner.UniqueId.Id);
        }

        // --- what crosses to the host ----------------------------------------

        // The week's flags: always all three, as they are now.
        private static void SendFlags(string when)
        {
            PlayerData data = MainGame.PlayerData;
            if (data == null) return;
            using (FastBufferWriter message = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = message;
                writer.WriteValueSafe(OpFlags);
                // The count goes first, so the host knows how many name and value pairs follow.
                int n = Flags.Length;
                writer.WriteValueSafe(n);
                foreach (string flag in Flags)
                {
                    CoopMessages.WriteString(ref writer, flag);
                    // A flag that isn't set yet is sent as 0.
                    float value = data.GetRes(flag, 0f);
                    writer.WriteValueSafe(value);
                }
                // ReliableSequenced keeps these in order with the collection and take messages
                // sent on the same channel.
                CoopMessages.SendToHost("GK2Coop.Sermons", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
            var sent = Array.ConvertAll(Flags, f => $"{f}={data.GetRes(f, 0f):0}");
            CoopLog.Info($"Sermon {when}: sent the week's flags ({string.Join(", ", sent)}) to the host.");
        }

        // The collection: the host's results box is his save.
        public static bool BeforeStoreResult(WgoData box, SermonResultData result)
        {
            // Returning true lets the game store the result itself, as on the host or for a box
            // without an id.
            if (!ClientActive || box?.UniqueId == null || result == null) return true;

            using (FastBufferWriter message = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = message;
                writer.WriteValueSafe(OpReward);
                CoopMessages.WriteString(ref writer, box.UniqueId.Id);
                int money = result.Money;
                writer.WriteValueSafe(money);
                CoopMessages.SendToHost("GK2Coop.Sermons", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
            CoopLog.Info($"Our sermon's collection ({result.Money}) goes into the host's {box.id}.");
            // False skips the game's own storing, so only the host adds the money to the box.
            return false;
        }

        // --- taking the money --------------------------------------------------

        // The money is the host's to give and the host's box to take it from.
        public static bool TryTakeReward(WgoData box, string step)
        {
            // True means the host will run the step, so the caller skips its own. Any other step,
            // or a call on the host, returns false.
            if (!ClientActive || box?.UniqueId == null || Array.IndexOf(RewardSteps, step) < 0)
                return false;
            using (FastBufferWriter message = CoopMessages.NewWriter())
            {
                FastBufferWriter writer = message;
                writer.WriteValueSafe(OpTake);
                CoopMessages.WriteString(ref writer, box.UniqueId.Id);
                CoopMessages.WriteString(ref writer, step);
                CoopMessages.SendToHost("GK2Coop.Sermons", writer, NetworkDelivery.ReliableSequenced);
            }
            Sent++;
            CoopLog.Info($"Taking the money from {box.id} ({box.GetGameResInt("money")}): the host's game does it.");
            return true;
        }

        // --- host side -------------------------------------------------------

        public static void OnSermons(ulong sender, FastBufferReader reader)
        {
            // OpTaken is the only op a client acts on; every other op is ignored unless we are the
            // host.
            reader.ReadValueSafe(out byte op);
            if (op == OpTaken)
            {
                // Back from the host: the money is ours.
                reader.ReadValueSafe(out int taken);
                if (CoopSession.Role == CoopRole.Client)
                {
                    LazyAudio.PlayAndForget("coins_sound");
                    CoopLog.Info($"Took {taken} from the box in the host's game.");
                }
                return;
            }
            if (CoopSession.Role != CoopRole.Host) return;
            string who = PlayerSync.Get(sender)?.Label ?? $"Player {sender}";

            switch (op)
            {
                case OpFlags:
                    {
                        reader.ReadValueSafe(out int count);
                        PlayerData data = MainGame.PlayerData;
                        for (int i = 0; i < count; i++)
                        {
                            string flag = CoopMessages.ReadString(ref reader);
                            reader.ReadValueSafe(out float value);
                            // Names outside Flags are read and dropped, so the reader stays in
                            // step but nothing else can be set.
                            if (data != null && Array.IndexOf(Flags, flag) >= 0) data.SetRes(flag, value);
                        }
                        CoopLog.Info($"{who}'s sermon: the week's flags set here (sermon_ready={data?.GetRes("sermon_ready", 0f):0}).");
                        break;
                    }

                case OpReward:
                    {
                        string id = CoopMessages.ReadString(ref reader);
                        reader.ReadValueSafe(out int money);
                        WgoData box = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
                        if (box == null)
                        {
                            CoopLog.Warn($"{who}'s sermon collection: reward box {id} isn't here.");
                            break;
                        }
                        // The money is added to what is already in the box, so two collections
                        // before a take add up.
                        box.AddGameRes("money", money);
                        // Queue the box's reward step unless it is already there.
                        bool armed = false;
                        if (box.Events != null)
                            foreach (InteractionEvent e in box.Events)
                                if (e != null && e.str == "sermon_reward") { armed = true; break; }
                        // Only one sermon_reward step is queued, however many collections arrive.
                        if (!armed) box.AddInteractionEvent("sermon_reward", false);

                        CoopRunner.Think($"{who}'s sermon collected {money}. It's in the church's box.");
                        CoopLog.Info($"{who}'s sermon collection ({money}) put in {box.id}.");
                        break;
                    }

                case OpTake:
                    {
                        string id = CoopMessages.ReadString(ref reader);
                        string step = CoopMessages.ReadString(ref reader);
                        WgoData box = MainGame.WorldData?.GetWgoData(SGuid.Parse(id));
                        // Only the box's first event counts as its current step.
                        InteractionEvent current = box?.Events != null && box.Events.Count > 0 ? box.Events[0] : null;
                        // A take is refused if the box is missing, if its current step is fake or
                        // differs from the one the client named, or if the step isn't a reward
                        // step. The client then hears nothing back.
                        if (current == null || current.isFake || current.str != step || Array.IndexOf(RewardSteps, step) < 0)
                        {
                            CoopLog.Info($"{who} took the money from {box?.id ?? id}, but its step here is '{current?.str ?? "none"}'; nothing to take.");
                            break;
                        }
                        // The amount is read before the step fires, so the reply carries what was
                        // in the box.
                        int taken = box.GetGameResInt("money");
                        box.FireInteractionEvent();     // the box's own handler takes the money and runs the next step
                        using (FastBufferWriter message = CoopMessages.NewWriter())
                        {
                            FastBufferWriter writer = message;
                            writer.WriteValueSafe(OpTaken);
                            writer.WriteValueSafe(taken);
                            // The answer goes back only to the sender.
                            CoopMessages.SendTo("GK2Coop.Sermons", sender, writer, NetworkDelivery.ReliableSequenced);
                        }
                        CoopLog.Info($"{who} took {taken} from {box.id} (ran its '{step}' here).");
                        break;
                    }
            }
        }

        /// <summary>
        /// "walking out" is shown while the parishioners are still ours but the sermon is no longer
        /// Active.
        /// </summary>
        public static string Describe()
            => $"active={Active} actors={actors.Count}{(ActorsAround && !Active ? " (walking out)" : "")} sent={Sent}";
    }
}
