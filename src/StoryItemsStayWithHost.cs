/*
 * A pickup prefix that can veto the player's pickup of a drop. A drop reserved for another player
 * is left. On a client in the world, story items are left, and so are intro items of a kind the
 * partner already carries. The player speaks a short line when this happens. If a check throws,
 * the pickup goes ahead.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace GK2Coop {
    // A dropped pickup that belongs to another player, or to the story, stays where it lies.
    [HarmonyPatch(typeof(PlayerData), "CollectDrop")]
    internal static class StoryItemsStayWithHost {
        private static float lastNotice;

        static bool Prefix(DropView dropView) {
            if (DropSync.ReservedForAnother(dropView?.Data)) return false;
            try {
                var item = dropView?.Data?.Item;
                if (CoopSession.Role == CoopRole.Client && CoopSession.ClientInWorld && TutorialSync.IsStoryItem(item)) {
                    // lastNotice is shared by both lines, so the story-item line also silences the
                    // already-have line for three seconds.
                    if (Time.unscaledTime - lastNotice > 3f) {
                        lastNotice = Time.unscaledTime;
                        CoopRunner.Think("That's for " + (PlayerSync.Host?.Label ?? "the host") + " to pick up (it's part of the story).");
                    }
                    return false;
                }
                if (TutorialSync.PartnerSkipsPickup(item)) {
                    if (Time.unscaledTime - lastNotice > 3f) {
                        lastNotice = Time.unscaledTime;
                        CoopRunner.Think("I already have one of these.");
                    }
                    return false;
                }
            } catch (Exception e) {
                CoopLog.Debug("Checking a pickup failed: " + e.Message);
            }
            return true;
        }
    }
}
