/*
 * Supplies display text for the menu-effect preferences. Register passes the category, the English
 * title "Menu effects" and two tables to PreferenceTexts.Register. Groups pairs each French group
 * name with its English name. Entries pairs each identifier with a French label, an English label
 * and an English tooltip. The ±35 % spread in the rain speed tooltip matches the 0.65 to 1.35
 * speed factor in GlitchRain's Spawn.
 */
using System.Collections.Generic;
using MelonLoader;

namespace SwarmKit.MenuFx.Services;

// Labels and tooltips of the menu-effect preferences, in French and English.
internal static class MenuFxTexts
{
    /// <summary>
    /// Groups and Entries are declared below, but they are static initializers that run before
    /// Register reads them, so Register always finds both tables filled.
    /// </summary>
    public static void Register(MelonPreferences_Category category) => PreferenceTexts.Register(category, "Menu effects", Entries, Groups);

    /// <summary>
    /// Keys are French and values English. The indexer initializer sets each key in turn, so a
    /// repeated key would overwrite the earlier value instead of throwing. With the default
    /// comparer, a key that differs only in case would form a separate entry.
    /// </summary>
    private static readonly Dictionary<string, string> Groups = new()
    {
        ["Général"] = "General",
        ["Gerbes"] = "Bursts",
        ["Coffre"] = "Chest",
        ["Glitch"] = "Glitch",
        ["En partie"] = "In game",
        ["Fin de partie"] = "End of run",
        ["Tests"] = "Tests",
    };

    /// <summary>
    /// Labels come in both languages, but tooltips are English only. The keys use indexer
    /// initializers and the default case-sensitive comparer, as in Groups, so each identifier must
    /// keep its exact spelling to match.
    /// </summary>
    private static readonly Dictionary<string, (string Fr, string En, string Tooltip)> Entries = new()
    {
        ["Enabled"] = ("Activé", "Enabled", "Effects of the reward menus (level, glitch, chest), of some items in game and of the end of run."),
        ["ParticleMultiplier"] = ("Multiplicateur de particules", "Particle multiplier", "Multiplies the particles specific to these menus. 1: as in the game."),
        ["OrbsPerSecond"] = ("Orbes par seconde", "Orbs per second", "XP orbs emitted per second during the burst. 0: none."),
        ["OrbSize"] = ("Taille des orbes", "Orb size", "Average size of an orb, in UI pixels."),
        ["LevelUpCubes"] = ("Cubes de montée de niveau", "Level-up cubes", "Level up: XP cubes, like the game's, instead of orbs."),
        ["ChestFountain"] = ("Fontaine du coffre", "Chest fountain", "Chest: fountain of pansuns instead of orbs."),
        ["ChestMinSeconds"] = ("Durée minimale du coffre", "Chest minimum duration", "Minimum duration of the chest fountain, in seconds."),
        ["ChestFountainPerSecond"] = ("Pansuns par seconde", "Pansuns per second", "Pansuns thrown per second by the chest fountain."),
        ["ChestFountainSpeed"] = ("Vitesse de la fontaine", "Fountain speed", "Launch speed of the pansuns, in UI pixels per second: the higher it is, the higher they rise."),
        ["ChestFountainSpread"] = ("Ouverture de la fontaine", "Fountain spread", "Fountain opening: maximum deviation from vertical, in degrees."),
        ["ChestFountainDelay"] = ("Délai entre fontaines", "Fountain delay", "Seconds between two waves of fountains (C, then B and D, then A and E…)."),
        ["ChestFountainSpacing"] = ("Écart entre fontaines", "Fountain spacing", "Gap between two neighboring fountains, as a share of the screen width."),
        ["ChestFountainTilt"] = ("Inclinaison des fontaines", "Fountain tilt", "Outward tilt of the fountains, in degrees per step away from the center (B and D once, A and E twice)."),
        ["GlitchMatrix"] = ("Cascade du glitch", "Glitch matrix", "Glitch choice: a cascade of turquoise and purple characters instead of orbs."),
        ["GlitchRainSeconds"] = ("Durée de la cascade", "Rain duration", "Time during which new columns of characters appear, in seconds."),
        ["GlitchRainPerSecond"] = ("Colonnes par seconde", "Columns per second", "Character columns launched per second."),
        ["GlitchCharSize"] = ("Taille des caractères", "Character size", "Size of a cascade character, in UI pixels."),
        ["GlitchRainSpeed"] = ("Vitesse de la cascade", "Rain speed", "Average falling speed of the characters, in UI pixels per second (±35 %)."),
        ["PickupInvulnerability"] = ("Armure d'invincibilité", "Invincibility armor", "In game, invincibility armor: burst of golden stars, then wings on the screen edges and a pulsing golden border."),
        ["PickupVelocity"] = ("Bottes", "Boots", "In game, boots: speed lines, then white streaks along the edges."),
        ["PickupFreeze"] = ("Puce de glace", "Ice chip", "In game, ice chip: a snowflake spreading to the edges, then blue frost and snowflakes."),
        ["PickupBurn"] = ("Puce de feu", "Fire chip", "In game, fire chip: a ring of flames moving away from the center, then embers rising from the bottom."),
        ["PickupPoison"] = ("Puce de poison", "Poison chip", "In game, poison chip: purple bubbles leaving the center, then rising bubbles and a purple border."),
        ["PickupAllTech"] = ("AllTech", "AllTech", "In game, AllTech: a salvo of blue lightning, then lightning crackling along the screen edges while it is active."),
        ["PickupBorderOpacity"] = ("Opacité de la bordure", "Border opacity", "Opacity of the colored border while an item is active. 0: no border."),
        ["PickupIntensity"] = ("Intensité en partie", "In-game intensity", "In game: multiplies the number of item particles; their size follows by half. 1: original setting."),
        ["EndVictory"] = ("Victoire", "Victory", "End of run, victory: fireworks launched from behind the panel, bursting into green stars."),
        ["EndDefeat"] = ("Défaite", "Defeat", "End of run, defeat: the screen cracks like glass, shards fall, dark red veil on the edges."),
        ["EndSurrender"] = ("Abandon", "Surrender", "End of run, surrender: a rain of blue to purple rectangles running down."),
        ["DebugDrops"] = ("Objets de test", "Test items", "Tests (solo): Ctrl+1 to Ctrl+6 drop the armor, the boots, the ice, fire or poison chip, or AllTech next to the player."),
        ["DebugQuickVictory"] = ("Victoire rapide", "Quick victory", "Tests (solo): the run ends with a victory after 40 s of play."),
        ["BurstSecondsCommon"] = ("Gerbe : commune", "Burst: common", "Burst seconds per common card (and per card without rarity)."),
        ["BurstSecondsUncommon"] = ("Gerbe : peu commune", "Burst: uncommon", "Burst seconds per uncommon card."),
        ["BurstSecondsRare"] = ("Gerbe : rare", "Burst: rare", "Burst seconds per rare card."),
        ["BurstSecondsEpic"] = ("Gerbe : épique", "Burst: epic", "Burst seconds per epic card."),
    };
}
