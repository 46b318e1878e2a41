// Stand-in of the game's own assembly (not the real game): combat — hit points, attacks, weapons, damage
// effects, fighting agents and their groups, scripted attack emulation, world effects.
using System;
using System.Collections.Generic;
using LazyBearTechnology;
using UnityEngine;

/// <summary>
/// Damage in this stub flows from AttackComponent.HandleHit, which takes the context's Damage minus
/// the target's ArmorValue, floored at zero (25 against armor 10 gives 15; a null context gives 0),
/// into HPComponent.ApplyDamage. ApplyDamage does nothing for an immune target or a non-positive
/// amount, floors hp at zero, and raises OnFirstDamageDealt before OnHpChanged only on the first
/// hit; RestoreFullHp clears that flag, so the next hit counts as first again.
/// ZombieMeleeAttackCommand.Strike applies its own damage with no armor step. WorldFX.Spawn only
/// records position and name in a static list, and the attack emulation components only count calls
/// and store loop settings, the bow invoking its callback at once.
/// </summary>
public interface ICombatEntity
{
    int ArmorValue { get; }
    HPComponent CombatEntityHpComponent { get; }
}

[Serializable]
public class HPComponent
{
    public int hp;
    public int maxHp;
    public bool wasDamagedAtLeastOnce;
    public bool isDeathDelayed;
    public bool IsImmuneToDamage;

    public event Action<HPComponent> OnHpChanged;
    public event Action OnFirstDamageDealt;
    public event Action OnFullHpRestored;

    public HPComponent() { }
    public HPComponent(int maxHp) { this.maxHp = maxHp; hp = maxHp; }

    public int Hp => hp;
    public int MaxHpValue => maxHp;
    public bool HasFullHp => hp >= maxHp;
    public bool WasDamagedAtLeastOnce => wasDamagedAtLeastOnce;

    public void ApplyDamage(int damage)
    {
        if (IsImmuneToDamage || damage <= 0) return;
        bool first = !wasDamagedAtLeastOnce;
        hp = Math.Max(0, hp - damage);
        wasDamagedAtLeastOnce = true;
        if (first) OnFirstDamageDealt?.Invoke();
        OnHpChanged?.Invoke(this);
    }

    public void RestoreFullHp()
    {
        hp = maxHp;
        wasDamagedAtLeastOnce = false;
        OnHpChanged?.Invoke(this);
        OnFullHpRestored?.Invoke();
    }

    public void SetCustomHpValue(int value, bool isMaxValue)
    {
        if (isMaxValue) { maxHp = value; hp = Math.Min(hp, maxHp); }
        else hp = Math.Min(value, maxHp);
    }
}

public class AttackContext
{
    public ICombatEntity attacker;
    public LazyConsts.Fighting.TeamType teamType;
    public ItemDef weaponDef;
    public Weapon weapon;
    public Vector3 origin;
    public Vector3 direction;
    public Vector3 hitPosition;
    public int Damage;
    public bool isCritical;
    public object source;
    public object extra;

    public AttackContext(ICombatEntity attacker, LazyConsts.Fighting.TeamType teamType, ItemDef weaponDef, Weapon weapon,
        Vector3 origin, Vector3 direction, Vector3 hitPosition, int damage, bool isCritical = false, object source = null, object extra = null)
    {
        this.attacker = attacker;
        this.teamType = teamType;
        this.weaponDef = weaponDef;
        this.weapon = weapon;
        this.origin = origin;
        this.direction = direction;
        this.hitPosition = hitPosition;
        Damage = damage;
        this.isCritical = isCritical;
        this.source = source;
        this.extra = extra;
    }
}

public class AttackComponent : MonoBehaviour
{
    public AnimationComponent animationComponent;
    public LazyConsts.Fighting.TeamType teamType;
    public ItemDef weapon;

    public bool IsRangedWeapon => weapon != null && (weapon.type == ItemType.Bow || weapon.type == ItemType.Spitter);

    public void EquipWeapon(ItemDef weaponDef) { weapon = weaponDef; }
    public void UnequipWeapon() { weapon = null; }

    public void HandleHit(ICombatEntity target, AttackContext attackContext)
    {
        target?.CombatEntityHpComponent?.ApplyDamage(attackContext != null ? Math.Max(0, attackContext.Damage - target.ArmorValue) : 0);
    }
}

public class Weapon : MonoBehaviour
{
}

