using UnityEngine;

namespace TamedHarpoon
{
    // The line between the local player and the thing the harpoon hooked, set on the thing.
    // It is reeled in (Logs.ReelSpeed), costs stamina while taut (Logs.StaminaPerSecond) and pulls
    // the thing as if it were lighter (Logs.TowingEase).
    public class Corde : MonoBehaviour
    {
        // About a step: the line is not reeled in shorter, and the pull brings nothing nearer.
        public const float Pas = 1.5f;

        // Force of the pull; over the thing's mass it gives the acceleration toward the player.
        public const float Traction = 300f;

        // A player holds one line at a time.
        private static Corde actuelle;

        private Player joueur;
        private Prise prise;
        private Rigidbody corps;
        // The hooked point, from the thing's position, so that it moves with the thing.
        private Vector3 decalage;
        private float longueur;
        private float rupture;

        public static void Accrocher(Player joueur, Prise prise, GameObject chose, Vector3 point, SE_Harpooned effet)
        {
            Rigidbody corps = chose.GetComponent<Rigidbody>();
            if (corps == null)
                return;
            if (actuelle != null)
                Destroy(actuelle);
            // This client now moves the thing.
            chose.GetComponent<ZNetView>().ClaimOwnership();
            actuelle = chose.AddComponent<Corde>();
            actuelle.joueur = joueur;
            actuelle.prise = prise;
            actuelle.corps = corps;
            actuelle.decalage = point - chose.transform.position;
            actuelle.longueur = Vector3.Distance(joueur.transform.position, point);
            actuelle.rupture = effet.m_maxDistance;
        }

        public static bool Tient(GameObject chose)
        {
            return actuelle != null && actuelle.gameObject == chose;
        }

        private void FixedUpdate()
        {
            float pas = Time.fixedDeltaTime;
            if (joueur == null || joueur.IsDead())
            {
                Destroy(this);
                return;
            }
            Vector3 versJoueur = joueur.transform.position - (transform.position + decalage);
            float distance = versJoueur.magnitude;
            if (distance > rupture)
            {
                Destroy(this);
                return;
            }
            // An item or a fish that the pull brought a step away lands in the inventory.
            if ((prise == Prise.Objet || prise == Prise.Poisson) && distance <= Pas + 0.1f)
            {
                joueur.Pickup(gameObject);
                Destroy(this);
                return;
            }
            if (longueur > Pas)
                longueur = Mathf.Max(Pas, longueur - Plugin.Rembobinage.Value * pas);

            Vector3 direction = versJoueur / distance;
            float vitesse = Vector3.Dot(corps.velocity, direction);
            float voulue = vitesse;
            if (distance > longueur)
            {
                // Taut: the player pays for the pull, and lets go when out of stamina.
                if (!joueur.HaveStamina())
                {
                    Destroy(this);
                    return;
                }
                joueur.UseStamina(Plugin.EndurancePulling.Value * pas);
                // TowingEase makes the thing lighter for the pull only; its own mass is unchanged.
                voulue += Traction / (corps.mass * (1f - Plugin.Facilite.Value / 100f)) * pas;
            }
            // Whatever its speed, the thing does not come nearer than a step to the player.
            voulue = Mathf.Min(voulue, Mathf.Max(0f, distance - Pas) / pas);
            corps.velocity += direction * (voulue - vitesse);
        }
    }
}
