using System;
using System.Reflection;
using HarmonyLib;
using LazyBearTechnology;
using Unity.Netcode;

namespace GK2Coop
{
    /// <summary>
    /// Books, formulas, blueprints and tech unlocks are what the game treats as personal
    /// knowledge (KnowledgeSystem): each of us unlocks what we pick up, and the tech trees are
    /// different for the two people. Sharing the books is not enough: the tech tree is the whole
    /// game, and phones need the plans to build what they dig up. So tech unlocks go one way —
    /// everybody learns what the host unlocks, and a phone that buys a tech asks the host to buy
    /// it (in the host's game and wallet) and learns it from the answer.
    /// </summary>
    internal static class KnowledgeSync
    {
        public enum Kind : byte
        {
            RevealTech = 1,
            Craft = 2,
            Building = 3,
            TownBuilding = 4,
            AlchemyFormula = 5,
            OneTimeCraft = 6,
        }

        private delegate void WriteBody(FastBufferWriter writer);

        private const string Tag = "GK2Coop.Knowledge";

        private const byte OpTechUnlocked = 1; // host→clients: a tech is unlocked (id)
        private const byte OpBuyTech = 2;      // client→host: unlock a tech for me (id)
        private const byte OpLearned = 3;      // anyone→everyone else: learned craft/building/… (kind, id)
        private const byte OpBuyFailed = 4;    // host→client: the purchase didn't go through (id, reason)

        /// <summary>True while a message from the other side is being applied: unlock
        /// notifications in that window are the echo of what was just received (and must not be
        /// bought back), not something the player did.</summary>
        public static bool ApplyingRemote;

        /// <summary>Counts TechDef.Unlock calls already being let through: never offer the
        /// purchase for those.</summary>
        private static int unlockDepth;

        public static int Sent;
        public static int Applied;

        public static void Reset()
        {
            ApplyingRemote = false;
            unlockDepth = 0;
            revealDepth = 0;
            Sent = 0;
            Applied = 0;
        }

        /// <summary>
        /// Only the host sends, only when a client is in the world, and never while applying what a
        /// client sent, so a received message is not echoed back to everyone.
        /// </summary>
        private static bool HostBroadcasts =>
            CoopSession.Role == CoopRole.Host && CoopSession.HasWorldClients && !ApplyingRemote;

        /// <summary>The unlock buttons of a client call this first: the host spends its own tree.</summary>
        public static bool BeforeTechUnlock(TechDef def, bool free, out bool counted)
        {
            counted = false;
            if (def == null) return true;
            // While a reveal is running on a client, any unlock it triggers is blocked here and
            // counted nowhere; the host's own unlock arrives later as OpTechUnlocked.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && revealDepth > 0)
            {
                // the spheres are revealed from the outside: the host's own game does that too,
                // and unlocks them with the tech — unlocking here as well ends up counted twice on
                // this game (the tech's unlock points and the reveal's) and closes any other
                // department's nodes through the unlock's prerequisites cascade
                CoopLog.Info($"Tech '{def.id}' unlocks with its reveal: the host's game does that.");
                return false;
            }
            if (ApplyingRemote) return true; // the host's own unlocks are applied locally
            // A free unlock on a client passes through unchanged; only a paid one is turned into a
            // request, and returning false keeps the client's own points untouched.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && !free)
            {
                Send(null, w =>
                {
                    w.WriteValueSafe(OpBuyTech);
                    CoopMessages.WriteString(ref w, def.id);
                });
                CoopLog.Info($"Asked the host to buy tech '{def.id}'.");
                return false; // learned (or refused) with the host's message
            }
            // Only unlocks let through here raise the depth, and "counted" tells the postfix to
            // lower it again, so a blocked unlock never leaves the depth raised.
            unlockDepth++;
            counted = true;
            return true;
        }

