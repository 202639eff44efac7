using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TamedHarpoon
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.Obmevan.tamedharpoon";
        public const string PluginName = "Tamed+Logs Harpoon";
        public const string PluginVersion = "1.3.1";

        // --- Config ---
        public static ConfigEntry<bool> Actif;
        public static ConfigEntry<bool> SansDegats;
        public static ConfigEntry<bool> Rondins;
        public static ConfigEntry<float> Rembobinage;
        public static ConfigEntry<float> EndurancePulling;
        public static ConfigEntry<float> Facilite;
        public static ConfigEntry<bool> Objets;
        public static ConfigEntry<bool> Poissons;
        public static ConfigEntry<bool> Tombes;
        public static ConfigEntry<bool> Charrettes;
        public static ConfigEntry<float> RayonPrise;

        // Hash of the harpoon's status effect (SE_Harpooned), remembered once found.
        private static int hashHarpon;

        private void Awake()
        {
            Actif = Config.Bind("General", "Enabled", true,
                "true = the harpoon also catches tamed animals.\n" +
                "true = le harpon accroche aussi les animaux apprivoisés.");
            SansDegats = Config.Bind("General", "NoDamage", true,
                "true = the harpoon does no damage to tamed animals (it only pulls them).\n" +
                "true = le harpon ne blesse pas les animaux apprivoisés (il ne fait que les tirer).");
            Rondins = Config.Bind("Logs", "HookLogs", true,
                "true = the harpoon also hooks felled tree logs, to pull them out of the water.\n" +
                "true = le harpon accroche aussi les rondins d'arbres abattus, pour les sortir de l'eau.");
            Rembobinage = Config.Bind("Logs", "ReelSpeed", 1.5f,
                new ConfigDescription(
                    "Meters per second the line is reeled in, until the log (or anything else the harpoon hooked) is a step away from you (0 = it only follows you).\n" +
                    "Mètres rembobinés par seconde, jusqu'à ce que le rondin (ou tout ce que le harpon a accroché) soit à un pas de vous (0 = il ne fait que vous suivre).",
                    new AcceptableValueRange<float>(0f, 6f)));
            EndurancePulling = Config.Bind("Logs", "StaminaPerSecond", 12f,
                new ConfigDescription(
                    "Stamina used per second while the line is taut (logs and everything else the harpoon hooks).\n" +
                    "Endurance utilisée par seconde quand la corde est tendue (rondins et tout ce que le harpon accroche).",
                    new AcceptableValueRange<float>(0f, 60f)));
            Facilite = Config.Bind("Logs", "TowingEase", 17.5f,
                new ConfigDescription(
                    "Percent: at the end of the line, a log (or anything else the harpoon hooked) behaves as if it were this much lighter (less stamina used, stronger pull). Things themselves are unchanged. 0 = as in 1.1.1.\n" +
                    "Pourcentage : au bout de la corde, un rondin (ou tout ce que le harpon a accroché) se comporte comme s'il était d'autant plus léger (moins d'endurance, traction plus forte). Les choses elles-mêmes ne changent pas. 0 = comme en 1.1.1.",
                    new AcceptableValueRange<float>(0f, 50f)));
            Objets = Config.Bind("Things", "HookItems", true,
                "true = the harpoon also hooks dropped items (on the ground, sunk to the bottom of the water, lying in lava…) and reels them in to your inventory.\n" +
                "true = le harpon accroche aussi les objets tombés (au sol, coulés au fond de l'eau, posés dans la lave…) et les ramène jusque dans votre inventaire.");
            Poissons = Config.Bind("Things", "HookFish", true,
                "true = the harpoon catches fish (on its own, the game's harpoon does nothing to them): the fish is reeled in and lands in your inventory.\n" +
                "true = le harpon attrape les poissons (celui du jeu ne leur fait rien) : le poisson est ramené et finit dans votre inventaire.");
            Tombes = Config.Bind("Things", "HookTombstones", true,
                "true = the harpoon hooks tombstones (yours or a friend's), to pull them out of water, lava or a hole.\n" +
                "true = le harpon accroche les tombes (la vôtre ou celle d'un ami), pour les sortir de l'eau, de la lave ou d'un trou.");
            Charrettes = Config.Bind("Things", "HookCarts", true,
                "true = the harpoon hooks carts nobody is pulling (without damaging them), to tow them out of water or a ditch.\n" +
                "true = le harpon accroche les charrettes que personne ne tire (sans les abîmer), pour les sortir de l'eau ou d'un fossé.");
            RayonPrise = Config.Bind("Things", "GrabRadius", 1f,
                new ConfigDescription(
                    "Meters: where the harpoon lands (ground, bottom of the water, lava), it grabs the closest of these things within this distance. 0 = only what it hits directly.\n" +
                    "Mètres : là où le harpon se plante (sol, fond de l'eau, lave), il saisit la plus proche de ces choses à cette distance. 0 = seulement ce qu'il touche directement.",
                    new AcceptableValueRange<float>(0f, 3f)));

            // Patching comes after every Config.Bind so that no patch reads a config entry that is
            // still null.
            new Harmony(PluginGUID).PatchAll();
            Logger.LogInfo(Traductions.Format("journal_charge", null, PluginName, PluginVersion));
        }

        // Is 'hashEffet' the hash of the harpoon's status effect (SE_Harpooned)?
        // The first match is remembered and later hashes are compared to it.
        public static bool EstHarpon(int hashEffet)
        {
            // A hash of 0 means no status effect. ObjectDB is null until the game has loaded its
            // data, so nothing can be checked before then.
            if (hashEffet == 0 || ObjectDB.instance == null)
                return false;
            // Once the harpoon's hash is cached, only an equality test is done; hashHarpon stays 0
            // until the first match.
            if (hashHarpon != 0)
                return hashEffet == hashHarpon;
            if (ObjectDB.instance.GetStatusEffect(hashEffet) is SE_Harpooned)
            {
                // Caching on the first match avoids a lookup in ObjectDB on every projectile hit.
                hashHarpon = hashEffet;
                return true;
            }
            return false;
        }

        // Is 'proprio' the local player and does the projectile carry the harpoon effect 'hashEffet'?
        public static bool HarponLocal(Character proprio, int hashEffet)
        {
            return proprio != null && proprio == Player.m_localPlayer && EstHarpon(hashEffet);
        }

        // A player harpoons a tamed animal (not a player), and the option is enabled.
        public static bool ApprivoiseHarponne(Projectile p, Character proprio, int hashEffet, Character cible)
        {
            return Actif.Value && cible != null && !cible.IsPlayer() && cible.IsTamed()
                && proprio != null && proprio.IsPlayer() && EstHarpon(hashEffet);
        }
    }

    // The harpoon is allowed to stick in a tamed animal: if the game refuses a tamed
    // animal hit by the harpoon, the answer becomes "yes" (everything else is left as is).
    [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
    public static class Projectile_IsValidTarget_Patch
    {
        public static void Postfix(Projectile __instance, IDestructible destr, ref bool __result,
            Character ___m_owner, int ___m_statusEffectHash)
        {
            // This can only turn a refusal into an acceptance. A target the game already accepts
            // is never rejected here.
            if (!__result && Plugin.ApprivoiseHarponne(__instance, ___m_owner, ___m_statusEffectHash, destr as Character))
                __result = true;
        }
    }

    // A tamed animal hit by the harpoon, or a thing the mod hooks, takes no damage
    // (the impact force is removed too, so as not to push it).
    // Projectile_OnHit_Prise_Patch then hooks the thing.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    public static class Projectile_OnHit_Patch
    {
        public struct Sauvegarde
        {
            public bool Change;
            public HitData.DamageTypes Degats;
            public float Force;
        }

        public static void Prefix(Projectile __instance, Collider collider,
            Character ___m_owner, int ___m_statusEffectHash, out Sauvegarde __state)
        {
            // __state is an out parameter, so it is assigned first, before any early return;
            // Change = false tells the Finalizer there is nothing to restore.
            __state = new Sauvegarde();
            if (collider == null) return;

            GameObject objet = Projectile.FindHitObject(collider);
            Character cible = objet != null ? objet.GetComponent<Character>() : null;

            bool apprivoisee = Plugin.SansDegats.Value
                && Plugin.ApprivoiseHarponne(__instance, ___m_owner, ___m_statusEffectHash, cible);
            // The local player's harpoon hits a thing the mod hooks: it must not be damaged.
            bool intouchable = cible == null && Plugin.HarponLocal(___m_owner, ___m_statusEffectHash)
                && Prises.Trouver(collider, out var _) != Prise.Aucune;
            if (!apprivoisee && !intouchable)
                return;

            // The values are saved before being cleared, because the projectile's own fields are
            // changed and must be put back after OnHit.
            __state = new Sauvegarde { Change = true, Degats = __instance.m_damage, Force = __instance.m_attackForce };
            // default gives a DamageTypes with every damage type at zero.
            __instance.m_damage = default;
            __instance.m_attackForce = 0f;
        }

        // Restores the damage and the force after the original OnHit, even if it threw.
        public static void Finalizer(Projectile __instance, Sauvegarde __state)
        {
            // A Prefix that returned early left Change false, so the projectile's damage was never
            // touched.
            if (!__state.Change || __instance == null)
                return;
            __instance.m_damage = __state.Degats;
            __instance.m_attackForce = __state.Force;
        }
    }

    // After a hit by the local player's harpoon: the thing hit is hooked; if the harpoon
    // landed on nothing the mod hooks (and not on a creature), the closest thing within
    // GrabRadius is hooked instead.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    public static class Projectile_OnHit_Prise_Patch
    {
        public static void Postfix(Collider collider, Vector3 hitPoint,
            Character ___m_owner, int ___m_statusEffectHash, bool ___m_didHit)
        {
            // m_didHit is read after the original OnHit ran, so nothing is hooked when the
            // projectile did not actually hit.
            if (!___m_didHit || !Plugin.HarponLocal(___m_owner, ___m_statusEffectHash))
                return;

            Prise prise = Prises.Trouver(collider, out GameObject chose);
            Vector3 point = hitPoint;
            if (prise == Prise.Aucune)
            {
                GameObject objet = collider != null ? Projectile.FindHitObject(collider) : null;
                // When a creature is hit, the radius search is skipped, so a thing lying next to a
                // creature is not grabbed in its place.
                if (objet != null && objet.GetComponentInParent<Character>() != null)
                    return;
                prise = Prises.PlusProche(hitPoint, Plugin.RayonPrise.Value, out chose, out point);
            }
            // The point is the hit point for a direct hit, or the contact point on the thing found
            // by the radius search.
            if (prise != Prise.Aucune)
                Corde.Accrocher(Player.m_localPlayer, prise, chose, point,
                    ObjectDB.instance.GetStatusEffect(___m_statusEffectHash) as SE_Harpooned);
        }
    }

    // Before the game moves the local player's harpoon, a wider cast on the "item" layer
    // looks for a thing the mod hooks along the step. If one is found and no solid
    // obstacle stands in front of it, the harpoon hits it.
    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    public static class Projectile_FixedUpdate_Patch
    {
        /// <summary>
        /// This is the smallest radius of the wider cast. With m_rayRadius 0.1 the cast uses 0.3;
        /// with 0.5 it uses 0.5.
        /// </summary>
        public const float Marge = 0.3f;

        private static int masqueObjets;

        /// <summary>
        /// s_rayMaskSolids is private and static, so it is read by reflection, with null as the
        /// instance.
        /// </summary>
        private static readonly FieldInfo masqueDuJeu = AccessTools.Field(typeof(Projectile), "s_rayMaskSolids");

        public static bool Prefix(Projectile __instance, ZNetView ___m_nview, Character ___m_owner,
            int ___m_statusEffectHash, ref bool ___m_didHit, Vector3 ___m_vel,
            bool ___m_haveStartPoint, Vector3 ___m_startPoint)
        {
            // Only the owner of the network view moves the projectile. In every other case the
            // game's FixedUpdate runs unchanged.
            if (___m_didHit
                || (!Plugin.Objets.Value && !Plugin.Tombes.Value)
                || !Plugin.HarponLocal(___m_owner, ___m_statusEffectHash)
                || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return true;

            float pas = Time.fixedDeltaTime;
            // Estimates this step's velocity from gravity and quadratic drag. At 20 m/s, drag 0.1
            // and a step of 0.02 s, drag takes away 20² × 0.1 × 0.02 = 0.8 m/s.
            Vector3 vitesse = ___m_vel + Vector3.down * (__instance.m_gravity * pas);
            vitesse += Mathf.Pow(vitesse.magnitude, 2f) * __instance.m_drag * pas * -vitesse.normalized;
            Vector3 depart = ___m_haveStartPoint ? ___m_startPoint : __instance.transform.position;
            Vector3 trajet = __instance.transform.position + vitesse * pas - depart;
            // A near-zero path is skipped, so that normalized is never taken of a zero vector.
            if (trajet.sqrMagnitude < 1e-06f)
                return true;
            if (!___m_haveStartPoint)
                depart -= trajet.normalized * (trajet.magnitude * 0.5f);

            float rayon = __instance.m_rayRadius;
            // A plain ray (radius 0) is cast 1.5 times the step; a 0.4 m step gives 0.6 m.
            float longueur = rayon != 0f ? trajet.magnitude : trajet.magnitude * 1.5f;
            Vector3 direction = trajet.normalized;
            if (masqueObjets == 0)
                masqueObjets = LayerMask.GetMask("item");

            RaycastHit meilleur = default;
            bool trouve = false;
            // SphereCastAll returns hits in no set order, so the nearest hit the mod hooks is
            // picked by distance.
            foreach (RaycastHit coup in Physics.SphereCastAll(depart, Mathf.Max(rayon, Marge), direction, longueur,
                masqueObjets, QueryTriggerInteraction.Ignore))
            {
                if ((!trouve || coup.distance < meilleur.distance)
                    && Prises.Trouver(coup.collider, out _) != Prise.Aucune)
                {
                    meilleur = coup;
                    trouve = true;
                }
            }
            if (!trouve)
                return true;

            // Something solid (other than the thrower) in front of the thing: the game handles the shot.
            int masque = (int)masqueDuJeu.GetValue(null);
            // The obstacle test uses the projectile's own radius and the game's solid mask, not
            // Marge, so only what would stop the harpoon counts.
            RaycastHit[] obstacles = rayon != 0f
                ? Physics.SphereCastAll(depart, rayon, direction, longueur, masque)
                : Physics.RaycastAll(depart, direction, longueur, masque);
            foreach (RaycastHit obstacle in obstacles)
            {
                // Only obstacles strictly nearer than the thing count, and the thrower's own
                // colliders are ignored.
                if (obstacle.distance < meilleur.distance
                    && obstacle.collider.GetComponentInParent<Character>() != ___m_owner)
                    return true;
            }

            // A cast that starts already overlapping gives distance 0 and a zero point, so the
            // start position is used as the hit point.
            __instance.OnHit(meilleur.collider, meilleur.distance == 0f ? depart : meilleur.point, false, meilleur.normal);
            // If OnHit marked the hit, the game's FixedUpdate is skipped so the projectile is not
            // moved or hit again this step.
            return !___m_didHit;
        }
    }

    // A fish held by the line no longer swims on its own.
    [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
    public static class Fish_Corde_Patch
    {
        public static bool Prefix(Fish __instance)
        {
            // Returning false skips the fish's own movement for as long as the line holds it.
            return !Corde.Tient(__instance.gameObject);
        }
    }

    // What the harpoon hooked, if anything.
    public enum Prise { Aucune, Rondin, Poisson, Tombe, Charrette, Objet }

    // Finds the things the harpoon hooks: logs, fish, tombstones, carts nobody uses and dropped items.
    public static class Prises
    {
        private static int masqueAutour;

        // Is the collider 'forme' part of a thing the mod hooks? Creatures and ships never are.
        // 'chose' receives the game object of the thing found.
        public static Prise Trouver(Collider forme, out GameObject chose)
        {
            chose = null;
            if (forme == null) return Prise.Aucune;

            // A floating log is hit through its FloatingTerrainDummy: the log itself is its parent.
            FloatingTerrainDummy dummy = forme.GetComponentInParent<FloatingTerrainDummy>();
            // A dummy with no parent leaves objet null, and then nothing is hooked.
            GameObject objet = dummy != null
                ? (dummy.m_parent != null ? dummy.m_parent.gameObject : null)
                : Projectile.FindHitObject(forme);
            // This holds even when a creature or ship carries a log, item or other thing: it is
            // never hooked.
            if (objet == null
                || objet.GetComponentInParent<Character>() != null
                || objet.GetComponentInParent<Ship>() != null)
                return Prise.Aucune;

            Prise prise = Prise.Aucune;
            Component composante;

            // Log
            TreeLog rondin = objet.GetComponentInParent<TreeLog>();
            composante = rondin;
            if (rondin != null)
            {
                prise = Plugin.Rondins.Value ? Prise.Rondin : Prise.Aucune;
            }
            else
            {
                // Fish
                Fish poisson = objet.GetComponentInParent<Fish>();
                composante = poisson;
                if (poisson != null)
                {
                    prise = Plugin.Poissons.Value ? Prise.Poisson : Prise.Aucune;
                }
                else
                {
                    // Tombstone
                    TombStone pierreTombale = objet.GetComponentInParent<TombStone>();
                    composante = pierreTombale;
                    if (pierreTombale != null)
                    {
                        prise = Plugin.Tombes.Value ? Prise.Tombe : Prise.Aucune;
                    }
                    else
                    {
                        // Cart, only when nobody is pulling it
                        Vagon charrette = objet.GetComponentInParent<Vagon>();
                        composante = charrette;
                        if (charrette != null)
                        {
                            // A cart that someone is pulling is never hooked.
                            prise = Plugin.Charrettes.Value && !charrette.InUse() ? Prise.Charrette : Prise.Aucune;
                        }
                        else
                        {
                            // Dropped item, but not a building piece
                            ItemDrop objetTombe = objet.GetComponentInParent<ItemDrop>();
                            composante = objetTombe;
                            if (objetTombe != null)
                            {
                                // Dropped items that are building pieces are excluded.
                                prise = Plugin.Objets.Value && !objetTombe.IsPiece() ? Prise.Objet : Prise.Aucune;
                            }
                        }
                    }
                }
            }

            if (prise != Prise.Aucune)
            {
                // chose is the object holding the matching component, which may be a parent of the
                // hit object.
                chose = composante.gameObject;
            }
            return prise;
        }

        // The closest thing the mod hooks within 'rayon' of 'point'; 'prise' receives its contact
        // point. A radius of 0 disables the search.
        public static Prise PlusProche(Vector3 point, float rayon, out GameObject chose, out Vector3 prise)
        {
            chose = null;
            prise = point;
            if (rayon <= 0f)
                return Prise.Aucune;
            if (masqueAutour == 0)
                masqueAutour = LayerMask.GetMask("item", "character", "vehicle", "Default", "Default_small");

            Prise meilleure = Prise.Aucune;
            float distanceMin = float.MaxValue;
            // The buffer holds 64 colliders, and any beyond that are not considered.
            int nombre = Physics.OverlapSphereNonAlloc(point, rayon, autour, masqueAutour, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nombre; i++)
            {
                Prise trouvee = Trouver(autour[i], out GameObject candidat);
                if (trouvee == Prise.Aucune)
                    continue;
                Vector3 contact = autour[i].ClosestPoint(point);
                // Squared distances are enough to compare, and they avoid a square root.
                float distance = (contact - point).sqrMagnitude;
                if (distance < distanceMin)
                {
                    distanceMin = distance;
                    meilleure = trouvee;
                    chose = candidat;
                    prise = contact;
                }
            }
            return meilleure;
        }

        /// <summary>
        /// This buffer is shared and overwritten by every call to PlusProche.
        /// </summary>
        private static readonly Collider[] autour = new Collider[64];
    }
}
