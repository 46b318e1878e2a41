/*
 * Harmony patches that hook the game's item, widget, fight-controller, HP, projectile, audio,
 * attack and stamina methods and pass each event on to CombatSync. Through them, fight events on
 * the host reach partners, and a partner's own hits, bars and stamina suit a shared fight. Most
 * bodies catch and log exceptions so the co-op code can't break the patched method. A prefix
 * returning false makes Harmony skip the original. Prefix and postfix pairs hand data over through
 * __state: the HP before damage, a spit's earlier position, or whether a zombie's target was
 * alive. One static flag, set by animation prefixes and reset by a finalizer, is read by the
 * stamina prefixes while those calls run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LazyBearTechnology;
using UnityEngine;

namespace GK2Coop;

[HarmonyPatch(typeof(ItemDef), nameof(ItemDef.CanBeUsed), MethodType.Getter)]
internal static class PartnerBattlePotions
{
    /// <summary>
    /// Postfix on the CanBeUsed getter. It can only turn a false result into true, and only for
    /// battle potions while CombatSync.PotionsUsable holds: the client is in the host's fight area
    /// and not knocked out. Every other item keeps the game's answer.
    /// </summary>
    private static void Postfix(ItemDef __instance, ref bool __result)
    {
        if (__instance.isBattlePotion && CombatSync.PotionsUsable)
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(Wgo), nameof(Wgo.GetWidgetData))]
internal static class FightersKeepFightBars
{
    /// <summary>
    /// Swaps the object's HP bar widget for a simple fight bar. This is done for an active
    /// combatant, or for any known fighter while a fight runs in our scene, so fighters show bars
    /// on machines where the game doesn't run the fight.
    /// </summary>
    private static void Postfix(Wgo __instance, List<LazyWidgetDataBase> __result)
    {
        try
        {
            // Matches the exact type rather than using is, so subclasses of HpBarWidgetData are
            // left alone. A null list gives -1, which leads to the early return.
            var index = __result?.FindIndex(w => w != null && w.GetType() == typeof(HpBarWidgetData)) ?? -1;
            // The fighter test needs both a fight in our scene (as host or as partner) and the
            // object's Id in the balance data's fighter cache. A null cache counts as not a
            // fighter.
            if (index < 0 || (!__instance.IsActiveCombatant &&
                              !(CombatSync.FightInOurArea && GameBalance.Me?.fighterWgoIdsCache?.Contains(__instance.Id) == true)))
            {
                return;
            }

            // Every team other than Enemy gets the friend sprite.
            var type = __instance.TeamType == LazyConsts.Fighting.TeamType.Enemy
                ? HpBarSimpleWidgetData.SpriteType.Enemy
                : HpBarSimpleWidgetData.SpriteType.Friend;
            // The default bar is 30 by 5. A HpWidgetDataCustomParameters component on the main
            // part may override either size on its own.
            var width = 30f;
            var height = 5f;
            if (__instance.MainWgoPart != null &&
                __instance.MainWgoPart.TryGetComponent<HpWidgetDataCustomParameters>(out var custom))
            {
                var w = 0f;
                var h = 0f;
                // The Get...IfHasSet call reports whether a custom value exists and writes it into
                // the ref. w and h are used only when it returns true, so their initial 0 never
                // reaches the bar.
                width = custom.GetCustomWidthIfHasSet(ref w) ? w : width;
                height = custom.GetCustomHeightIfHasSet(ref h) ? h : height;
            }

            // The entry is replaced at the same index, so the other widgets keep their order.
            __result[index] = new HpBarSimpleWidgetData(__instance.Data.HpComponent, width, height, type);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Giving a fighter its fight bar failed: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(PlayerView), nameof(PlayerView.BubbleDrawableWidgets), MethodType.Getter)]
internal static class PartnerFightBars
{
    // Our own fight bars, while any fight involves us.
    private static void Postfix(PlayerView __instance, ref List<LazyWidgetDataBase> __result)
    {
        try
        {
            // InHostFight is true only for an armed client. The view check is needed because
            // partners' avatars are PlayerViews too, and only our own view should gain our bars.
            if (!CombatSync.InHostFight || __result == null ||
                __instance != MainGame.PlayerController?.View)
            {
                return;
            }

            var hpComponent = MainGame.PlayerData?.hpComponent;
            // Player's HP bar.
            if (hpComponent != null && !__result.Any(w => w is HpBarPlayerWidgetData))
            {
                // The bars are added only when no widget of their type is present, so a list that
                // already holds one doesn't get a second.
                __result.Add(new HpBarPlayerWidgetData(hpComponent, -1f, -1f));
            }

            if (!__result.Any(w => w is StaminaBarPlayerWidgetData))
            {
                __result.Add(new StaminaBarPlayerWidgetData());
            }
        }
        catch (Exception e)
        {
            CoopLog.Debug("Showing our fight bars failed: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(FightingGameController), nameof(FightingGameController.SetFightState))]
internal static class MirrorFightState
{
    /// <summary>
    /// The hook runs on every role. OnHostFightState returns at once on a non-host, so on clients
    /// this only costs the call.
    /// </summary>
    private static void Postfix(FightingGameController __instance, FightState newState)
    {
        try
        {
            CombatSync.OnHostFightState(__instance, newState);
        }
        catch (Exception e)
        {
            CoopLog.Error("Mirroring the fight state failed", e);
        }
    }
}

[HarmonyPatch(typeof(FightingGameController), nameof(FightingGameController.Stop))]
internal static class PartnersLeaveFightTargets
{
    /// <summary>
    /// Runs before FightingGameController.Stop on every role. On a client, and on a host with no
    /// partner registered, UnregisterPartners returns without doing anything.
    /// </summary>
    private static void Prefix()
    {
        CombatSync.UnregisterPartners("fight stopping");
    }
}

[HarmonyPatch(typeof(HPComponent), nameof(HPComponent.ApplyDamage))]
internal static class RelayPartnerDamage
{
    /// <summary>
    /// Records the HP before damage for the postfix. ApplyDamage is skipped when TakeLethalHit
    /// takes the hit over, which only happens for our own player's HP in the host's fight area.
    /// </summary>
    private static bool Prefix(HPComponent __instance, int damage, out int __state)
    {
        __state = __instance.Hp;
        return !CombatSync.TakeLethalHit(__instance, damage);
    }

    private static void Postfix(HPComponent __instance, int __state)
    {
        // Harmony runs this even when the prefix skipped ApplyDamage. OnHpDamaged compares the HP
        // with the recorded value and acts only on a partner's avatar on the host. For example, 40
        // before and 25 after sends a 15 hit to that partner.
        CombatSync.OnHpDamaged(__instance, __state);
    }
}

[HarmonyPatch(typeof(SpitProjectile), "LateUpdate")]
internal static class SpitHitsPartners
{
    /// <summary>
    /// A null state means "no check": not hosting, no partner registered, no previous position yet,
    /// or the spit already hit.
    /// </summary>
    private static void Prefix(SpitProjectile __instance, out Vector3? __state)
    {
        __state = CombatSync.SpitStart(__instance);
    }

    private static void Postfix(SpitProjectile __instance, Vector3? __state)
    {
        if (!__state.HasValue)
        {
            return;
        }

        try
        {
            // The spit's movement this frame runs from the position before LateUpdate to its new
            // previous position. CheckSpit tests that segment against partners' avatars.
            CombatSync.CheckSpit(__instance, __state.Value);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Checking spit against partners failed: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(LazyBearTechnology.LazyAudio), nameof(LazyBearTechnology.LazyAudio.PlayAndForget), typeof(string))]
internal static class FightJinglesToPartners
{
    /// <summary>
    /// Only the PlayAndForget(string) overload is patched. On a client the role check drops the
    /// call, so the jingles a client plays for the host's messages are not echoed back.
    /// </summary>
    private static void Postfix(string id)
    {
        if (CoopSession.Role == CoopRole.Host)
        {
            CombatSync.OnHostJingle(id);
        }
    }
}

[HarmonyPatch(typeof(AttackComponent), nameof(AttackComponent.HandleHit))]
internal static class PartnerHitsGoToHost
{
    /// <summary>
    /// Runs after HandleHit, and also when the prefix skipped it. AfterHostHit returns on clients,
    /// so only the host forwards hit effects.
    /// </summary>
    private static void Postfix(ICombatEntity target, AttackContext attackContext)
    {
        try
        {
            CombatSync.AfterHostHit(target, attackContext);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Sending a hit's effect failed: " + e.Message);
        }
    }

    private static bool Prefix(AttackComponent __instance, ICombatEntity target, AttackContext attackContext)
    {
        try
        {
            // On a client in the host's world, this returns false and the game's HandleHit is
            // skipped: the hit goes to the host instead of being applied here.
            return CombatSync.OnLocalAttackHit(__instance, target, attackContext);
        }
        catch (Exception e)
        {
            CoopLog.Error("Forwarding our hit failed", e);
            // If forwarding throws, the game handles the hit itself rather than losing it.
            return true;
        }
    }
}

[HarmonyPatch(typeof(ZombieMeleeAttackCommand), "HandleAttackHit")]
internal static class ZombieHitsToPartners
{
    private static void Prefix(ZombieMeleeAttackCommand __instance, out bool __state)
    {
        // Checked before the hit lands. The Unity object test also rejects a destroyed target, and
        // the HP test skips targets already at 0, so only hits on a live target are forwarded.
        __state = __instance.TargetEntity is UnityEngine.Object obj && obj != null &&
                  __instance.TargetEntity.CombatEntityHpComponent.Hp > 0;
    }

    /// <summary>
    /// ___damage is the command's private damage field, read after the hit.
    /// </summary>
    private static void Postfix(ZombieMeleeAttackCommand __instance, int ___damage, bool __state)
    {
        if (!__state || ___damage == 0)
        {
            return;
        }

        try
        {
            CombatSync.AfterZombieHit(__instance.TargetEntity);
        }
        catch (Exception e)
        {
            CoopLog.Debug("Sending a zombie's hit failed: " + e.Message);
        }
    }
}

// Swings animated for other players' views neither spend our stamina nor delay its regeneration.
[HarmonyPatch]
internal static class OthersSwingsSpendNoStamina
{
    /// <summary>
    /// True only inside one of the patched animation calls, when it runs for another player's view
    /// during a co-op session. The two stamina prefixes below read it while that call runs.
    /// </summary>
    public static bool OthersAnimation;

    /// <summary>
    /// Patches four PlayerAnimation methods with the same prefix and finalizer.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var name in new[] { nameof(PlayerAnimation.OnSwordAttack), nameof(PlayerAnimation.OnSpearAttack),
                     nameof(PlayerAnimation.OnBowAimStart), nameof(PlayerAnimation.OnBowAimShot) })
        {
            yield return AccessTools.Method(typeof(PlayerAnimation), name);
        }
    }

    private static void Prefix(PlayerAnimation __instance)
    {
        // Outside a session (Role None), the flag stays false, so our stamina works as in single
        // play. It is also false when the view is ours.
        OthersAnimation = CoopSession.Role != CoopRole.None &&
                          __instance != MainGame.PlayerController?.View?.PlayerAnimation;
    }

    // Exceptions propagate, so the flag must reset here too.
    private static Exception Finalizer(Exception __exception)
    {
        // Runs after every patched call, whether or not it threw, so no later stamina call sees a
        // stale true. Returning __exception passes it on unchanged.
        OthersAnimation = false;
        return __exception;
    }
}

[HarmonyPatch(typeof(StaminaSystem), nameof(StaminaSystem.ConsumeStamina))]
internal static class StaminaOnlyForOwnSwings
{
    private static bool Prefix()
    {
        // Returning false skips ConsumeStamina while another player's swing is being animated.
        return !OthersSwingsSpendNoStamina.OthersAnimation;
    }
}

[HarmonyPatch(typeof(StaminaSystem), nameof(StaminaSystem.BeginRegenerationDelayIfSuspended))]
internal static class StaminaRefillOnlyForOwnSwings
{
    private static bool Prefix()
    {
        // Skips the regeneration delay for the same swings, so our stamina refill isn't held back
        // by them.
        return !OthersSwingsSpendNoStamina.OthersAnimation;
    }
}