        public static void AfterTechUnlock(TechDef def, bool counted)
        {
            // Clamped at zero so that a Reset between prefix and postfix cannot push the depth
            // negative and silence OnLearned afterwards.
            if (counted) unlockDepth = Math.Max(0, unlockDepth - 1);
            // Requiring "counted" keeps a client's redirected or blocked unlock from being
            // broadcast; ApplyingRemote, through HostBroadcasts, stops the host echoing what it
            // has just applied.
            if (def != null && HostBroadcasts && counted)
            {
                BroadcastTech(def.id, null);
                EconomySync.SendSoon(); // buying with components also changes them: tech points follow
                CoopLog.Info($"Tech '{def.id}' unlocked on the host; sent to everyone.");
            }
        }

        private static void BroadcastTech(string id, ulong? onlyTo)
        {
            Send(onlyTo, w =>
            {
                w.WriteValueSafe(OpTechUnlocked);
                CoopMessages.WriteString(ref w, id);
            });
        }

        // ---- everything else the game remembers as personal knowledge: a craft, a blueprint,
        // a town building, an alchemy formula or a one-time craft learned somewhere else is
        // learned here too, and what this player learns is sent on.

        private static int revealDepth;

        public static void BeginReveal() => revealDepth++;
        public static void EndReveal() => revealDepth = Math.Max(0, revealDepth - 1);

        /// <summary>A craft, a blueprint, a town building or a formula was just learned on this
        /// game: a phone sends what it has found to the host, and the host sends what it has
        /// learned to the others. Unlocking a tech is not one of those: that is bought in the
        /// host's game, and the host's unlocks are what everybody learns (BroadcastTech). A
        /// nested reveal (one reveal causing another) is not sent.</summary>
        public static void OnLearned(Kind kind, string id)
        {
            // The client path sends only what the player did: nothing while a remote message is
            // being applied, and nothing that came inside a tech unlock, which the host announces
            // on its own. A reveal is sent only when it is the outermost one, at depth 1, because
            // its nested reveals follow from it on the host too.
            if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && !ApplyingRemote && !ProgressSync.ApplyingRemote
                && unlockDepth == 0 && !string.IsNullOrEmpty(id) && (kind != Kind.RevealTech || revealDepth <= 1))
            {
                Send(null, w =>
                {
                    w.WriteValueSafe(OpLearned);
                    w.WriteValueSafe((byte)kind);
                    CoopMessages.WriteString(ref w, id);
                });
                CoopLog.Info($"We learned {kind} '{id}'; sent to the host.");
            }
            else if (HostBroadcasts && unlockDepth == 0 && !string.IsNullOrEmpty(id)
                && !(kind == Kind.RevealTech && revealDepth > 1))
            {
                Send(null, w =>
                {
                    w.WriteValueSafe(OpLearned);
                    w.WriteValueSafe((byte)kind);
                    CoopMessages.WriteString(ref w, id);
                });
                CoopLog.Info($"Host learned {kind} '{id}'; sent to everyone.");
            }
        }

        private static void Send(ulong? onlyTo, WriteBody body)
        {
            using (var writer = CoopMessages.NewWriter())
            {
                body(writer);
                // A client can only ever reach the host, so onlyTo is ignored there. On the host a
                // null target means every world client.
                if (CoopSession.Role == CoopRole.Client)
                    CoopMessages.SendToHost(Tag, writer, NetworkDelivery.ReliableSequenced);
                else if (onlyTo.HasValue)
                    CoopMessages.SendTo(Tag, onlyTo.Value, writer, NetworkDelivery.ReliableSequenced);
                else
                    CoopMessages.SendToWorldClients(Tag, writer, NetworkDelivery.ReliableSequenced);
            }
            // Counted whether or not the transport delivered it; it counts messages handed to the
            // transport.
            Sent++;
        }

