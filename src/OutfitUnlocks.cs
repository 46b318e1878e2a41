/*
 * Every two unscaled seconds, reads the byte-encoded outfits of the remote players and merges
 * their part and colour unlocks into the local PlayerData's customization. Tick is the entry
 * point: it checks the session state and the timer, then for each remote calls Read, which
 * deserializes and caches per client id, then Merge, which filters ids, adds unlocks and collects
 * the gained bodies for Announce. The timer and Read's cache are static state shared by every
 * pass, and Reset clears both so every outfit is read again on the next Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>
    /// Unlocks: the outfit parts and colours the other players have unlocked
    /// are unlocked for the local player too.
    /// 
    /// Every <see cref="Interval"/> seconds, while in a session, each remote
    /// player's outfit is read and merged into the local save's unlocks.
    /// Every newly gained body is announced with the game's own notice.
    /// </summary>
    static class OutfitUnlocks
    {
        /// <summary>
        /// Unscaled seconds, so a paused game or a changed time scale doesn't stretch the gap
        /// between passes.
        /// </summary>
        const float Interval = 2f;

        /// <summary>
        /// Unscaled time before which Tick does nothing; zero lets the next Tick run at once.
        /// </summary>
        static float nextCheck;

        /// <summary>Each remote player's outfit, with the bytes it was read
        /// from: it is only read again when those bytes change.</summary>
        static readonly Dictionary<ulong, KeyValuePair<byte[], PlayerCustomizationData>> read
            = new Dictionary<ulong, KeyValuePair<byte[], PlayerCustomizationData>>();
        public static void Tick()
        {
            // No pass outside a session or a game, nor for a client that hasn't entered the world
            // yet.
            if (CoopSession.Role == CoopRole.None || !CoopSession.IsInGame
                || (CoopSession.Role == CoopRole.Client && !CoopSession.ClientInWorld)) return;
            if (Time.unscaledTime < nextCheck) return;
            // Set before any work, so even a pass that returns early waits a full Interval: a Tick
            // at 10.3 s runs, and the next pass runs at 12.3 s or later.
            nextCheck = Time.unscaledTime + Interval;

            PlayerData data = MainGame.PlayerData;
            PlayerCustomizationData mine = data?.customization;
            PlayerColorCustomizationData colors =
                MainGame.PlayerController != null
                    ? MainGame.PlayerController.CharacterCustomizationData
                    : null;
            // Both are needed: parts merge into mine, and colour names are resolved and unlocked
            // against colors.
            if (mine == null || colors == null) return;

            // Remote players only: theirs are the unlocks we may lack.
            foreach (RemotePlayer remote in PlayerSync.Remotes.ToList())
            {
                PlayerCustomizationData theirs = Read(remote);
                if (theirs == null) continue;

                List<string> gained = new List<string>();
                // Merge writes the new unlocks straight into the local save's customization and
                // returns how many it added.
                int added = Merge(mine, theirs, colors, gained);
                if (added > 0)
                {
                    // An empty gained list with added above zero means only colours were added.
                    CoopLog.Info($"Outfits {remote.Label} has unlocked are ours to pick too now: {added} added"
                        + (gained.Count > 0 ? $" (clothes {string.Join(", ", gained)})." : " (colors)."));
                    Announce(gained);
                }
            }
        }

        /// <summary>Forgets the outfits read so far and checks again on the
        /// next tick.</summary>
        public static void Reset()
        {
            read.Clear();
            // Zero is below any unscaled time, so the next Tick runs its pass at once.
            nextCheck = 0f;
        }

        /// <summary>Shows the game's own unlock notice for each gained body,
        /// with the item it would use ("hero_clothes_&lt;skin&gt;"); bodies
        /// without such an item are not announced.</summary>
        static void Announce(List<string> bodies)
        {
            foreach (string b in bodies)
            {
                // For example, body "bdy_12" gives item "hero_clothes_12".
                string item = "hero_clothes_" + SkinOf(b);
                if (GameBalance.Me?.itemDefs == null
                    || !GameBalance.Me.itemDefs.Any(d => d != null && d.id == item))
                    continue;
                // A failure raised while showing one notice is logged, and the loop goes on to the
                // next body.
                try { PlayerCustomizationData.OnCustomizationUnlocked?.Invoke(new Item(item, 1)); }
                catch (Exception e) { CoopLog.Debug($"Couldn't show the notice for {item}: {e.Message}"); }
            }
        }

        /// <summary>The shape of an outfit part's id: its prefix and its skin
        /// number.</summary>
        static readonly Regex PartId = new Regex(@"^(hrs|brd|bdy|arm|hed)_[0-9]{1,6}$");

        /// <summary>A remote player's outfit (null when there is none or it
        /// can't be read), cached per player until the bytes change.</summary>
        static PlayerCustomizationData Read(RemotePlayer remote)
        {
            byte[] bytes = remote?.Customization;
            if (bytes == null) return null;
            // Arrays are compared by reference: the same array returns the cached outfit, while a
            // new array is deserialized again even if its content is equal.
            if (read.TryGetValue(remote.ClientId, out var cached) && cached.Key == bytes)
                return cached.Value;

            PlayerCustomizationData data = null;
            try { data = SafeOdin.Deserialize<PlayerCustomizationData>(bytes); }
            catch (Exception e) { CoopLog.Debug($"Couldn't read {remote.Label}'s outfit for its unlocks: {e.Message}"); }

            // A failed read is cached as null too, so the same bytes aren't tried again on every
            // pass.
            read[remote.ClientId] = new KeyValuePair<byte[], PlayerCustomizationData>(bytes, data);
            return data;
        }


        /// <summary>Merges another player's unlocked parts and colours into
        /// our own, skipping what we already have, ids that aren't parts of
        /// their type and the <see cref="FreeSkinId"/> skin. Every body gained
        /// goes to gainedBodies. Returns how many unlocks were added.</summary>
        public static int Merge(PlayerCustomizationData own, PlayerCustomizationData other,
            PlayerColorCustomizationData colors, List<string> gainedBodies)
        {
            int added = 0;

            if (other.unlockedCustomizationPartsData != null)
                foreach (UnlockedCustomizationPartData theirs in other.unlockedCustomizationPartsData)
                {
                    if (theirs?.unlockedIds == null) continue;
                    // At most MostPerList ids per list. Ids whose skin is FreeSkinId are skipped;
                    // any other id must be missing here and match its list's type before
                    // UnlockCustomizationPart is called, and it counts only when that returns
                    // true.
                    foreach (string id in theirs.unlockedIds.Take(MostPerList).ToList())
                        if (!string.IsNullOrEmpty(id) && SkinOf(id) == FreeSkinId) continue;
                        else if (!own.GetUnlockedPartIds(theirs.type).Contains(id)
                            && IsPart(id, theirs.type) && own.UnlockCustomizationPart(id, theirs.type))
                        {
                            added++;
                            // Only bodies are collected, as Announce shows notices for bodies
                            // alone.
                            if (theirs.type == CustomizablePartType.Body) gainedBodies?.Add(id);
                        }
                }

            // Colours: by their palette names.
            if (other.unlockedColorCustomizationData != null)
                foreach (UnlockedColorCustomizationData theirs in other.unlockedColorCustomizationData)
                    if (theirs != null && theirs.partSkinId != FreeSkinId)
                        foreach (string name in NamesOf(theirs, colors).Take(MostPerList))
                            if (!own.GetUnlockedColorNames(theirs.type, theirs.partSkinId).Contains(name)
                                && own.UnlockCustomizationColor(theirs.type, name, theirs.partSkinId, colors))
                                added++;

            // Both kinds count: each part and each colour name adds one, and a colour counts only
            // when UnlockCustomizationColor returns true for a name not yet unlocked for that type
            // and skin.
            return added;
        }

        /// <summary>The names of an entry's unlocked colours: those it names,
        /// then those its indices point to in the skin's palette.</summary>
        static List<string> NamesOf(UnlockedColorCustomizationData entry, PlayerColorCustomizationData colors)
        {
            // Names from unlockedNames come first in their order; palette names are appended only
            // when not already listed.
            var names = new List<string>();

            if (entry.unlockedNames != null)
                names.AddRange(entry.unlockedNames.Where(n => !string.IsNullOrEmpty(n)));

            // Indices need the palette of the element of the entry's type and its skin; without
            // one, only the named colours are returned.
            if (entry.unlockedIndices != null && entry.unlockedIndices.Count > 0
                && colors?.customizationElements != null)
            {
                PlayerColorCustomizationSkinElementData skin = colors.customizationElements
                    .Find(e => e != null && e.playerColorCustomizationType == entry.type)
                    ?.GetSkinElement(entry.partSkinId);
                if (skin != null)
                    foreach (int index in entry.unlockedIndices)
                    {
                        // Indices outside the palette are dropped. Example: names ["red"], indices
                        // [0, 5] and a palette of 3 whose index 0 is "red" give ["red"].
                        string name = index >= 0 && index < skin.PaletteCount ? skin.GetPaletteName(index) : null;
                        if (!string.IsNullOrEmpty(name) && !names.Contains(name)) names.Add(name);
                    }
            }

            return names;
        }

        /// <summary>The skin number at the end of a part's id, or -1.</summary>
        public static int SkinOf(string id)
        {
            // Examples: "bdy_12" gives 12; null, "bdy" or "bdy_x" give -1.
            int cut = id?.LastIndexOf('_') ?? -1;
            return cut >= 0 && int.TryParse(id.Substring(cut + 1), out int skin) ? skin : -1;
        }

        /// <summary>The skin whose parts and colours are never merged.</summary>
        const int FreeSkinId = 9007;

        /// <summary>
        /// Cap on the ids or colour names taken from each of another player's lists, bounding the
        /// work of one pass.
        /// </summary>
        const int MostPerList = 400;

        /// <summary>Whether the id is a part of the given type, by its
        /// prefix.</summary>
        static bool IsPart(string id, CustomizablePartType type)
        {
            // A null id is matched as an empty one and fails, so it is never a part.
            Match match = PartId.Match(id ?? "");
            if (!match.Success) return false;
            // Each type has one prefix: "brd_3" is a Beard but not a Body, and any type not listed
            // here must use "hed".
            switch (type)
            {
                case CustomizablePartType.Head: return match.Groups[1].Value == "hrs";
                case CustomizablePartType.Beard: return match.Groups[1].Value == "brd";
                case CustomizablePartType.Body: return match.Groups[1].Value == "bdy";
                case CustomizablePartType.Hands: return match.Groups[1].Value == "arm";
                default: return match.Groups[1].Value == "hed";
            }
        }
    }
}
