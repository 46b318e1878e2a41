using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop
{
    /// <summary>Partners can drink battle potions while the fight allows it.</summary>
    [HarmonyPatch(typeof(ItemDef), nameof(ItemDef.CanBeUsed), MethodType.Getter)]
    static class PartnerBattlePotions
    {
        /// <summary>
        /// Only ever turns usability on: the game's own result still stands for other items and
        /// outside fights where potions are allowed.
        /// </summary>
        static void Postfix(ItemDef __instance, ref bool __result)
        {
            if (__instance.isBattlePotion && CombatSync.PotionsUsable) __result = true;
        }
    }

    /// <summary>During the host's fight our own health/stamina bars are shown too.</summary>
    [HarmonyPatch(typeof(PlayerView), "BubbleDrawableWidgets", MethodType.Getter)]
    static class PartnerFightBars
    {
        static void Postfix(PlayerView __instance, ref List<LazyWidgetDataBase> __result)
        {
            try
            {
                // Only our own view gets the extra bars, and only while in the host's fight; each
                // bar is added once even if the getter runs again.
                if (!CombatSync.InHostFight || __result == null || __instance != MainGame.PlayerController?.View) return;
                var hp = MainGame.PlayerData?.hpComponent;
                if (hp != null && !__result.Any(w => w is HpBarPlayerWidgetData))
                    __result.Add(new HpBarPlayerWidgetData(hp));
                if (!__result.Any(w => w is StaminaBarPlayerWidgetData))
                    __result.Add(new StaminaBarPlayerWidgetData());
            }
            catch (System.Exception ex) { CoopLog.Debug("Showing our fight bars failed: " + ex.Message); }
        }
    }

    /// <summary>Mirror the host's fight state changes to partners.</summary>
    [HarmonyPatch(typeof(FightingGameController), nameof(FightingGameController.SetFightState))]
    static class MirrorFightState
    {
        static void Postfix(FightingGameController __instance, FightState newState)
        {
            try { CombatSync.OnHostFightState(__instance, newState); }
            catch (System.Exception ex) { CoopLog.Error("Mirroring the fight state failed", ex); }
        }
    }

    [HarmonyPatch(typeof(FightingGameController), nameof(FightingGameController.Stop))]
    static class PartnersLeaveFightTargets
    {
        /// <summary>
        /// Runs before Stop so partners are removed as targets while the fight's state is still
        /// intact.
        /// </summary>
        static void Prefix() => CombatSync.UnregisterPartners("fight stopping");
    }

    /// <summary>Damage on an HP component: a lethal hit may be taken over by
    /// <see cref="CombatSync.TakeLethalHit"/>, and the change in HP is reported afterwards.</summary>
    [HarmonyPatch(typeof(HPComponent), nameof(HPComponent.ApplyDamage))]
    static class RelayPartnerDamage
    {
        /// <summary>
        /// The HP before the hit is kept for the postfix to compare against. Returning false skips
        /// the game's damage when the lethal hit was taken over; the postfix still runs and reports
        /// the difference.
        /// </summary>
        static bool Prefix(HPComponent __instance, int damage, out int __state)
        {
            __state = __instance.Hp;
            return !CombatSync.TakeLethalHit(__instance, damage);
        }
        static void Postfix(HPComponent __instance, int __state) => CombatSync.OnHpDamaged(__instance, __state);
    }

    /// <summary>Spit is checked against partners as well (<see cref="CombatSync.CheckSpit"/>).</summary>
    [HarmonyPatch(typeof(SpitProjectile), "LateUpdate")]
    static class SpitHitsPartners
    {
        static void Prefix(SpitProjectile __instance, out Vector3? __state)
            => __state = CombatSync.SpitStart(__instance);

        static void Postfix(SpitProjectile __instance, Vector3? __state)
        {
            if (!__state.HasValue) return;
            try { CombatSync.CheckSpit(__instance, __state.Value); }
            catch (System.Exception ex) { CoopLog.Debug("Checking spit against partners failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(LazyAudio), nameof(LazyAudio.PlayAndForget), typeof(string))]
    static class FightJinglesToPartners
    {
        static void Postfix(string id)
        {
            // Only the host relays jingles; partners hear them from the host and never send them
            // back.
            if (CoopSession.Role == CoopRole.Host) CombatSync.OnHostJingle(id);
        }
    }

    /// <summary>A local hit may be forwarded to the host instead of being applied here; after a
    /// hit is applied, its effect is passed on.</summary>
    [HarmonyPatch(typeof(AttackComponent), nameof(AttackComponent.HandleHit))]
    static class PartnerHitsGoToHost
    {
        /// <summary>
        /// Runs whether or not the prefix let the original run, so the hit's effect is passed on
        /// only when the original applied it.
        /// </summary>
        static void Postfix(ICombatEntity target, AttackContext attackContext)
        {
            try { CombatSync.AfterHostHit(target, attackContext); }
            catch (System.Exception ex) { CoopLog.Debug("Sending a hit's effect failed: " + ex.Message); }
        }

        /// <summary>
        /// False skips the game's own handling of the hit. If forwarding throws, the hit is applied
        /// here as usual rather than lost.
        /// </summary>
        static bool Prefix(AttackComponent __instance, ICombatEntity target, AttackContext attackContext)
        {
            try { return CombatSync.OnLocalAttackHit(__instance, target, attackContext); }
            catch (System.Exception ex) { CoopLog.Error("Forwarding our hit failed", ex); return true; }
        }
    }

    /// <summary>A zombie's melee hit on a living target is passed on after it lands.</summary>
    [HarmonyPatch(typeof(ZombieMeleeAttackCommand), nameof(ZombieMeleeAttackCommand.HandleAttackHit))]
    static class ZombieHitsToPartners
    {
        /// <summary>
        /// Records before the hit whether the target was alive, so a killing blow still counts but
        /// a hit on an already dead or destroyed target does not.
        /// </summary>
        static void Prefix(ZombieMeleeAttackCommand __instance, out bool __state)
        {
            var unity = __instance.TargetEntity as UnityEngine.Object;
            // The cast to UnityEngine.Object makes this use Unity's overloaded comparison, which
            // also treats destroyed objects as null.
            __state = unity != null && unity != null && __instance.TargetEntity.CombatEntityHpComponent.Hp > 0;
        }

        static void Postfix(ZombieMeleeAttackCommand __instance, int ___damage, bool __state)
        {
            // A zero-damage hit passes nothing on.
            if (!__state || ___damage == 0) return;
            try { CombatSync.AfterZombieHit(__instance.TargetEntity); }
            catch (System.Exception ex) { CoopLog.Debug("Sending a zombie's hit failed: " + ex.Message); }
        }
    }

    /// <summary>Attack animations of other players' bodies must not spend our stamina.</summary>
    [HarmonyPatch]
    static class OthersSwingsSpendNoStamina
    {
        public static bool OthersAnimation;
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "OnSwordAttack", "OnSpearAttack", "OnBowAimStart", "OnBowAimShot" })
                yield return AccessTools.Method(typeof(PlayerAnimation), name);
        }
        /// <summary>
        /// Set for every swing and cleared by the finalizer, so the flag only holds during another
        /// player's animation. With no session, no swing counts as someone else's.
        /// </summary>
        static void Prefix(PlayerAnimation __instance)
            => OthersAnimation = CoopSession.Role != CoopRole.Single
                && __instance != MainGame.PlayerController?.View?.PlayerAnimation;
        // Cleared even when an animation throws: a stuck flag would block stamina use
        // and regeneration everywhere.
        static System.Exception Finalizer(System.Exception __exception)
        {
            OthersAnimation = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(StaminaSystem), nameof(StaminaSystem.ConsumeStamina))]
    static class StaminaOnlyForOwnSwings
    {
        /// <summary>
        /// Skips spending while another player's body swings; our own swings spend as usual.
        /// </summary>
        static bool Prefix() => !OthersSwingsSpendNoStamina.OthersAnimation;
    }

    [HarmonyPatch(typeof(StaminaSystem), nameof(StaminaSystem.BeginRegenerationDelayIfSuspended))]
    static class StaminaRefillOnlyForOwnSwings
    {
        /// <summary>
        /// The regeneration delay is skipped in the same cases, so another player's swing never
        /// pauses our refill.
        /// </summary>
        static bool Prefix() => !OthersSwingsSpendNoStamina.OthersAnimation;
    }
}
