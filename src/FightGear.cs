using System;
using System.Collections.Generic;
using HarmonyLib;
using LazyBearTechnology;

namespace GK2Coop
{
    /// <summary>
    /// For the fight. Valthir walks onto the final floor with his own gear (armor_1, nola),
    /// not the intro's (armor_0, sword_0) - yet when we joined he gave it to us anyway.
    /// If we refuse it, we have nothing to fight with. So: put on our own if we have any,
    /// and take the starter gear only when we really have none (old saves, guests).
    /// </summary>
    internal static class FightGear
    {
        private const string StarterArmor = "armor_0";  // gold armor
        private const string StarterSword = "sword_0";  // the Rusted Sword

        private static bool Equipped(PlayerData data, ItemType type)
        {
            Item worn = data.toolBeltInventory.Data.GetItemByType(type);
            // A slot can hold a placeholder whose id is "empty"; that counts as nothing equipped.
            return worn != null && !worn.IsEmpty && worn.id != "empty";
        }

        /// <summary>A piece of that kind that is already on us, bag or belt alike.</summary>
        private static Item Carried(PlayerData data, ItemType type)
        {
            return StarterTools.FindIn(data.inventory?.Data, type, 0);
        }

        /// <summary>
        /// Putting OUR piece on = from the belt bag to the belt. Nothing is ADDED here, so a
        /// piece we already carry is never given twice: we have it -> it goes onto the belt (or
        /// does what the game does with a duplicate), we don't -> the intro's own piece is added.
        /// </summary>
        private static void EquipFromBag(PlayerData data, Item item)
        {
            // The item leaves the bag before it goes onto the belt, so for a moment it is in
            // neither and is never in both.
            data.inventory.RemoveItemFromInventoryByUID(item, -1);
            data.toolBeltInventory.AddItemToInventory(item, null, false);
        }

        /// <summary>
        /// Puts our own armor on (if we have any - else the intro's one) and, when the
        /// caller wants one, a weapon. Returns what we end up with, for the popup.
        /// Only a joined client gets here.
        /// </summary>
        public static string EnsureOwn(PlayerController controller, bool withSword)
        {
            // Hosts and missing player data get an empty string back, the same as when nothing was
            // given.
            if (CoopSession.Role != CoopRole.Client || controller?.PlayerData == null) return "";

            PlayerData data = controller.PlayerData;
            var got = new List<string>();
            var fresh = new List<Item>();
            try
            {
                if (!Equipped(data, ItemType.Armor))
                {
                    Item armor = Carried(data, ItemType.Armor);
                    if (armor != null)
                    {
                        EquipFromBag(data, armor);
                        CoopLog.Info("Put on our own armor from the bag (" + armor.id + ").");
                    }
                    else
                    {
                        // Only reached when no armor is worn and none is carried, so a player
                        // never gets a duplicate.
                        Item fallback = new Item(StarterArmor, 1);  // the intro's armor - only real fallback
                        data.EquipItem(fallback);
                        fresh.Add(fallback);
                        got.Add("armor");
                        CoopLog.Info("We had no armor of our own: got the intro's (" + StarterArmor + ").");
                    }
                }

                // Either sword kind counts as a weapon; checking only one would hand a starter
                // sword to someone already holding the other kind.
                if (withSword && !Equipped(data, ItemType.Sword) && !Equipped(data, ItemType.Sword_1))
                {
                    // Sword is looked up before Sword_1, so when both are carried the Sword piece
                    // is the one put on.
                    Item weapon = Carried(data, ItemType.Sword) ?? Carried(data, ItemType.Sword_1);
                    if (weapon != null)
                    {
                        EquipFromBag(data, weapon);
                        CoopLog.Info("Equipped our own weapon from the bag (" + weapon.id + ").");
                    }
                    else
                    {
                        Item fallback = new Item(StarterSword, 1);
                        data.EquipItem(fallback);
                        fresh.Add(fallback);
                        got.Add("a sword");
                        CoopLog.Info("We had no weapon of our own: got the intro's sword (" + StarterSword + ").");
                    }
                }
            }
            catch (Exception e) { CoopLog.Error("Getting our own fight gear failed", e); }

            // Whatever was newly given is shown as a pickup popup.
            TutorialSync.ShowPickup(fresh);
            // Gives "", "armor", "a sword" or "armor and a sword".
            return string.Join(" and ", got);
        }

        /// <summary>
        /// The GAME equips on scene load from the saved WeaponItem - DEFAULT (empty)
        /// when we came in with OUR sword (or none): attacking then breaks
        /// (CanDetermineHit on null) and the Host's weapon on us is gone too.
        /// So we draw right on the spot: our own state, right where you receive us.
        /// </summary>
        public static bool DrawWeapon(PlayerController controller)
        {
            Item sword = controller.Sword;
            Item bow = controller.Bow;
            // The sword wins over the bow; a placeholder with id "empty" counts as no weapon.
            ItemDef weapon = sword != null && sword.id != "empty" ? sword.Definition
                             : bow != null && bow.id != "empty" ? bow.Definition : null;
            // Returns false without equipping, because an empty definition would break attacking.
            if (weapon == null)
            {
                CoopRunner.Think("I have no sword or bow equipped: I can't fight.");
                CoopLog.Warn("No weapon equipped: not drawing one (an empty one breaks attacking).");
                return false;
            }
            controller.AttackComponent.EquipWeapon(weapon);
            return true;
        }
    }
}
