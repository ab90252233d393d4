/*
 * Drives every effect in the mod from one instance, reached by the static entry points Opened,
 * ItemPicked, ItemPickedCoop and GameEnded through _instance. Each frame, OnModUpdate ticks the
 * six effect objects, watches coop items and the glitch menu, and runs the test shortcuts. While a
 * reward menu stays open, it tops up particle emission on the particle systems tracked at opening.
 * Shared state guards against duplicates: _lastOpened debounces menu openings, _lastFired stops a
 * pickup effect from playing twice within a second, and _reported limits each Info log to its
 * first occurrence. OnModInitialize must run first: it sets _instance and creates every preference
 * entry.
 */
using System.Diagnostics;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.UI.Menus.Defeat.Scripts;
using Il2CppContent.UI.Menus.Glitch.Scripts;
using Il2CppContent.UI.Widgets.Chest.Scripts;
using Il2CppMultiplayer.Scripts.Instances;
using MelonLoader;
using SwarmKit.Data.Services;
using SwarmKit.MenuFx.Models;
using SwarmKit.MenuFx.Services;
using SwarmKit.Services;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SwarmKit.MenuFx;

/// <summary>
/// Effets des menus : pluie de fond et particules des panneaux de récompense,
/// gerbe d'orbes à l'ouverture de la montée de niveau et du menu de glitch,
/// pluie de pansuns de la fontaine du coffre.
/// </summary>
public sealed class MenuFxMod : SwarmKitMod
{
    /// <summary>
    /// Each effect keeps its own state. OnModUpdate ticks all six every frame, even while the mod
    /// is disabled, and OnModShutdown shuts them down in the same order.
    /// </summary>
    private readonly OrbBurst _burst = new();
    private readonly GlitchRain _glitchRain = new();
    private readonly PickupFx _pickups = new();
    private readonly DefeatCracks _cracks = new();
    private readonly Fireworks _fireworks = new();
    private readonly SurrenderRain _rain = new();

    /// <summary>
    /// Keyed by ParticleSystem instance ID. It holds the maxParticles value seen the first time a
    /// system was tracked, so a reopened menu scales from that value and not from an already raised
    /// one. With an original of 100 and a factor of 5, the cap is 500 on every opening, never 2500.
    /// </summary>
    private readonly Dictionary<int, int> _originalMax = new();
    /// <summary>
    /// Particle systems of the reward menus opened so far, each paired with the particle count seen
    /// on the previous frame. The list is emptied once no menu is displayed or the mod is disabled.
    /// </summary>
    private readonly List<TrackedParticles> _tracked = new();
    /// <summary>
    /// Keys already logged at Info level; later repeats go to Debug. The keys used are menu names,
    /// "rpc " or "état " followed by a behaviour, and "fin".
    /// </summary>
    private readonly HashSet<string> _reported = [];
    /// <summary>
    /// Last realtimeSinceStartup value per menu name. Opened ignores a repeat within 0.5 s, and
    /// WatchGlitchMenu skips "glitch" within 1 s.
    /// </summary>
    private readonly Dictionary<string, float> _lastOpened = new();
    /// <summary>
    /// Les six objets observés en coop : la modification faite par le réseau
    /// ne passe pas par l'application locale d'un objet, on la guette.
    /// </summary>
    private static readonly ItemSo.ItemBehaviour[] Watched =
    [
        ItemSo.ItemBehaviour.Invulnerability,
        ItemSo.ItemBehaviour.Velocity,
        ItemSo.ItemBehaviour.Freeze,
        ItemSo.ItemBehaviour.Burn,
        ItemSo.ItemBehaviour.Poison,
        ItemSo.ItemBehaviour.AllTech
    ];
    /// <summary>
    /// Watched behaviours that were active on the local coop player last frame. An effect fires
    /// only when a behaviour goes from inactive to active.
    /// </summary>
    private readonly HashSet<ItemSo.ItemBehaviour> _wasActive = [];
    /// <summary>
    /// Objet -> moment du dernier effet sur l'écran : l'hôte applique l'objet
    /// localement ET reçoit le RPC, l'effet n'est joué qu'une fois.
    /// </summary>
    private readonly Dictionary<ItemSo.ItemBehaviour, float> _lastFired = new();

    /// <summary>
    /// Registers the texts only once the category exists. If OnModInitialize has not created it,
    /// nothing is registered.
    /// </summary>
    protected override void OnGameReady()
    {
        if (_category != null)
        {
            MenuFxTexts.Register(_category);
        }
    }

    /// <summary>
    /// _instance is set first because every static entry point returns early while it is null.
    /// Readers elsewhere use `?.Value ?? default` with the same defaults as here, so they still
    /// work before the entries exist.
    /// </summary>
    protected override void OnModInitialize()
    {
        _instance = this;
        _category = MelonPreferences.CreateCategory("SwarmKit_MenuFx", "Effets des menus");
        _enabled = _category.CreateEntry("Enabled", true,
            description: "Effets des menus de récompense (niveau, glitch, coffre), de certains objets en partie et de la fin de partie.");
        // Default is 5. Values below 1 are raised to 1 by Factor, so the game's own emission is
        // never reduced.
        _particleMultiplier = _category.CreateEntry("ParticleMultiplier", 5f,
            description: "Multiplie les particules propres à ces menus. 1 : comme le jeu.");
        _orbsPerSecond = _category.CreateEntry("OrbsPerSecond", 60f,
            description: "Orbes d'XP émises par seconde pendant la gerbe. 0 : aucune.");
        _orbSize = _category.CreateEntry("OrbSize", 64f,
            description: "Taille moyenne d'une orbe, en pixels d'interface.");
        _levelUpCubes = _category.CreateEntry("LevelUpCubes", true,
            description: "Montée de niveau : des cubes d'XP, comme ceux du jeu, au lieu des orbes.");
        // The three helpers add the remaining entries in call order, which is also the order they
        // appear in the category.
        CreateMenuEntries(_category);
        CreatePickupEntries(_category);
        CreateEndEntries(_category);
    }

