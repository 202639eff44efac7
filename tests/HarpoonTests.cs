/*
 * Tests the harpoon plug-in against the stub world, each test building a Monde around one target,
 * throwing, stepping the simulation and then asserting on whether a Corde holds the target, on
 * distances, stamina, health and inventory. The plug-in is loaded once, in the static constructor,
 * with its console output kept in journal. Settings a test changes go through Regler, which
 * records the value it replaces, and Dispose puts those values back after the test, because xUnit
 * builds a new instance for every test and disposes it afterwards. Tests run one at a time because
 * the settings, the patches and the local player are static.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using TamedHarpoon;
using UnityEngine;
using Xunit;

// The patches, the settings and the local player are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HarpoonTests : IDisposable
{
    /// <summary>
    /// Everything written to the console while the plug-in loaded; the log test searches it for the
    /// load line.
    /// </summary>
    private static readonly string journal;
    /// <summary>
    /// One undo action for each Regler call, all run by Dispose.
    /// </summary>
    private readonly List<Action> remises = new List<Action>();

    // The plug-in is loaded once, as BepInEx does.
    static HarpoonTests()
    {
        // The log test expects the load line in English, so the UI culture is fixed before the
        // plug-in loads.
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        TextWriter console = Console.Out;
        var sortie = new StringWriter();
        // Redirected so that the stub logger's Console.WriteLine lands in sortie, then put back so
        // later output reaches the real console.
        Console.SetOut(sortie);
        Monde.ChargerPlugin();
        Console.SetOut(console);
        journal = sortie.ToString();
    }

    /// <summary>
    /// The earlier value is read before the new one is set, so the undo restores what the test
    /// found; in the stub both assignments pass through the entry's range clamp.
    /// </summary>
    private void Regler<T>(ConfigEntry<T> entree, T valeur)
    {
        T avant = entree.Value;
        remises.Add(() => entree.Value = avant);
        entree.Value = valeur;
    }

    public void Dispose() => remises.ForEach(remise => remise());

    // Throws at the thing, and lets the harpoon land.
    private static Monde Lancer(Monde monde)
    {
        monde.Lancer();
        monde.Simuler(2f);
        return monde;
    }

    [Fact]
    public void Journal_en_anglais_ou_en_francais()
    {
        // The bracketed prefix is the stub ManualLogSource's format, with the plug-in name as the
        // source.
        Assert.Contains("[Info   :Tamed+Logs Harpoon] Tamed+Logs Harpoon 1.3.1 loaded.", journal);
        Assert.Equal("Tamed+Logs Harpoon 1.3.1 chargé.",
            Traductions.Format("journal_charge", new CultureInfo("fr-FR"), Plugin.PluginName, Plugin.PluginVersion));
        // An unknown key with no culture is expected to come back as the key itself.
        Assert.Equal("inconnue", Traductions.Format("inconnue", null));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Rondin_accroche_sans_degats_ramene_a_un_pas(bool parDummy)
    {
        using var monde = new Monde("log", 12f);
        if (parDummy)
        {
            // A floating log is hit through its dummy, not through its own collider.
            UnityEngine.Object.Destroy(monde.Chose.GetComponent<SphereCollider>());
            monde.Creer("dummy", "Default", monde.Chose.transform.position, 0.5f, 0f)
                .AddComponent<FloatingTerrainDummy>().m_parent = monde.Chose.AddComponent<FloatingTerrain>();
        }
        Lancer(monde);
        Assert.True(Corde.Tient(monde.Chose));
        monde.Simuler(18f);
        float distance = monde.Distance, endurance = monde.Joueur.GetStamina();
        // The log must end between one Corde.Pas and 2.5 from the player, some stamina must be
        // spent but not all of it, and health must stay at its starting 100.
        Assert.InRange(distance, Corde.Pas, 2.5f);
        Assert.InRange(endurance, 1f, 99f);
        Assert.Equal(100f, monde.Sante);
        // Once in, the log stays, and the slack line costs no stamina.
        monde.Simuler(3f);
        Assert.Equal(distance, monde.Distance, 0.01f);
        Assert.Equal(endurance, monde.Joueur.GetStamina());
    }

    [Theory]
    [InlineData(true, true, 100f)]
    [InlineData(true, false, 40f)]
    [InlineData(false, true, 100f)]
    public void Animal_apprivoise_harponne(bool actif, bool sansDegats, float sante)
    {
        // Rows: with damage on, health is 100 - 60 pierce = 40 and the push gives the wolf a
        // velocity; with no damage, or with the plug-in off, it stays at 100 and at rest.
        Regler(Plugin.Actif, actif);
        Regler(Plugin.SansDegats, sansDegats);
        using var monde = new Monde("tamed", 8f);
        Projectile harpon = monde.Lancer();
        monde.Simuler(2f);
        Character loup = monde.Chose.GetComponent<Character>();
        // The harpoon's status effect reaches the tamed wolf only while the plug-in is on.
        Assert.Equal(actif ? monde.Harpon : null, loup.m_statusEffect);
        Assert.Equal(sante, loup.m_health);
        Assert.Equal(sante < 100f, monde.Chose.GetComponent<Rigidbody>().velocity.magnitude > 0f);
        // The harpoon gets its damage and force back.
        Assert.Equal(60f, harpon.m_damage.m_pierce);
        Assert.Equal(30f, harpon.m_attackForce);
    }

    [Fact]
    public void Objet_attrape_par_le_lancer_plus_large_sauf_derriere_un_obstacle_ou_si_piece()
    {
        // A grab radius of 0 leaves only the harpoon's own cast to reach the small item.
        Regler(Plugin.RayonPrise, 0f);
        using (var monde = new Monde("item", 12f, 0.25f))
        {
            monde.Lancer();
            monde.Simuler(20f);
            Assert.True(monde.Chose == null);
            Assert.Equal("Wood", Assert.Single(monde.Joueur.m_inventory.GetAllItems()).m_name);
        }
        using (var monde = new Monde("item", 12f, 0.25f))
        {
            // A rock just below the item, wider than the item, is meant to stop the harpoon before
            // it reaches the item.
            monde.Creer("rock", "Default", monde.Chose.transform.position + Vector3.down * 0.25f, 0.35f, 0f);
            Lancer(monde);
            Assert.False(Corde.Tient(monde.Chose));
        }
        Regler(Plugin.RayonPrise, 1f);
        // Even with a grab radius of 1, a piece is not held.
        using (var monde = Lancer(new Monde("piece", 12f)))
            Assert.False(Corde.Tient(monde.Chose));
    }

    [Fact]
    public void Poisson_tenu_ne_nage_plus_et_finit_dans_l_inventaire()
    {
        using Monde monde = Lancer(new Monde("fish", 8f));
        Assert.True(Corde.Tient(monde.Chose));
        // It swims toward +x; the line pulls it back toward the player, at x = 0.
        float x = monde.Chose.transform.position.x;
        monde.Simuler(0.5f);
        Assert.True(monde.Chose.transform.position.x <= x);
        monde.Simuler(18f);
        Assert.Equal("Fish", Assert.Single(monde.Joueur.m_inventory.GetAllItems()).m_name);
    }

    [Theory]
    [InlineData("tombstone", true)]
    [InlineData("cart", true)]
    [InlineData("pulledcart", false)]
    public void Tombe_et_charrette_libre_tirees_sans_degats(string chose, bool tiree)
    {
        using Monde monde = Lancer(new Monde(chose, 10f, 0.25f));
        Assert.Equal(tiree, Corde.Tient(monde.Chose));
        monde.Simuler(18f);
        // Pulled in means ending within 3; the free cart keeps 100 health, while the cart in use
        // takes the normal 60 damage and drops to 40.
        Assert.Equal(tiree, monde.Distance < 3f);
        if (chose != "tombstone")
            Assert.Equal(tiree ? 100f : 40f, monde.Sante);
    }

    [Theory]
    [InlineData("item", 1f, true)]
    [InlineData("item", 0f, false)]
    [InlineData("wild", 1f, false)]
    public void Rayon_de_prise_autour_du_point_d_impact(string chose, float rayon, bool prise)
    {
        Regler(Plugin.RayonPrise, rayon);
        // For the item row the target itself is the item; for the wild row the wolf is hit, and an
        // item 0.8 to its side must not be grabbed.
        using var monde = new Monde(chose, 12f, chose == "item" ? 0.8f : 0f);
        // Beside the wolf, an item that the harpoon would grab had it landed on the ground.
        GameObject objet = chose == "item" ? monde.Chose
            : monde.Creer("Wood", "item", monde.Chose.transform.position + Vector3.right * 0.8f, 0.1f, 1f);
        objet.AddComponent<ItemDrop>();
        Lancer(monde);
        Assert.Equal(prise, Corde.Tient(objet));
    }

    [Theory]
    [InlineData("log", nameof(Plugin.Rondins))]
    [InlineData("item", nameof(Plugin.Objets))]
    [InlineData("fish", nameof(Plugin.Poissons))]
    [InlineData("tombstone", nameof(Plugin.Tombes))]
    [InlineData("cart", nameof(Plugin.Charrettes))]
    public void Reglage_eteint_laisse_la_chose(string chose, string reglage)
    {
        // Looks up the public static setting by the name given in the row and switches it off.
        Regler((ConfigEntry<bool>)typeof(Plugin).GetField(reglage).GetValue(null), false);
        // A wide grab radius, so the switched-off setting is the only reason left for no catch.
        Regler(Plugin.RayonPrise, 3f);
        using Monde monde = Lancer(new Monde(chose, 12f));
        Assert.False(Corde.Tient(monde.Chose));
    }

    [Fact]
    public void Rien_de_ce_que_porte_un_bateau()
    {
        using var monde = new Monde("item", 12f);
        // The item rides a ship collider 5 below it; the stub parent setter keeps the item's world
        // position.
        monde.Chose.transform.parent = monde.Creer("ship", "vehicle", monde.Chose.transform.position + Vector3.down * 5f, 1f, 0f)
            .AddComponent<Ship>().transform;
        Lancer(monde);
        Assert.False(Corde.Tient(monde.Chose));
    }

    [Fact]
    public void Sans_rembobinage_suit_le_joueur_qui_marche()
    {
        Regler(Plugin.Rembobinage, 0f);
        using Monde monde = Lancer(new Monde("log", 12f));
        float distance = monde.Distance;
        // The player walks 8 along -z; with no reeling, the line must keep the log within 0.5
        // closer and 1 farther than at the start.
        monde.Simuler(8f, 1f);
        Assert.True(Corde.Tient(monde.Chose));
        Assert.Equal(-8f, monde.Joueur.transform.position.z, 0.01f);
        Assert.InRange(monde.Distance, distance - 0.5f, distance + 1f);
    }

    [Fact]
    public void Facilite_de_remorquage_ramene_plus_tot()
    {
        // Reeled in fast, the log comes as fast as the pull brings it.
        Regler(Plugin.Rembobinage, 6f);
        // Each call builds its own world and measures the distance after Lancer's 2 seconds plus 2
        // more, 4 in all.
        float Apres4s(float facilite)
        {
            Regler(Plugin.Facilite, facilite);
            using Monde monde = Lancer(new Monde("log", 12f));
            monde.Simuler(2f);
            return monde.Distance;
        }
        // Ease 50 must leave the log at least 0.5 closer than ease 0 does.
        Assert.True(Apres4s(50f) < Apres4s(0f) - 0.5f);
    }

    [Fact]
    public void Lache_sans_endurance_au_dela_de_la_portee_ou_pour_une_nouvelle_prise()
    {
        using (Monde monde = Lancer(new Monde("log", 12f)))
        {
            // Too little stamina for 2 seconds of pulling: the line drops and Player.UseStamina
            // floors the stamina at 0.
            monde.Joueur.m_stamina = 3f;
            monde.Simuler(2f);
            Assert.False(Corde.Tient(monde.Chose));
            Assert.Equal(0f, monde.Joueur.GetStamina());
        }
        using (Monde monde = Lancer(new Monde("log", 12f)))
        {
            // With the default harpoon range of 50, a player 30 back still holds and one 50 back
            // loses the line.
            monde.Joueur.transform.position = Vector3.forward * -(monde.Harpon.m_maxDistance - 20f);
            monde.Simuler(0.1f);
            Assert.True(Corde.Tient(monde.Chose));
            monde.Joueur.transform.position = Vector3.forward * -monde.Harpon.m_maxDistance;
            monde.Simuler(0.1f);
            Assert.False(Corde.Tient(monde.Chose));
        }
        using (Monde monde = Lancer(new Monde("log", 12f)))
        {
            GameObject autre = monde.Creer("log", "Default", Vector3.right * 5f, 0.5f, 100f);
            // Hooking a second thing moves the line: the new one is held and the first one's Corde
            // is gone.
            Corde.Accrocher(monde.Joueur, Prise.Rondin, autre, autre.transform.position, monde.Harpon);
            Assert.True(Corde.Tient(autre));
            Assert.True(monde.Chose.GetComponent<Corde>() == null);
        }
    }
}
