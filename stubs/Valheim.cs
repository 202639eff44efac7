// Stand-in for the game Valheim, which can't be had here: NOT the game's code. Only the types
// and members that the plug-in and the example call, under the game's names, on a tiny scale.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_pierce;
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_dir;
    public int m_statusEffectHash;
}

public class StatusEffect
{
    public string m_name;
    public int NameHash() => m_name.GetHashCode();
}

public class SE_Harpooned : StatusEffect
{
    // The harpoon's range.
    public float m_maxDistance = 50f;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public StatusEffect GetStatusEffect(int hash) => m_StatusEffects.Find(effet => effet.NameHash() == hash);
}

public class ZNetView : MonoBehaviour
{
    private bool proprietaire;
    /// <summary>
    /// Always true here; in Valheim it reports whether the view has network data.
    /// </summary>
    public bool IsValid() => true;
    public bool IsOwner() => proprietaire;
    public void ClaimOwnership() => proprietaire = true;
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public bool m_tamed;
    public StatusEffect m_statusEffect;

    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;

    /// <summary>
    /// Here health simply loses the pierce value, with no resistances and no networking, unlike the
    /// game's Character.Damage.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_pierce;
        Rigidbody corps = GetComponent<Rigidbody>();
        if (corps != null)
            corps.velocity += hit.m_dir * (hit.m_pushForce / corps.mass);
        if (hit.m_statusEffectHash != 0)
            m_statusEffect = ObjectDB.instance.GetStatusEffect(hit.m_statusEffectHash);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    /// <summary>
    /// Always succeeds for an item here, with no check on inventory space, unlike the game.
    /// </summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop objet = go.GetComponent<ItemDrop>();
        if (objet == null)
            return false;
        m_inventory.AddItem(objet.m_itemData);
        Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public float GetStamina() => m_stamina;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> objets = new List<ItemDrop.ItemData>();
    public void AddItem(ItemDrop.ItemData item) => objets.Add(item);
    public List<ItemDrop.ItemData> GetAllItems() => objets;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public string m_name;
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();
    public bool IsPiece() => GetComponent<Piece>() != null;
}

public class Piece : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class FloatingTerrain : MonoBehaviour { }

public class FloatingTerrainDummy : MonoBehaviour
{
    public FloatingTerrain m_parent;
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_pierce;
}

// The cart's wear.
public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit) => m_health -= hit.m_damage.m_pierce;
}

public class Vagon : MonoBehaviour
{
    // Someone pulls the cart.
    public bool m_attached;
    public bool InUse() => m_attached;
}

public class Fish : MonoBehaviour
{
    public float m_speed = 0.5f;

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    // Swims forward.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) =>
        transform.position += transform.forward * (m_speed * fixedDeltaTime);
}

public class Projectile : MonoBehaviour
{
    // What stops a projectile: the item layer is not among them.
    private static int s_rayMaskSolids = LayerMask.GetMask("Default", "Default_small", "terrain", "character", "vehicle");

    public HitData.DamageTypes m_damage;
    public float m_attackForce, m_gravity, m_drag, m_rayRadius;
    private Character m_owner;
    private int m_statusEffectHash;
    private bool m_didHit, m_haveStartPoint;
    private ZNetView m_nview;
    private Vector3 m_vel, m_startPoint;

    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData.m_damage;
        m_attackForce = hitData.m_pushForce;
        m_statusEffectHash = hitData.m_statusEffectHash;
        m_nview = GetComponent<ZNetView>();
        m_startPoint = transform.position;
        m_haveStartPoint = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (m_didHit)
            return;
        float pas = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * pas);
        m_vel += Mathf.Pow(m_vel.magnitude, 2f) * m_drag * pas * -m_vel.normalized;
        Vector3 depart = m_haveStartPoint ? m_startPoint : transform.position;
        Vector3 trajet = transform.position + m_vel * pas - depart;
        // Without a start point, the cast begins half a step back.
        if (!m_haveStartPoint)
            depart -= trajet * 0.5f;
        m_haveStartPoint = false;
        foreach (RaycastHit coup in Physics.SphereCastAll(depart, m_rayRadius, trajet.normalized, trajet.magnitude, s_rayMaskSolids))
        {
            if (m_owner != null && coup.collider.GetComponentInParent<Character>() == m_owner)
                continue;
            OnHit(coup.collider, coup.distance == 0f ? depart : coup.point, false, coup.normal);
            return;
        }
        transform.position += m_vel * pas;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        GameObject objet = collider != null ? FindHitObject(collider) : null;
        IDestructible cible = objet != null ? objet.GetComponent<IDestructible>() : null;
        if (cible != null && IsValidTarget(cible))
            cible.Damage(new HitData
            {
                m_damage = m_damage, m_pushForce = m_attackForce, m_dir = m_vel.normalized, m_statusEffectHash = m_statusEffectHash
            });
        transform.position = hitPoint;
        m_didHit = true;
    }

    // The object that holds the network view, for a collider on one of its children.
    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView vue = collider.GetComponentInParent<ZNetView>();
        return vue != null ? vue.gameObject : collider.gameObject;
    }

    // A player's projectile does not hit a tamed creature.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsValidTarget(IDestructible destr)
    {
        Character cible = destr as Character;
        return cible == null || !cible.IsTamed() || m_owner == null || !m_owner.IsPlayer();
    }
}