    /// <summary>
    /// Chest fountain settings, then glitch rain settings. SettingsFor and Opened read them at each
    /// opening, so a change applies from the next menu.
    /// </summary>
    private void CreateMenuEntries(MelonPreferences_Category category)
    {
        _chestFountain = category.CreateEntry("ChestFountain", true,
            description: "Coffre : fontaine de pansuns au lieu des orbes.");
        _chestMinSeconds = category.CreateEntry("ChestMinSeconds", 2.5f,
            description: "Durée minimale de la fontaine du coffre, en secondes.");
        _chestPerSecond = category.CreateEntry("ChestFountainPerSecond", 120f,
            description: "Pansuns lancés par seconde par la fontaine du coffre.");
        _chestSpeed = category.CreateEntry("ChestFountainSpeed", 1700f,
            description: "Vitesse de jaillissement des pansuns, en pixels d'interface par seconde : plus elle est haute, plus ils montent.");
        _chestSpread = category.CreateEntry("ChestFountainSpread", 25f,
            description: "Ouverture de la fontaine : écart maximal à la verticale, en degrés.");
        _chestDelay = category.CreateEntry("ChestFountainDelay", 0.35f,
            description: "Secondes entre deux vagues de fontaines (C, puis B et D, puis A et E…).");
        _chestSpacing = category.CreateEntry("ChestFountainSpacing", 0.06f,
            description: "Écart entre deux fontaines voisines, en part de la largeur de l'écran.");
        _chestTilt = category.CreateEntry("ChestFountainTilt", 12f,
            description: "Inclinaison des fontaines vers l'extérieur, en degrés par cran d'écart au centre (B et D une fois, A et E deux fois).");
        _glitchMatrix = category.CreateEntry("GlitchMatrix", true,
            description: "Choix de glitch : cascade de caractères turquoise et violets au lieu des orbes.");
        _glitchSeconds = category.CreateEntry("GlitchRainSeconds", 7f,
            description: "Durée pendant laquelle de nouvelles colonnes de caractères naissent, en secondes.");
        _glitchPerSecond = category.CreateEntry("GlitchRainPerSecond", 30f,
            description: "Colonnes de caractères lancées par seconde.");
        _glitchCharSize = category.CreateEntry("GlitchCharSize", 28f,
            description: "Taille d'un caractère de la cascade, en pixels d'interface.");
        _glitchSpeed = category.CreateEntry("GlitchRainSpeed", 700f,
            description: "Vitesse moyenne de chute des caractères, en pixels d'interface par seconde (±35 %).");
    }

    /// <summary>
    /// One toggle per watched behaviour, plus two values that ItemPicked copies onto the pickup
    /// effect before each firing.
    /// </summary>
    private void CreatePickupEntries(MelonPreferences_Category category)
    {
        _fxInvulnerability = category.CreateEntry("PickupInvulnerability", true,
            description: "En partie, armure d'invincibilité : gerbe d'étoiles dorées, puis ailes sur les bords et bordure dorée qui pulse.");
        _fxVelocity = category.CreateEntry("PickupVelocity", true,
            description: "En partie, bottes : traits de vitesse, puis traits blancs sur les bords.");
        _fxFreeze = category.CreateEntry("PickupFreeze", true,
            description: "En partie, puce de glace : flocon qui s'étend jusqu'aux bords, puis givre bleu et flocons.");
        _fxBurn = category.CreateEntry("PickupBurn", true,
            description: "En partie, puce de feu : anneau de flammes qui s'éloigne du centre, puis braises qui montent du bas.");
        _fxPoison = category.CreateEntry("PickupPoison", true,
            description: "En partie, puce de poison : bulles violettes qui partent du centre, puis bulles qui montent et bordure violette.");
        _fxAllTech = category.CreateEntry("PickupAllTech", true,
            description: "En partie, AllTech : salve d'éclairs bleus, puis éclairs qui claquent sur les bords de l'écran tant qu'il agit.");
        // ItemPicked clamps this to 0..1.
        _fxBorderOpacity = category.CreateEntry("PickupBorderOpacity", 0.8f,
            description: "Opacité de la bordure colorée tant qu'un objet agit. 0 : aucune bordure.");
        // ItemPicked clamps this to 0.1..5, a wider span than the option's 0.25..3, so a value
        // edited outside the menu within that span still passes.
        _fxIntensity = category.CreateEntry("PickupIntensity", 1f,
            description: "En partie : multiplie le nombre de particules des objets ; leur taille suit à moitié. 1 : réglage d'origine.");
    }