        public static void OnKnowledge(ulong sender, FastBufferReader reader)
        {
            // The role guards drop ops arriving at the wrong side; an unknown op is read and
            // ignored, and the rest of the buffer is left unread.
            reader.ReadValueSafe(out byte op);
            switch (op)
            {
                case OpBuyTech when CoopSession.Role == CoopRole.Host:
                    HostBuy(sender, CoopMessages.ReadString(ref reader));
                    break;
                case OpTechUnlocked when CoopSession.Role == CoopRole.Client:
                    ClientApplyTech(CoopMessages.ReadString(ref reader));
                    break;
                case OpLearned when CoopSession.Role == CoopRole.Client:
                {
                    reader.ReadValueSafe(out byte kind);
                    ClientApplyLearned((Kind)kind, CoopMessages.ReadString(ref reader));
                    break;
                }
                case OpLearned when CoopSession.Role == CoopRole.Host:
                {
                    reader.ReadValueSafe(out byte kind);
                    HostLearn(sender, (Kind)kind, CoopMessages.ReadString(ref reader));
                    break;
                }
                case OpBuyFailed when CoopSession.Role == CoopRole.Client:
                {
                    var id = CoopMessages.ReadString(ref reader);
                    var reason = CoopMessages.ReadString(ref reader);
                    CoopRunner.Think($"Couldn't unlock {TechName(id)}: {reason}.");
                    CoopLog.Info($"Host refused tech '{id}': {reason}");
                    break;
                }
            }
        }

        /// <summary>Something a phone said it has learned is put in the host's own game, then
        /// everybody hears it: the player's discoveries end up in everybody's game. A name that
        /// the host's game doesn't have (a mod's that isn't installed, an id the phone invented)
        /// is dropped with a word rather than learned.</summary>
        private static void HostLearn(ulong sender, Kind kind, string id)
        {
            var knowledge = MainGame.Instance?.GameSave?.knowledgeSystem;
            if (knowledge == null || string.IsNullOrEmpty(id)) return;
            var who = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
            // Ids are checked against the game's tables before anything is learned, so an unknown
            // craft, tech or building is logged and dropped and never reaches KnowledgeSystem.
            var known = kind switch
            {
                Kind.Craft or Kind.OneTimeCraft => GameBalance.Me.GetDataOrNull<CraftDef>(id) != null,
                Kind.RevealTech => GameBalance.Me.GetDataOrNull<TechDef>(id) != null,
                Kind.Building => GameBalance.Me.GetDataOrNull<BuildingDef>(id) != null,
                _ => true, // town buildings and formulas aren't in the GameBalance tables
            };
            if (!known)
            {
                CoopLog.Warn($"{who} said they learned {kind} '{id}', which the game doesn't have: ignored.");
                return;
            }
            // The rate check comes after the table lookup, so unknown ids are refused without
            // using up the sender's allowance of 30 in 60 seconds.
            if (!HostGuard.Within(sender, "learn", limit: 30, window: 60f, what: "said it learned things")) return;
            try
            {
                switch (kind)
                {
                    case Kind.RevealTech: knowledge.RevealTech(id); break;
                    case Kind.Craft: knowledge.UnlockCraft(id); break;
                    case Kind.Building: knowledge.UnlockBuilding(id); break;
                    case Kind.TownBuilding: knowledge.UnlockTownBuilding(id); break;
                    case Kind.AlchemyFormula: knowledge.UnlockAlchemyFormula(id); break;
                    case Kind.OneTimeCraft:
                        // Adding straight to oneTimeCompletedCrafts skips the CompleteOneTimeCraft
                        // patch, so the host sends it on itself, and only when the id was new.
                        if (AddOneTime(knowledge, id)) OnLearned(kind, id); // mirror into the partner's list
                        break;
                }
                // The unlock calls above run through their own postfixes, which broadcast the item
                // to everyone, so nothing further is sent for those kinds.
                CoopLog.Info($"{who} learned {kind} '{id}' in their game: learned here and shared.");
            }
            catch (Exception e)
            {
                CoopLog.Error($"Learning {who}'s {kind} '{id}' failed", e);
            }
        }