public class DamageEffectSettings
{
    public string fxName;
    public bool spawnBloodPaddle;
    public bool spawnBonesDecals;
    public bool spawnGutsDecals;
}

namespace LazyBearTechnology
{
    public class DamageEffectComponent : MonoBehaviour
    {
        public DamageEffectSettings Settings;
        public int blinks;

        public static void TryPlayEffect(ICombatEntity target, AttackContext context)
        {
            var effect = (target as Component)?.GetComponentInChildren<DamageEffectComponent>(true);
            if (effect == null || effect.Settings == null) return;
            if (!string.IsNullOrEmpty(effect.Settings.fxName))
                WorldFX.Spawn(context != null ? context.hitPosition : effect.transform.position, effect.Settings.fxName);
            effect.PlayColorBlink(effect.Settings);
        }

        private void PlayColorBlink(DamageEffectSettings settings) { blinks++; }
    }
}

public static class WorldFX
{
    public static readonly List<(Vector3 position, string name)> Spawned = new List<(Vector3, string)>();

    public static void Spawn(Vector3 position, string name, Transform parent = null, Vector3 scale = default)
    {
        Spawned.Add((position, name));
    }
}

public class FightingAgent : MonoBehaviour
{
    private AttackComponent attackComponent;
    private bool isDyingNow;

    public Wgo Wgo;
    public bool IsValid = true;
    public List<string> deathEffects = new List<string>();
    public string customDeathEffectId = "";
    public DamageEffectComponent DamageEffectComponent;
    public MobCommandBase MobCommand { get; set; }

    public void StopCommandExecution(bool force) { MobCommand = null; }
}

public abstract class MobCommandBase
{
    public ICombatEntity TargetEntity;
}

namespace LazyBearTechnology
{
    public class ZombieMeleeAttackCommand : MobCommandBase
    {
        private int damage;

        public ZombieMeleeAttackCommand() { }
        public ZombieMeleeAttackCommand(int damage) { this.damage = damage; }

        private void HandleAttackHit() { TargetEntity?.CombatEntityHpComponent?.ApplyDamage(damage); }

        // The blow lands on the target.
        internal void Strike(ICombatEntity target)
        {
            TargetEntity = target;
            HandleAttackHit();
        }
    }

    public class AgentsGroupBehaviourController : MonoBehaviour
    {
        private List<PathCalculationData> pathCalculationDataList = new List<PathCalculationData>();

        public List<FightingAgent> Agents = new List<FightingAgent>();
    }

    public class PathCalculationData
    {
        private ICombatEntity entity;
        public bool isOutDated;
    }
}

public static class AgentsGroupFlagController
{
    public static readonly HashSet<Wgo> LockedFlags = new HashSet<Wgo>();

    public static void SetInteractionLocked(Wgo flag, bool locked)
    {
        if (flag == null) return;
        if (locked) LockedFlags.Add(flag); else LockedFlags.Remove(flag);
    }
}

public class NPCLifeSimulator : ICustomUpdatable
{
    public float simulatedTime;

    public void CustomUpdate(float deltaTime)
    {
        simulatedTime += deltaTime;
        NpcLife.Step(deltaTime);
    }
}

public class SwordAttackEmulationComponent : MonoBehaviour
{
    public AttackComponent attackComponent;
    public AnimationComponent animationComponent;
    public int attacks;
    public bool looping;
    public float loopDelay;

    public void Init(AttackComponent attack, AnimationComponent animation) { attackComponent = attack; animationComponent = animation; }
    public void PerformAttack() { attacks++; }
    public void StartLoop(float delay) { looping = true; loopDelay = delay; }
    public void StopLoop() { looping = false; }
}

public class BowAttackEmulationComponent : MonoBehaviour
{
    public AttackComponent attackComponent;
    public AnimationComponent animationComponent;
    public List<WgoData> targets = new List<WgoData>();
    public int attacks;
    public bool looping;
    public float loopDelay;

    public void Init(AttackComponent attack, AnimationComponent animation) { attackComponent = attack; animationComponent = animation; }
    public void SetTargets(List<WgoData> newTargets) { targets = newTargets ?? new List<WgoData>(); }
    public void PerformAttack(float delay, Action onDone) { attacks++; onDone?.Invoke(); }
    public void StartLoop(float delay) { looping = true; loopDelay = delay; }
    public void StopLoop() { looping = false; }
}