    /// <summary>
    /// End-of-match toggles, the two test switches, and the per-rarity burst lengths that
    /// SettingsFor passes as an array.
    /// </summary>
    private void CreateEndEntries(MelonPreferences_Category category)
    {
        _endVictory = category.CreateEntry("EndVictory", true,
            description: "Fin de partie, victoire : feu d'artifice tiré de derrière le panneau, en étoiles vertes.");
        _endDefeat = category.CreateEntry("EndDefeat", true,
            description: "Fin de partie, défaite : l'écran se fissure comme une vitre, des éclats tombent, voile rouge sombre sur les bords.");
        _endSurrender = category.CreateEntry("EndSurrender", true,
            description: "Fin de partie, abandon : une pluie de rectangles bleus à violets qui coulent.");
        _debugDrops = category.CreateDevEntry("DebugDrops", false,
            "Tests (solo) : Ctrl+1 à Ctrl+6 font tomber à côté du joueur l'armure, les bottes, la puce de glace, de feu, de poison ou AllTech.");
        // The description embeds QuickVictorySeconds, so it states the actual delay of 40 s.
        _debugVictory = category.CreateDevEntry("DebugQuickVictory", false,
            $"Tests (solo) : la partie se termine par une victoire au bout de {QuickVictorySeconds:0} s de jeu.");
        // The four rarity durations go to OrbSettings as one array in this order: common,
        // uncommon, rare, epic.
        _secondsCommon = category.CreateEntry("BurstSecondsCommon", 0.5f,
            description: "Secondes de gerbe par carte commune (et par carte sans rareté).");
        _secondsUncommon = category.CreateEntry("BurstSecondsUncommon", 0.75f,
            description: "Secondes de gerbe par carte peu commune.");
        _secondsRare = category.CreateEntry("BurstSecondsRare", 1f,
            description: "Secondes de gerbe par carte rare.");
        _secondsEpic = category.CreateEntry("BurstSecondsEpic", 1.5f,
            description: "Secondes de gerbe par carte épique.");
    }

    /// <summary>
    /// Builds fresh settings from the current preferences on every opening. Fountain style uses the
    /// chest rate and minimum duration. The other styles use OrbsPerSecond and a minimum of 0.
    /// Spread is clamped to 0..90, delay and spacing are floored at 0, and tilt is passed
    /// unclamped. Example: with defaults, "coffre" gets 120 per second and at least 2.5 s, and
    /// "niveau" gets 60 per second and no minimum.
    /// </summary>
    private OrbSettings SettingsFor(string menu, int chestTier = 1)
    {
        BurstStyle style = StyleFor(menu);
        bool fountain = style == BurstStyle.ChestFountain;
        return new OrbSettings(fountain ? _chestPerSecond?.Value ?? 120f : _orbsPerSecond?.Value ?? 0f,
            _orbSize?.Value ?? 64f, [_secondsCommon?.Value ?? 0.5f, _secondsUncommon?.Value ?? 0.75f,
                _secondsRare?.Value ?? 1f, _secondsEpic?.Value ?? 1.5f], style,
            fountain ? _chestMinSeconds?.Value ?? 2.5f : 0f,
            _chestSpeed?.Value ?? 1700f, Mathf.Clamp(_chestSpread?.Value ?? 25f, 0f, 90f), chestTier,
            Mathf.Max(0f, _chestDelay?.Value ?? 0.35f), Mathf.Max(0f, _chestSpacing?.Value ?? 0.06f),
            _chestTilt?.Value ?? 12f);
    }

    /// <summary>Palier du coffre (1 à 5) : d'après son stock de pansuns max.</summary>
    private static int ChestTier(ChestWidget? chest)
    {
        // Any failure while reading the chest data falls back to tier 1, so the fountain still
        // fires.
        try
        {
            ChestSo? data = chest?.ChestSo;
            // No widget or no chest data means tier 1.
            if (data == null)
            {
                return 1;
            }
            // maxPansuns is divided by 50, rounded up, and clamped to 1..5. Examples: 120 gives
            // 2.4, so tier 3; 0 gives tier 1; 400 gives 8, clamped to 5.
            int tier = Mathf.Clamp(Mathf.CeilToInt(data.maxPansuns / 50f), 1, 5);
            SwarmKitLog.Debug($"MenuFx : coffre « {data.pickupName} » ({data.maxPansuns} pansuns max.), palier {tier}.");
            return tier;
        }
        catch (Exception e)
        {
            SwarmKitLog.Debug("MenuFx : palier du coffre illisible (" + e.Message + ").");
            return 1;
        }
    }

    /// <summary>
    /// Objet de test : Ctrl+1 à Ctrl+6 posent à côté du joueur l'armure,
    /// les bottes, la puce de glace, de feu, de poison ou AllTech, comme au sol.
    /// </summary>
    private static readonly (KeyCode Key, ItemSo.ItemBehaviour Behaviour)[] DebugKeys =
    [
        (KeyCode.Alpha1, ItemSo.ItemBehaviour.Invulnerability),
        (KeyCode.Alpha2, ItemSo.ItemBehaviour.Velocity),
        (KeyCode.Alpha3, ItemSo.ItemBehaviour.Freeze),
        (KeyCode.Alpha4, ItemSo.ItemBehaviour.Burn),
        (KeyCode.Alpha5, ItemSo.ItemBehaviour.Poison),
        (KeyCode.Alpha6, ItemSo.ItemBehaviour.AllTech)
    ];