        /// <summary>
        /// Returns whether the id was newly added; a second call with the same id changes nothing.
        /// </summary>
        private static bool AddOneTime(KnowledgeSystem knowledge, string id)
        {
            if (knowledge.oneTimeCompletedCrafts.Contains(id)) return false;
            knowledge.oneTimeCompletedCrafts.Add(id);
            return true;
        }

        private static void HostBuy(ulong sender, string id)
        {
            var who = PartnerProfiles.NameOf(sender) ?? $"Player {sender}";
            // Unlike the client side, this does not null-check MainGame or the save: a buy request
            // is taken to arrive only while the host's world is loaded.
            var tech = GameBalance.Me.GetDataOrNull<TechDef>(id);
            var knowledge = MainGame.Instance.GameSave.knowledgeSystem;
            string problem = null;
            if (tech == null) problem = "that tech doesn't exist in the host's game";
            else if (knowledge.IsTechUnlocked(id)) // lost a race: it is on the way to this client anyway
            {
                // The reply goes only to the client that asked, which may already hold the unlock
                // from the first broadcast; ClientApplyTech ignores a tech that is already
                // unlocked.
                BroadcastTech(id, sender);
                CoopLog.Info($"{who} asked for tech '{id}', which is already unlocked.");
                return;
            }
            else if (tech.TechState != TechState.Unlockable) problem = $"not available yet ({tech.TechState})";
            else if (!tech.EnoughResources) problem = "not enough shared tech points";

            if (problem != null)
            {
                Send(sender, w =>
                {
                    w.WriteValueSafe(OpBuyFailed);
                    CoopMessages.WriteString(ref w, id);
                    CoopMessages.WriteString(ref w, problem);
                });
                CoopLog.Info($"Refused {who}'s purchase of tech '{id}': {problem}");
                return;
            }

            // paid from the host's points (availability and cost checked above), then the hook
            // broadcasts the 'unlocked' to everyone.
            tech.Unlock(false);
            CoopLog.Info($"{who} bought tech '{id}' with the shared points.");
            RefreshOpenTechTree();
        }

        private static void ClientApplyTech(string id)
        {
            var knowledge = MainGame.Instance?.GameSave?.knowledgeSystem;
            var tech = GameBalance.Me.GetDataOrNull<TechDef>(id);
            // A tech that is already unlocked is skipped, so repeated or crossing broadcasts apply
            // only once.
            if (knowledge == null || tech == null || knowledge.IsTechUnlocked(id)) return;
            ApplyingRemote = true;
            // The expressions are swapped out only for this one call and put back in finally, so
            // the shared TechDef keeps its own script for later unlocks.
            var saved = tech.expressionsAfterUnlock;
            try
            {
                // A mod's own reward for the player's screen rolled here by chance: buildings
                // picked at random, rabbits and lures dropped free at the walls. The host's own
                // unlock rolls once; the client paying attention here would scatter the town.
                tech.expressionsAfterUnlock = PartnerReplay.WithoutSharedWorld(saved, $"Tech '{id}'");
                // Unlock(true) sees ApplyingRemote set, so the prefix lets it through uncounted:
                // no request to the host and no broadcast from this client.
                tech.Unlock(true); // free: ours to learn, no cost, no reveal, no prerequisite check
                Applied++;
            }
            catch (Exception e) { CoopLog.Error($"Applying tech '{id}' failed", e); }
            finally { tech.expressionsAfterUnlock = saved; ApplyingRemote = false; EconomySync.AbsorbLocalChanges(); }
            CoopLog.Info($"Applied tech '{id}' from the host.");
            RefreshOpenTechTree();
        }

        // The open tech tree was laid out when the window opened: the new unlock wouldn't move
        // until it was closed and opened again (the spheres and connectors are laid out once per
        // showing). Redone in place if it is the page on screen.

