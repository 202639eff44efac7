// The start: the host's part that can't be had here. BepInEx loads the plug-in; the game
// (Monde) builds a small world, the player throws the harpoon at one thing, and the world runs.
using System;
using System.Globalization;
using System.Linq;
using TamedHarpoon;

public static class Program
{
    public static int Main(string[] args)
    {
        float distance = 0f, cote = 0f, marche = 0f;
        // Two to four arguments are accepted; each optional number is parsed only when present,
        // since && binds tighter than ||, and any failure prints the usage and returns 2.
        if (args.Length < 2 || args.Length > 4 || !Monde.Choses.Contains(args[0]) || !Nombre(args[1], ref distance)
            || args.Length > 2 && !Nombre(args[2], ref cote) || args.Length > 3 && !Nombre(args[3], ref marche))
        {
            Console.Error.WriteLine("usage: example THING DISTANCE [ASIDE] [WALK]; THING: " + string.Join(", ", Monde.Choses));
            return 2;
        }

        // The plug-in is loaded before the world is built; ChargerPlugin adds it only when none is
        // active yet.
        Monde.ChargerPlugin();
        using var monde = new Monde(args[0], distance, cote);
        // The name is read before the run, because the simulation stops once the thing is gone.
        string nom = monde.Chose.name;
        monde.Lancer();
        // The run lasts at most 20 simulated seconds, printing one line per second.
        monde.Simuler(20f, marche, t => Console.WriteLine(
            $"{t,2} s  distance {monde.Distance,6:F2} m  stamina {monde.Joueur.GetStamina(),5:F1}  line: {(Corde.Tient(monde.Chose) ? "holds the " + nom : "none")}"));

        var inventaire = monde.Joueur.m_inventory.GetAllItems().Select(o => $"{o.m_name} x{o.m_stack}");
        Console.WriteLine("inventory: " + (inventaire.Any() ? string.Join(", ", inventaire) : "empty"));
        if (monde.Sante is float sante)
            Console.WriteLine($"{nom} health: {sante:F0}");
        if (monde.Chose.GetComponent<Character>() is Character bete)
            Console.WriteLine($"{nom} status effect: {bete.m_statusEffect?.m_name ?? "none"}");
        return 0;
    }

    /// <summary>
    /// With the invariant culture, "2.5" parses the same on every locale.
    /// </summary>
    private static bool Nombre(string texte, ref float valeur) =>
        float.TryParse(texte, NumberStyles.Float, CultureInfo.InvariantCulture, out valeur);
}
