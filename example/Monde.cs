// The game's part, which can't be had here: a small world on the stand-ins in stubs/ in which
// the local player throws the harpoon at one thing. Used by Program and by the tests.
using System;
using System.Collections.Generic;
using TamedHarpoon;
using UnityEngine;

public sealed class Monde : IDisposable
{
    public static readonly string[] Choses = { "log", "item", "piece", "fish", "tombstone", "cart", "pulledcart", "tamed", "wild" };

    private readonly List<GameObject> objets = new List<GameObject>();
    private readonly Vector3 cible;
    public readonly SE_Harpooned Harpon = new SE_Harpooned { m_name = "SE_Harpooned" };
    public readonly Player Joueur;
    public readonly GameObject Chose;

    // BepInEx's part, once per process: the loader creates the plug-in on a GameObject.
    public static void ChargerPlugin()
    {
        if (Plugin.Actif == null)
            new GameObject("BepInEx").AddComponent<Plugin>();
    }

    // The thing lies 'cote' metres to the side of the point 'distance' metres ahead of the player.
    public Monde(string chose, float distance, float cote = 0f)
    {
        // The ground: the top of a large sphere, at height 0.
        Creer("terrain", "terrain", Vector3.down * 2000f, 1000f, 0f);
        ObjectDB.instance = new ObjectDB();
        ObjectDB.instance.m_StatusEffects.Add(Harpon);
        Joueur = Creer("Player", "character", Vector3.zero, 0.5f, 0f).AddComponent<Player>();
        Player.m_localPlayer = Joueur;
        cible = Vector3.forward * distance;
        Vector3 position = cible + Vector3.right * cote;
        switch (chose)
        {
            case "log":
                Chose = Creer("log", "Default", position, 0.5f, 100f);
                Chose.AddComponent<TreeLog>();
                break;
            case "item":
            case "piece":
                Chose = Creer(chose == "item" ? "Wood" : "Stone wall", "item", position, 0.1f, 1f);
                Chose.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_name = Chose.name, m_stack = 5 };
                if (chose == "piece")
                    Chose.AddComponent<Piece>();
                break;
            case "fish":
                Chose = Creer("Fish", "character", position, 0.3f, 2f);
                Chose.transform.forward = Vector3.right;
                Chose.AddComponent<Fish>();
                Chose.AddComponent<ItemDrop>().m_itemData.m_name = "Fish";
                break;
            case "tombstone":
                Chose = Creer("Tombstone", "item", position, 0.4f, 50f);
                Chose.AddComponent<TombStone>();
                break;
            case "cart":
            case "pulledcart":
                Chose = Creer("Cart", "vehicle", position, 1f, 200f);
                Chose.AddComponent<Vagon>().m_attached = chose == "pulledcart";
                Chose.AddComponent<WearNTear>();
                break;
            case "tamed":
            case "wild":
                Chose = Creer("Wolf", "character", position, 0.5f, 20f);
                Chose.AddComponent<Character>().m_tamed = chose == "tamed";
                break;
        }
    }

    // An object lying on the ground at 'position', with a network view, a sphere collider and,
    // given a mass, a rigid body.
    public GameObject Creer(string nom, string couche, Vector3 position, float rayon, float masse)
    {
        var objet = new GameObject(nom) { layer = LayerMask.NameToLayer(couche) };
        objets.Add(objet);
        objet.transform.position = position;
        objet.AddComponent<ZNetView>();
        SphereCollider forme = objet.AddComponent<SphereCollider>();
        forme.center = Vector3.up * rayon;
        forme.radius = rayon;
        if (masse > 0f)
        {
            Rigidbody corps = objet.AddComponent<Rigidbody>();
            corps.mass = masse;
            corps.drag = 1f;
        }
        return objet;
    }

    // The player's harpoon, thrown from the hand in an arc that lands on the aimed point.
    public Projectile Lancer()
    {
        var objet = new GameObject("Harpoon");
        objets.Add(objet);
        objet.transform.position = Joueur.transform.position + Vector3.up * 1.5f;
        objet.AddComponent<ZNetView>().ClaimOwnership();
        Projectile harpon = objet.AddComponent<Projectile>();
        harpon.m_gravity = 10f;
        harpon.m_rayRadius = 0.1f;
        Vector3 ecart = cible - objet.transform.position;
        float duree = ecart.magnitude / 10f;
        harpon.Setup(Joueur, ecart / duree + Vector3.up * (harpon.m_gravity * duree / 2f), new HitData
        {
            m_damage = new HitData.DamageTypes { m_pierce = 60f },
            m_pushForce = 30f,
            m_statusEffectHash = Harpon.NameHash(),
        });
        return harpon;
    }

    // Runs the world's fixed steps, the player walking away from the thing at 'marche' m/s,
    // until the thing is gone; 'chaqueSeconde' is told every simulated second.
    public void Simuler(float secondes, float marche = 0f, Action<int> chaqueSeconde = null)
    {
        int parSeconde = (int)Math.Round(1f / Time.fixedDeltaTime);
        for (int i = 1; i <= secondes * parSeconde && Chose != null; i++)
        {
            Joueur.transform.position -= Vector3.forward * (marche * Time.fixedDeltaTime);
            Physics.Simulate(Time.fixedDeltaTime);
            if (i % parSeconde == 0)
                chaqueSeconde?.Invoke(i / parSeconde);
        }
    }

    public float Distance => Vector3.Distance(Joueur.transform.position, Chose.transform.position);

    // The thing's health, where it has one.
    public float? Sante => Chose.GetComponent<Character>()?.m_health
        ?? Chose.GetComponent<TreeLog>()?.m_health ?? Chose.GetComponent<WearNTear>()?.m_health;

    public void Dispose()
    {
        foreach (GameObject objet in objets)
            UnityEngine.Object.Destroy(objet);
    }
}