        private static readonly MethodInfo RedrawSpheresMethod =
            AccessTools.Method(typeof(TechTreePageWidget), "RedrawSpheres");

        private static readonly MethodInfo UpdateConnectorsMethod =
            AccessTools.Method(typeof(TechTreePageWidget), "UpdateConnectors");

        /// <summary>
        /// Everything here is best effort; a failure is logged at debug level and the tree simply
        /// stays as drawn until it is reopened.
        /// </summary>
        public static void RefreshOpenTechTree()
        {
            try
            {
                // A tech can be unlocked from another window of this game (town spending buttons,
                // abilities): the tree is live then just as much as when it was clicked itself.
                if (LazyWindowsStackController.ActiveWindow == null) return;
                var character = LazyUI.GetWindow<CharacterWindow>();
                if (character == null || !character.IsShown || character.LastOpenedPage != CharacterWindowData.CharPage.TechTree) return;
                var widget = character.TechTreePageWidget;
                // The private methods are looked up once; if the game renames them the lookup
                // gives null and that step is skipped, so only UpdateElements runs.
                RedrawSpheresMethod?.Invoke(widget, null);
                widget.UpdateElements(); // the affordability and availability of every sphere
                UpdateConnectorsMethod?.Invoke(widget, null);
            }
            catch (Exception e)
            {
                CoopLog.Debug("Refreshing the open tech tree failed: " + e.Message);
            }
        }

        private static void ClientApplyLearned(Kind kind, string id)
        {
            var knowledge = MainGame.Instance?.GameSave?.knowledgeSystem;
            if (knowledge == null) return;
            // The postfixes check ApplyingRemote before sending.
            ApplyingRemote = true; // the postfixes must not send the same thing back on request
            try
            {
                switch (kind)
                {
                    case Kind.RevealTech: knowledge.RevealTech(id); break;
                    case Kind.Craft: knowledge.UnlockCraft(id); break;
                    case Kind.Building: knowledge.UnlockBuilding(id); break;
                    case Kind.TownBuilding: knowledge.UnlockTownBuilding(id); break;
                    case Kind.AlchemyFormula: knowledge.UnlockAlchemyFormula(id); break;
                    // Added directly, without running the one-time craft itself, so only the
                    // record changes.
                    case Kind.OneTimeCraft: AddOneTime(knowledge, id); break;
                }
                Applied++;
                CoopLog.Debug($"Applied {kind} '{id}' from the host.");
            }
            catch (Exception e) { CoopLog.Error($"Applying {kind} '{id}' failed", e); }
            finally { ApplyingRemote = false; }
        }

        private static string TechName(string id)
        {
            try
            {
                var name = LazyBearTechnology.LLBase.L(id);
                // If the lookup gives an empty string or the id itself, the raw id is shown
                // instead.
                return string.IsNullOrEmpty(name) || name == id ? id : name;
            }
            catch { return id; }
        }