    /// <summary>
    /// Does nothing unless a Ctrl key is held. GetKeyDown fires once per press, so holding Ctrl+3
    /// drops a single item.
    /// </summary>
    private static void DebugDrop()
    {
        if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
        {
            return;
        }
        foreach ((KeyCode key, ItemSo.ItemBehaviour behaviour) in DebugKeys)
        {
            if (!Input.GetKeyDown(key))
            {
                continue;
            }
            try
            {
                Player? player = Game.LocalPlayer;
                var spawner = Game.Spawner?.GetPickupSpawner();
                // Takes the first pickup in the database with the requested behaviour.
                ItemSo? item = GameDb.Pickups?.itemPickups.ToManaged()
                    .FirstOrDefault(i => i != null && i.itemBehaviour == behaviour);
                // `!spawner` uses Unity's destroyed-object test, which the plain null check does
                // not cover. The break stops after the first failure, so one message is logged per
                // frame.
                if (player == null || spawner == null || !spawner || item == null)
                {
                    SwarmKitLog.Info($"MenuFx : test, {behaviour} impossible à faire tomber (hors partie ?).");
                    break;
                }
                // Placed 2 units along x from the player.
                spawner.Spawn(item, player.transform.position + new Vector3(2f, 0f, 0f));
                SwarmKitLog.Info($"MenuFx : test, « {item.pickupName} » ({behaviour}) posé à côté du joueur.");
            }
            catch (Exception e)
            {
                SwarmKitLog.Error("MenuFx (objet de test)", e);
            }
        }
    }

    /// <summary>Victoire de test : forcée au bout de 40 s de jeu.</summary>
    private const float QuickVictorySeconds = 40f;

    /// <summary>
    /// Set once the test victory has been forced, or has failed, so it runs at most once per run.
    /// OnRunStarted resets it.
    /// </summary>
    private bool _quickVictoryDone;

    /// <summary>
    /// Waits each frame until a local player exists and the run timer reaches QuickVictorySeconds.
    /// </summary>
    private void QuickVictory()
    {
        try
        {
            var timer = Game.Timer;
            if (Game.LocalPlayer == null || timer == null || !timer || timer.ElapsedTime < QuickVictorySeconds)
            {
                return;
            }
            // Set before EndGame so that a throw from the calls below does not cause a retry every
            // frame. The catch sets it too.
            _quickVictoryDone = true;
            SwarmKitLog.Info($"MenuFx : test, fin de partie forcée à {timer.ElapsedTime:0} s.");
            // Ends the timer, then shows the victory screen explicitly through the end-game
            // controller.
            timer.EndGame();
            EndGameMenuController? controller = Game.Resolve<Il2CppContent.Scripts.Zenject.Systems.UI.InGameUISystem>()?.EndGameMenuController;
            if (controller == null)
            {
                SwarmKitLog.Info("MenuFx : test, écran de fin introuvable.");
            }
            else
            {
                controller.Show(EndGameMenuController.EndMode.Victory);
            }
        }
        catch (Exception e)
        {
            _quickVictoryDone = true;
            SwarmKitLog.Error("MenuFx (victoire de test)", e);
        }
    }

    /// <summary>
    /// "niveau" becomes cubes and "coffre" becomes the fountain, each only when its toggle is on.
    /// Everything else gets orbs. A "glitch" opening with the matrix enabled never reaches this
    /// method.
    /// </summary>
    private BurstStyle StyleFor(string menu) => menu switch
    {
        "niveau" when _levelUpCubes?.Value == true => BurstStyle.Cubes,
        "coffre" when _chestFountain?.Value == true => BurstStyle.ChestFountain,
        _ => BurstStyle.Orbs
    };

