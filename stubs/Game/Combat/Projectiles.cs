// Stand-in of the game's own assembly (not the real game): projectiles — arrows and spit, their settings
// and the pool that hands them out and takes them back. An arrow flies on each frame and hits the first object with
// hit points of another team that it reaches (within HitMeters on the ground) through its shooter's attack
// (AttackComponent.HandleHit); past RangeMeters it is gone.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ProjectileStats : ScriptableObject
{
    public float speed = 10f;
}

public abstract class Projectile : MonoBehaviour
{
    protected bool wasHit;
    protected bool isSpawned;
    protected ProjectileStats stats;
    protected Vector3 direction;

    public void Launch(ProjectileStats stats, Vector3 position, Vector3 direction)
    {
        this.stats = stats;
        this.direction = direction;
        transform.position = position;
        wasHit = false;
        isSpawned = true;
        gameObject.SetActive(true);
    }

    protected void Despawn()
    {
        isSpawned = false;
        ProjectilePool.Return(this);
    }
}

public class ArrowProjectile : Projectile
{
    public const float HitMeters = 0.75f, RangeMeters = 20f;
    private AttackContext attackContext;

    public void Activate(AttackContext context) { attackContext = context; }

    private void Update()
    {
        if (!isSpawned || wasHit || attackContext == null) return;
        transform.position += direction * ((stats != null ? stats.speed : 0f) * Time.deltaTime);
        var here = transform.position;
        var target = FindObjectsOfType<Wgo>().FirstOrDefault(w => w.TeamType != attackContext.teamType && w.CombatEntityHpComponent?.Hp > 0
            && Vector2.Distance(new Vector2(w.transform.position.x, w.transform.position.z), new Vector2(here.x, here.z)) <= HitMeters);
        if (target != null) FinalizeHit(target, here);
        else if (Vector3.Distance(here, attackContext.origin) > RangeMeters) Despawn();
    }

    private void FinalizeHit(ICombatEntity target, Vector3 hitPoint)
    {
        wasHit = true;
        attackContext.hitPosition = hitPoint;
        (attackContext.attacker as Component)?.GetComponent<AttackComponent>()?.HandleHit(target, attackContext);
        Despawn();
    }
}

public class SpitProjectile : Projectile
{
    private AttackContext attackContext;
    private Vector3 previousPosition;
    private bool hasPreviousPosition;

    public void Activate(AttackContext context) { attackContext = context; hasPreviousPosition = false; }

    private void LateUpdate()
    {
        if (!isSpawned || wasHit) return;
        previousPosition = transform.position;
        hasPreviousPosition = true;
        transform.position = previousPosition + direction * ((stats != null ? stats.speed : 0f) * Time.deltaTime);
    }

    private void FinalizeHit(Collider hitCollider, ICombatEntity target, float damageMultiplier, Vector3 hitPoint)
    {
        wasHit = true;
        if (target != null && attackContext != null)
            target.CombatEntityHpComponent?.ApplyDamage((int)(attackContext.Damage * damageMultiplier));
        Despawn();
    }
}

public static class ProjectilePool
{
    private static readonly List<Projectile> free = new List<Projectile>();

    public static T GetOrCreate<T>() where T : Projectile
    {
        var found = free.Find(p => p is T && p != null) as T;
        if (found != null) { free.Remove(found); return found; }
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }

    public static void Return(Projectile projectile)
    {
        if (projectile == null || free.Contains(projectile)) return;
        projectile.gameObject.SetActive(false);
        free.Add(projectile);
    }
}