        public static string Describe() => $"sent={Sent} applied={Applied}";
    }

    /// <summary>
    /// Buying a tech spends the game's own tech points; the buy that happens anyway has to be
    /// kept from double-spending (the host's wallet is shared by everyone).
    /// </summary>
    [HarmonyPatch(typeof(TechDef), nameof(TechDef.Unlock))]
    internal static class SyncTechUnlock
    {
        /// <summary>
        /// Harmony passes "counted" from prefix to postfix through __state; a prefix that returns
        /// false skips the unlock, but the postfix still runs and sees false.
        /// </summary>
        static bool Prefix(TechDef __instance, bool free, out bool __state)
            => KnowledgeSync.BeforeTechUnlock(__instance, free, out __state);

        static void Postfix(TechDef __instance, bool __state) => KnowledgeSync.AfterTechUnlock(__instance, __state);
    }

    /// <summary>A revealed tech is shared, and the reveals it cascades into are tracked by a
    /// depth marker.</summary>
    [HarmonyPatch(typeof(KnowledgeSystem), nameof(KnowledgeSystem.RevealTech))]
    internal static class SyncRevealTech
    {
        /// <summary>
        /// The finalizer runs even when RevealTech throws, so the depth raised here always comes
        /// back down.
        /// </summary>
        static void Prefix() => KnowledgeSync.BeginReveal();
        static void Postfix(string techId) => KnowledgeSync.OnLearned(KnowledgeSync.Kind.RevealTech, techId);
        static void Finalizer() => KnowledgeSync.EndReveal();
    }

    /// <summary>A craft learned on this game is shared with everybody.</summary>
    [HarmonyPatch(typeof(KnowledgeSystem), nameof(KnowledgeSystem.UnlockCraft))]
    internal static class SyncUnlockCraft
    {
        /// <summary>
        /// The state is taken before the call, so only an id new to this game is sent; relearning
        /// something known stays quiet.
        /// </summary>
        static void Prefix(KnowledgeSystem __instance, string craftId, out bool __state)
            => __state = !__instance.unlockedCrafts.Contains(craftId); // only count what is noteworthy
        static void Postfix(string craftId, bool __state)
        {
            if (__state) KnowledgeSync.OnLearned(KnowledgeSync.Kind.Craft, craftId);
        }
    }

    /// <summary>One-time recipes the anvil and oven learn.</summary>
    [HarmonyPatch(typeof(KnowledgeSystem), nameof(KnowledgeSystem.CompleteOneTimeCraft))]
    internal static class SyncOneTimeCraft
    {
        /// <summary>
        /// Only real one-time crafts that are not yet completed count; a null def is excluded here,
        /// so the postfix never touches a null craftDef.
        /// </summary>
        static void Prefix(KnowledgeSystem __instance, CraftDefBase craftDef, out bool __state)
            => __state = craftDef != null && craftDef.IsOneTimeCraft()
                && !__instance.oneTimeCompletedCrafts.Contains(craftDef.id);
        static void Postfix(CraftDefBase craftDef, bool __state)
        {
            if (__state) KnowledgeSync.OnLearned(KnowledgeSync.Kind.OneTimeCraft, craftDef.id);
        }
    }

    [HarmonyPatch(typeof(KnowledgeSystem), nameof(KnowledgeSystem.UnlockBuilding))]
    internal static class SyncUnlockBuilding
    {
        static void Prefix(KnowledgeSystem __instance, string buildingId, out bool __state)
            => __state = !__instance.unlockedBuildings.Contains(buildingId);
        static void Postfix(string buildingId, bool __state)
        {
            if (__state) KnowledgeSync.OnLearned(KnowledgeSync.Kind.Building, buildingId);
        }
    }

    [HarmonyPatch(typeof(KnowledgeSystem), nameof(KnowledgeSystem.UnlockTownBuilding))]
    internal static class SyncUnlockTownBuilding
    {
        static void Prefix(KnowledgeSystem __instance, string buildingId, out bool __state)
            => __state = !__instance.unlockedTownBuildings.Contains(buildingId);
        static void Postfix(string buildingId, bool __state)
        {
            if (__state) KnowledgeSync.OnLearned(KnowledgeSync.Kind.TownBuilding, buildingId);
        }
    }

    [HarmonyPatch(typeof(KnowledgeSystem), nameof(KnowledgeSystem.UnlockAlchemyFormula))]
    internal static class SyncUnlockAlchemyFormula
    {
        static void Prefix(KnowledgeSystem __instance, string id, out bool __state)
            => __state = !__instance.unlockedAlchemyFormulas.Contains(id);
        static void Postfix(string id, bool __state)
        {
            if (__state) KnowledgeSync.OnLearned(KnowledgeSync.Kind.AlchemyFormula, id);
        }
    }
}
