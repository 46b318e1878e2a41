// Stand-in of the game's own assembly (not the real game): projectiles — arrows and spit, their settings
// and the pool that hands them out and takes them back.
using System.Collections.Generic;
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
    private AttackContext attackContext;

    public void Activate(AttackContext context) { attackContext = context; }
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