    /// <summary>
    /// Raises maxParticles on every child ParticleSystem, inactive ones included, and skips systems
    /// already tracked. The current particle count is stored as the baseline, so only particles
    /// born later get extras. Returns the number of systems newly tracked.
    /// </summary>
    private int Track(GameObject root, float factor)
    {
        int count = 0;
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null || _tracked.Any(t => t.System == ps))
            {
                continue;
            }
            var main = ps.main;
            int id = ps.GetInstanceID();
            if (!_originalMax.TryGetValue(id, out int original))
            {
                _originalMax[id] = original = main.maxParticles;
            }
            // Example: an original cap of 40 with a factor of 5 gives 200. An original of 0 still
            // gives 1.
            main.maxParticles = Mathf.Max(1, Mathf.CeilToInt(original * factor));
            _tracked.Add(new TrackedParticles(ps, ps.particleCount));
            count++;
        }
        return count;
    }

    /// <summary>Emet, à chaque frame, le complément dû pour atteindre le facteur.</summary>
    private void TickTracked(float factor)
    {
        // Walks backwards so that RemoveAt does not skip the next element.
        for (int i = _tracked.Count - 1; i >= 0; i--)
        {
            TrackedParticles track = _tracked[i];
            // `!track.System` catches systems that Unity has destroyed, for example when the menu
            // is torn down.
            if (track.System == null || !track.System)
            {
                _tracked.RemoveAt(i);
                continue;
            }
            // born is the net rise in live particles since the last frame. Example: the count goes
            // from 10 to 14 with a factor of 5, so born is 4 and extra is round(4 × 4) = 16. If
            // more particles die than are born, nothing is added.
            int born = track.System.particleCount - track.Last;
            if (born > 0)
            {
                int extra = Mathf.RoundToInt(born * (factor - 1f));
                if (extra > 0)
                {
                    track.System.Emit(extra);
                }
            }
            track.Last = track.System.particleCount;
        }
    }

    /// <summary>
    /// Effects are ticked first and unconditionally, so effects already started keep animating even
    /// if the mod is switched off.
    /// </summary>
    protected override void OnModUpdate()
    {
        _burst.Tick();
        _glitchRain.Tick();
        _pickups.Tick();
        _cracks.Tick();
        _fireworks.Tick();
        _rain.Tick();
        WatchCoopItems();
        if (_debugDrops?.Value == true)
        {
            DebugDrop();
        }
        if (_debugVictory?.Value == true && !_quickVictoryDone)
        {
            QuickVictory();
        }
        WatchGlitchMenu();
        // With nothing tracked, the UI lookups below are skipped.
        if (_tracked.Count == 0)
        {
            return;
        }
        try
        {
            var inGameUi = Game.Resolve<Il2CppContent.Scripts.Zenject.Systems.UI.InGameUISystem>();
            // A menu counts as open if the level-up or glitch controller is displayed, or if the
            // remembered chest widget still exists and is active.
            bool open = inGameUi?.LevelUpMenuController?.IsDisplayed == true
                || inGameUi?.GlitchMenuController?.IsDisplayed == true
                || (_chest != null && _chest && _chest.IsActive);
            if (open && _enabled?.Value == true)
            {
                TickTracked(Factor);
            }
            else
            {
                // Tracking is dropped, but the caps already raised stay as they are. _originalMax
                // keeps the originals for the next opening.
                _tracked.Clear();
            }
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MenuFx", e);
        }
    }

    /// <summary>Facteur appliqué aux systèmes de particules suivis, au moins 1.</summary>
    private float Factor => Mathf.Max(1f, _particleMultiplier?.Value ?? 1f);

    /// <summary>
    /// Le menu de glitch est peuplé hors du Show du contrôleur : son ouverture
    /// est guettée ici pour y rajouter les orbes et les particules.
    /// </summary>
    private void WatchGlitchMenu()
    {
        // While the mod is disabled, _glitchShown is not updated.
        if (_enabled?.Value != true)
        {
            return;
        }
        try
        {
            bool displayed = Game.Resolve<Il2CppContent.Scripts.Zenject.Systems.UI.InGameUISystem>()
                ?.GlitchMenuController?.IsDisplayed == true;
            // Une ouverture déjà prise en charge dans la dernière seconde ne
            // déclenche pas une seconde fois le bloc du menu de glitch.
            bool handled = _lastOpened.TryGetValue("glitch", out float time)
                && Time.realtimeSinceStartup - time < 1f;
            // Fires only on the frame the menu becomes displayed, and not if Opened already
            // handled "glitch" within the last second.
            if (displayed && !_glitchShown && !handled)
            {
                // Takes the first GlitchMenu found in the scene; its newContent transform serves
                // as the card root.
                var menu = Object.FindObjectOfType<GlitchMenu>();
                if (menu != null)
                {
                    Opened("glitch", menu.gameObject, menu.newContent?.transform);
                }
            }
            // Recorded every frame, so only a fresh opening is a new rising edge.
            _glitchShown = displayed;
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MenuFx (menu de glitch)", e);
        }
    }

    /// <summary>
    /// Glitch menu display state on the previous frame.
    /// </summary>
    private bool _glitchShown;

    protected override void OnModShutdown()
    {
        _burst.Shutdown();
        _glitchRain.Shutdown();
        _pickups.Shutdown();
        _cracks.Shutdown();
        _fireworks.Shutdown();
        _rain.Shutdown();
    }

    /// <summary>
    /// Set in OnModInitialize and read by every static entry point.
    /// </summary>
    private static MenuFxMod? _instance;

    /// <summary>
    /// Chest widget from the last "coffre" opening. OnModUpdate treats it as an open menu while it
    /// is active, and Opened reads its tier.
    /// </summary>
    private ChestWidget? _chest;

    /// <summary>
    /// Runs at each run start: re-arms the test victory, clears pickup effects left from the
    /// previous run, and preloads assets. Glitch rain is preloaded only when the matrix style is
    /// on. Failures are logged and do not stop the run.
    /// </summary>
    protected override void OnRunStarted(Il2CppContent.Scripts.Data_Management.Stages.StageSo stage)
    {
        _quickVictoryDone = false;
        try
        {
            var watch = Stopwatch.StartNew();
            _pickups.Clear();
            _pickups.Warm();
            ChestSprites.Warm();
            if (_glitchMatrix?.Value == true)
            {
                _glitchRain.Warm();
            }
            SwarmKitLog.Info($"MenuFx : préchargement en {watch.ElapsedMilliseconds} ms.");
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MenuFx (préchargement)", e);
        }
    }

    /// <summary>
    /// Menu names tested here and in StyleFor are "coffre", "glitch" and "niveau". root is where
    /// particle systems are searched, and cards is handed to the effect.
    /// </summary>
    internal static void Opened(string menu, GameObject root, Transform? cards)
    {
        MenuFxMod? self = _instance;
        if (self == null || self._enabled?.Value != true)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        // A repeat of the same menu within 0.5 s is ignored. Calls at 10.0 and 10.3 fire once, and
        // a third at 10.6 fires again, because ignored calls do not move the timestamp.
        if (self._lastOpened.TryGetValue(menu, out float last) && now - last < 0.5f)
        {
            return;
        }
        // Stored before the effect runs, so an opening that throws below still counts for the
        // debounce.
        self._lastOpened[menu] = now;

        try
        {
            // GetComponent returns null if root carries no chest widget; ChestTier then gives tier
            // 1.
            if (menu == "coffre")
            {
                self._chest = root.GetComponent<ChestWidget>();
            }
            // Chest particle systems are not scaled. Other menus track theirs with the current
            // factor.
            int tracked = menu == "coffre" ? 0 : self.Track(root, self.Factor);
            string burst;
            if (menu == "glitch" && self._glitchMatrix?.Value == true)
            {
                var rain = new GlitchRainSettings(self._glitchSeconds?.Value ?? 7f,
                    self._glitchPerSecond?.Value ?? 30f, self._glitchCharSize?.Value ?? 28f,
                    self._glitchSpeed?.Value ?? 700f);
                // The rain's returned text is appended to the log line.
                burst = "en cascade " + self._glitchRain.Fire(cards, rain);
            }
            else
            {
                // Only the chest gets a tier; every other menu uses 1.
                int chestTier = menu == "coffre" ? ChestTier(self._chest) : 1;
                burst = self._burst.Fire(cards, self.SettingsFor(menu, chestTier));
            }
            string message = $"MenuFx : menu {menu} ouvert, {tracked} système(s) de particules suivi(s) ; orbes {burst}.";
            // The first opening of each menu is logged at Info, later ones at Debug.
            if (self._reported.Add(menu))
            {
                SwarmKitLog.Info(message);
            }
            else
            {
                SwarmKitLog.Debug(message);
            }
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MenuFx", e);
        }
    }

    /// <summary>
    /// Un objet vient d'être appliqué sur le joueur : effet d'écran pour la
    /// durée de l'objet, lue dans la base quand elle n'est pas donnée.
    /// </summary>
    internal static void ItemPicked(ItemSo.ItemBehaviour behaviour, float duration = -1f)
    {
        MenuFxMod? self = _instance;
        if (self == null || self._enabled?.Value != true)
        {
            return;
        }
        try
        {
            // Only the six behaviours with their toggle on map to a kind. Any other case returns
            // below without updating _lastFired.
            PickupKind? kind = behaviour switch
            {
                ItemSo.ItemBehaviour.Invulnerability when self._fxInvulnerability?.Value == true => PickupKind.Invulnerability,
                ItemSo.ItemBehaviour.Velocity when self._fxVelocity?.Value == true => PickupKind.Velocity,
                ItemSo.ItemBehaviour.Freeze when self._fxFreeze?.Value == true => PickupKind.Freeze,
                ItemSo.ItemBehaviour.Burn when self._fxBurn?.Value == true => PickupKind.Burn,
                ItemSo.ItemBehaviour.Poison when self._fxPoison?.Value == true => PickupKind.Poison,
                ItemSo.ItemBehaviour.AllTech when self._fxAllTech?.Value == true => PickupKind.AllTech,
                _ => null
            };
            if (kind == null)
            {
                return;
            }
            // A negative duration means none was given. The first database item with this
            // behaviour supplies it, or 0 if none matches.
            if (duration < 0f)
            {
                duration = GameDb.Pickups?.itemPickups.ToManaged()
                    .FirstOrDefault(i => i != null && i.itemBehaviour == behaviour)?.Duration ?? 0f;
            }
            // Both settings are copied before each Fire, so a change in the preferences applies
            // from the next pickup.
            self._pickups.BorderOpacity = Mathf.Clamp01(self._fxBorderOpacity?.Value ?? 0.8f);
            self._pickups.Intensity = Mathf.Clamp(self._fxIntensity?.Value ?? 1f, 0.1f, 5f);
            self._pickups.Fire(kind.Value, duration);
            // Read by FiredRecently to suppress the coop duplicate within one second.
            self._lastFired[behaviour] = Time.realtimeSinceStartup;
            SwarmKitLog.Debug($"MenuFx : objet {behaviour} ramassé, effet de {duration:0.##} s.");
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MenuFx (objet ramassé)", e);
        }
    }

    /// <summary>
    /// Objet reçu par le réseau en coop : l'effet n'est joué que pour le joueur
    /// local, et pas une seconde fois si l'application locale l'a déjà joué.
    /// </summary>
    internal static void ItemPickedCoop(ItemSo.ItemBehaviour behaviour, uint ingamePlayerID, float duration = -1f)
    {
        try
        {
            // If no local coop player is found, or the lookup throws, the effect is still played
            // as if it were for the local player.
            CoopPlayer? local = LocalCoopPlayer();
            if (local != null && local.IngamePlayerID != ingamePlayerID)
            {
                SwarmKitLog.Debug($"MenuFx : coop, {behaviour} pour le joueur {ingamePlayerID}, pas le joueur local ({local.IngamePlayerID}).");
                return;
            }
        }
        catch (Exception e)
        {
            SwarmKitLog.Debug("MenuFx : joueur local introuvable (" + e.Message + ").");
        }
        // Covers the host, where the local application already fired within the last second.
        if (_instance?.FiredRecently(behaviour) == true)
        {
            return;
        }
        // With _instance null, nothing is logged and ItemPicked returns at once.
        if (_instance?._reported.Add("rpc " + behaviour) == true)
        {
            SwarmKitLog.Info($"MenuFx : coop, {behaviour} reçu par le réseau (une fois par objet).");
        }
        ItemPicked(behaviour, duration);
    }

    /// <summary>
    /// Returns the cached player while Unity still considers it alive. Otherwise it scans every
    /// CoopPlayer for the local one. When none is found, the null result is cached, so the scan
    /// repeats on every call.
    /// </summary>
    private static CoopPlayer? LocalCoopPlayer()
    {
        if (_localCoop != null && _localCoop)
        {
            return _localCoop;
        }
        return _localCoop = Object.FindObjectsOfType<CoopPlayer>().FirstOrDefault(p => p.IsLocalPlayer);
    }

    private static CoopPlayer? _localCoop;

    /// <summary>
    /// One-second window. After a firing at 20.0, a check at 20.8 is true and a check at 21.2 is
    /// false.
    /// </summary>
    private bool FiredRecently(ItemSo.ItemBehaviour behaviour) =>
        _lastFired.TryGetValue(behaviour, out float time) && Time.realtimeSinceStartup - time < 1f;

    /// <summary>
    /// En coop, un objet peut être appliqué au joueur local par le réseau :
    /// son passage à l'état actif est détecté ici.
    /// </summary>
    private void WatchCoopItems()
    {
        // Outside coop, or while disabled, the memory is cleared, so an item still active on
        // returning fires again.
        if (!Game.IsCoop || _enabled?.Value != true)
        {
            _wasActive.Clear();
            return;
        }
        try
        {
            CoopPlayer? local = LocalCoopPlayer();
            if (local == null)
            {
                return;
            }
            foreach (ItemSo.ItemBehaviour behaviour in Watched)
            {
                bool active = local.HasActiveItem(behaviour);
                // Add succeeds only on the frame a behaviour turns active, so a lasting item fires
                // once. Add runs before FiredRecently, so the behaviour is marked active even when
                // the effect is skipped as a duplicate.
                if (active && _wasActive.Add(behaviour) && !FiredRecently(behaviour))
                {
                    if (_reported.Add("état " + behaviour))
                    {
                        SwarmKitLog.Info($"MenuFx : coop, {behaviour} vu actif sur le joueur local (une fois par objet).");
                    }
                    // No duration is passed, so ItemPicked reads it from the database.
                    ItemPicked(behaviour);
                }
                else if (!active)
                {
                    _wasActive.Remove(behaviour);
                }
            }
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MenuFx (objets en coop)", e);
            // Drops the cached player after an error, so the next frame searches again.
            _localCoop = null;
        }
    }

    /// <summary>
    /// Fin de partie : feu, fissures ou pluie selon le mode. Les effets d'objets
    /// en cours sont effacés d'abord.
    /// </summary>
    internal static void GameEnded(EndGameMenuController.EndMode mode)
    {
        MenuFxMod? self = _instance;
        if (self == null || self._enabled?.Value != true)
        {
            return;
        }
        try
        {
            // Pickup effects are cleared for every mode, even when that mode's end effect is
            // switched off.
            self._pickups.Clear();
            // Any mode other than Victory or Defeat is handled as a surrender.
            bool enabled = mode switch
            {
                EndGameMenuController.EndMode.Victory => self._endVictory?.Value == true,
                EndGameMenuController.EndMode.Defeat => self._endDefeat?.Value == true,
                _ => self._endSurrender?.Value == true
            };
            if (!enabled)
            {
                return;
            }
            // The true argument includes inactive objects, since the menu may not be active yet.
            var menu = Object.FindObjectOfType<EndGameMenu>(true);
            // The names of the menu's children are logged once per session.
            if (menu != null && self._reported.Add("fin"))
            {
                string[] children = Enumerable.Range(0, menu.transform.childCount)
                    .Select(i => menu.transform.GetChild(i).name).ToArray();
                SwarmKitLog.Info("MenuFx : écran de fin, enfants de « " + menu.name + " » : " + string.Join(", ", children) + ".");
            }
            // If the menu is not found, the effect receives null.
            Transform? sky = mode switch
            {
                EndGameMenuController.EndMode.Victory => menu?.victoryGroup?.transform,
                EndGameMenuController.EndMode.Defeat => menu?.defeatGroup?.transform,
                _ => menu?.surrenderGroup?.transform
            };
            string? what = mode switch
            {
                EndGameMenuController.EndMode.Victory => "feu d'artifice " + self._fireworks.Fire(sky),
                EndGameMenuController.EndMode.Defeat => "fissures " + self._cracks.Fire(sky),
                _ => "pluie " + self._rain.Fire(sky)
            };
            SwarmKitLog.Info($"MenuFx : fin de partie ({mode}), {what}.");
        }
        catch (Exception e)
        {
            SwarmKitLog.Error("MenuFx (fin de partie)", e);
        }
    }

    #region Préférences

    /// <summary>
    /// Null until OnModInitialize creates it, which OnGameReady checks.
    /// </summary>
    private MelonPreferences_Category? _category;

    [ModOptionGroup("Général")]
    private MelonPreferences_Entry<bool>? _enabled;
    /// <summary>
    /// The option range stops at 10, but Factor only sets a floor of 1.
    /// </summary>
    [ModOptionGroup("Général")]
    [ModOptionRange(1f, 10f)]
    [ModOptionStep(0.5f)]
    private MelonPreferences_Entry<float>? _particleMultiplier;
    [ModOptionGroup("Gerbes")]
    [ModOptionRange(0f, 200f)]
    [ModOptionStep(5f)]
    private MelonPreferences_Entry<float>? _orbsPerSecond;
    [ModOptionGroup("Gerbes")]
    [ModOptionRange(16f, 160f)]
    [ModOptionStep(4f)]
    private MelonPreferences_Entry<float>? _orbSize;
    [ModOptionGroup("Gerbes")]
    private MelonPreferences_Entry<bool>? _levelUpCubes;
    [ModOptionGroup("Coffre")]
    private MelonPreferences_Entry<bool>? _chestFountain;
    [ModOptionGroup("Coffre")]
    [ModOptionRange(0f, 10f)]
    [ModOptionStep(0.5f)]
    private MelonPreferences_Entry<float>? _chestMinSeconds;
    [ModOptionGroup("Coffre")]
    [ModOptionRange(0f, 400f)]
    [ModOptionStep(10f)]
    private MelonPreferences_Entry<float>? _chestPerSecond;
    [ModOptionGroup("Coffre")]
    [ModOptionRange(500f, 3000f)]
    [ModOptionStep(50f)]
    private MelonPreferences_Entry<float>? _chestSpeed;
    /// <summary>
    /// The option allows up to 60 degrees, while SettingsFor clamps to 0..90.
    /// </summary>
    [ModOptionGroup("Coffre")]
    [ModOptionRange(0f, 60f)]
    [ModOptionStep(5f)]
    private MelonPreferences_Entry<float>? _chestSpread;
    [ModOptionGroup("Coffre")]
    [ModOptionRange(0f, 1.5f)]
    [ModOptionStep(0.05f)]
    private MelonPreferences_Entry<float>? _chestDelay;
    /// <summary>
    /// A share of screen width; 0.06 is shown as 6 %.
    /// </summary>
    [ModOptionGroup("Coffre")]
    [ModOptionRange(0f, 0.25f, Percent = true)]
    [ModOptionStep(0.01f)]
    private MelonPreferences_Entry<float>? _chestSpacing;
    [ModOptionGroup("Coffre")]
    [ModOptionRange(0f, 40f)]
    [ModOptionStep(2f)]
    private MelonPreferences_Entry<float>? _chestTilt;
    [ModOptionGroup("Gerbes")]
    [ModOptionRange(0f, 5f)]
    [ModOptionStep(0.25f)]
    private MelonPreferences_Entry<float>? _secondsCommon;
    [ModOptionGroup("Gerbes")]
    [ModOptionRange(0f, 5f)]
    [ModOptionStep(0.25f)]
    private MelonPreferences_Entry<float>? _secondsUncommon;
    [ModOptionGroup("Gerbes")]
    [ModOptionRange(0f, 5f)]
    [ModOptionStep(0.25f)]
    private MelonPreferences_Entry<float>? _secondsRare;
    [ModOptionGroup("Gerbes")]
    [ModOptionRange(0f, 5f)]
    [ModOptionStep(0.25f)]
    private MelonPreferences_Entry<float>? _secondsEpic;
    [ModOptionGroup("Glitch")]
    private MelonPreferences_Entry<bool>? _glitchMatrix;
    [ModOptionGroup("Glitch")]
    [ModOptionRange(0f, 20f)]
    [ModOptionStep(0.5f)]
    private MelonPreferences_Entry<float>? _glitchSeconds;
    [ModOptionGroup("Glitch")]
    [ModOptionRange(0f, 100f)]
    [ModOptionStep(5f)]
    private MelonPreferences_Entry<float>? _glitchPerSecond;
    [ModOptionGroup("Glitch")]
    [ModOptionRange(12f, 64f)]
    [ModOptionStep(2f)]
    private MelonPreferences_Entry<float>? _glitchCharSize;
    [ModOptionGroup("Glitch")]
    [ModOptionRange(100f, 3000f)]
    [ModOptionStep(50f)]
    private MelonPreferences_Entry<float>? _glitchSpeed;
    [ModOptionGroup("En partie")]
    private MelonPreferences_Entry<bool>? _fxInvulnerability;
    [ModOptionGroup("En partie")]
    private MelonPreferences_Entry<bool>? _fxVelocity;
    [ModOptionGroup("En partie")]
    private MelonPreferences_Entry<bool>? _fxFreeze;
    [ModOptionGroup("En partie")]
    private MelonPreferences_Entry<bool>? _fxBurn;
    [ModOptionGroup("En partie")]
    private MelonPreferences_Entry<bool>? _fxPoison;
    [ModOptionGroup("En partie")]
    private MelonPreferences_Entry<bool>? _fxAllTech;
    /// <summary>
    /// 0 hides the coloured border while an item is active.
    /// </summary>
    [ModOptionGroup("En partie")]
    [ModOptionRange(0f, 1f, Percent = true)]
    [ModOptionStep(0.05f)]
    private MelonPreferences_Entry<float>? _fxBorderOpacity;
    [ModOptionGroup("En partie")]
    [ModOptionRange(0.25f, 3f)]
    [ModOptionStep(0.25f)]
    private MelonPreferences_Entry<float>? _fxIntensity;
    [ModOptionGroup("Fin de partie")]
    private MelonPreferences_Entry<bool>? _endVictory;
    [ModOptionGroup("Fin de partie")]
    private MelonPreferences_Entry<bool>? _endDefeat;
    [ModOptionGroup("Fin de partie")]
    private MelonPreferences_Entry<bool>? _endSurrender;
    /// <summary>
    /// Read every frame in OnModUpdate; the shortcuts only act when the spawner and a local player
    /// exist.
    /// </summary>
    [ModOptionGroup("Tests")]
    private MelonPreferences_Entry<bool>? _debugDrops;
    /// <summary>
    /// Checked each frame until the victory has been forced once in the run.
    /// </summary>
    [ModOptionGroup("Tests")]
    private MelonPreferences_Entry<bool>? _debugVictory;

    #endregion
}
