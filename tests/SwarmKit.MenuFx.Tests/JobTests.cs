using System.Globalization;
using Il2CppContent.Scripts.Data_Management.Perks.Gears;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Zenject.Systems;
using Il2CppContent.UI.Menus.Defeat.Scripts;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SwarmKit.MenuFx.Tests;

/// <summary>One test per job of MenuFxMod, each through the game events the hooks and polling join to it.</summary>
public class JobTests
{
    private const string Pickups = "SwarmKit.MenuFx.Pickups";
    private const string Burst = "SwarmKit.MenuFx";

    private static readonly ItemSo.ItemBehaviour[] Six =
    [
        ItemSo.ItemBehaviour.Invulnerability, ItemSo.ItemBehaviour.Velocity, ItemSo.ItemBehaviour.Freeze,
        ItemSo.ItemBehaviour.Burn, ItemSo.ItemBehaviour.Poison, ItemSo.ItemBehaviour.AllTech
    ];

    private static Transform[] Layers() =>
        Object.FindObjectsOfType<Transform>(true).Where(t => t.name.StartsWith(Burst)).ToArray();

    [Fact]
    public void Loading_creates_the_35_entries_with_their_defaults_and_a_saved_value_wins()
    {
        using var run = new ModRun("OrbSize = 80\n");
        Assert.Equal(35, MelonPreferences.GetCategory("SwarmKit_MenuFx").Entries.Count);
        Assert.True(run.Entry<bool>("Enabled").Value);
        Assert.Equal(5f, run.Entry<float>("ParticleMultiplier").Value);
        Assert.Equal(0.35f, run.Entry<float>("ChestFountainDelay").Value);
        Assert.False(run.Entry<bool>("DebugDrops").Value);
        Assert.Equal(1.5f, run.Entry<float>("BurstSecondsEpic").Value);
        Assert.Equal(80f, run.Entry<float>("OrbSize").Value);
    }

    [Fact]
    public void Game_ready_gives_the_entries_their_texts_in_the_game_language()
    {
        CultureInfo culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            using (var run = new ModRun())
            {
                Assert.Equal("Fountain speed", run.Entry<float>("ChestFountainSpeed").DisplayName);
                Assert.StartsWith("Launch speed of the pansuns", run.Entry<float>("ChestFountainSpeed").Description);
                Assert.Equal("Menu effects", MelonPreferences.GetCategory("SwarmKit_MenuFx").DisplayName);
            }
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("fr-FR");
            using (var run = new ModRun())
            {
                Assert.Equal("Vitesse de la fontaine", run.Entry<float>("ChestFountainSpeed").DisplayName);
            }
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void Level_up_bursts_cubes_in_the_rarity_colours_for_the_summed_seconds_or_orbs_without_cubes()
    {
        using (var run = new ModRun())
        {
            run.Scene.ShowLevelUp(GearSo.Rarity.Common, GearSo.Rarity.Rare, GearSo.Rarity.Epic);
            run.Scene.Wait(1.2f);
            var tints = ModRun.Pieces(Burst, "Orb").Select(o => o.sprite.texture.GetPixel(32, 50)).Distinct();
            var expected = new[] { GearSo.Rarity.Common, GearSo.Rarity.Rare, GearSo.Rarity.Epic }
                .Select(r => GearSo.GetRarityColor(r, false));
            Assert.Equivalent(expected, tints, strict: true);
            Assert.Contains("gerbe de 3 s (1 Common, 1 Rare, 1 Epic)", run.Log);
        }
        using (var run = new ModRun())
        {
            run.Scene.ShowLevelUp(GearSo.Rarity.Common);
            run.Scene.Wait(0.6f);
            run.Scene.DealCard(GearSo.Rarity.Epic);
            run.Scene.Wait(0.6f);
            Assert.Contains("gerbe de 2 s (1 Common, 1 Epic)", run.Log);
        }
        using (var run = new ModRun("LevelUpCubes = false\n"))
        {
            run.Scene.ShowLevelUp(GearSo.Rarity.Rare);
            run.Scene.Wait(0.5f);
            Assert.All(ModRun.Pieces(Burst, "Orb"), o => Assert.Equal("xp_10", o.sprite.name));
        }
    }

    [Fact]
    public void Glitch_menu_lets_the_character_rain_fall_or_bursts_orbs_without_the_matrix()
    {
        using (var run = new ModRun())
        {
            run.Scene.ShowGlitch(3);
            run.Scene.Wait(0.5f);
            var columns = ModRun.Pieces<TextMeshProUGUI>("SwarmKit.MenuFx.GlitchRain", "Text")
                .Select(t => (RectTransform)t.transform.parent).ToArray();
            Assert.NotEmpty(columns);
            var tops = columns.Select(c => c.anchoredPosition.y).ToArray();
            run.Scene.Wait(0.1f);
            Assert.All(columns.Zip(tops), c => Assert.True(c.First.anchoredPosition.y < c.Second));
        }
        using (var run = new ModRun("GlitchMatrix = false\n"))
        {
            run.Scene.ShowGlitch(3);
            run.Scene.Wait(0.5f);
            Assert.NotEmpty(ModRun.Pieces(Burst, "Orb"));
            Assert.Null(ModRun.Layer("SwarmKit.MenuFx.GlitchRain"));
        }
    }

    /// <summary>Fountain columns in steps of half a slot (spacing 6 % of 1920), straight up with no spread or tilt.</summary>
    private static int[] Columns() => ModRun.Pieces(Burst, "Orb")
        .Select(o => Mathf.RoundToInt(o.rectTransform.anchoredPosition.x / (0.06f * 1920f / 2f))).Distinct().Order().ToArray();

    [Fact]
    public void Chest_fountain_fires_the_slots_of_its_tier_row_after_row_or_orbs_without_the_fountain()
    {
        using (var run = new ModRun("ChestFountainSpread = 0\nChestFountainTilt = 0\n"))
        {
            run.Scene.OpenChest(120);
            run.Scene.Wait(0.3f);
            Assert.Equal([0], Columns());
            run.Scene.Wait(0.2f);
            Assert.Equal([-2, 0, 2], Columns());
            run.Scene.Wait(0.5f);
            Assert.Equal([-4, -2, 0, 2, 4], Columns());
            Assert.All(ModRun.Pieces(Burst, "Orb"), o => Assert.Equal("pansun_1", o.sprite.name));
        }
        using (var run = new ModRun("ChestFountain = false\n"))
        {
            run.Scene.OpenChest(120);
            run.Scene.Wait(0.5f);
            Assert.All(ModRun.Pieces(Burst, "Orb"), o => Assert.Equal("xp_10", o.sprite.name));
        }
    }

    [Fact]
    public void Particle_multiplier_makes_the_open_menu_emit_five_times_and_raises_its_cap_once()
    {
        using var run = new ModRun();
        ParticleSystem particles = run.Scene.LevelUpParticles;
        run.Scene.ShowLevelUp(GearSo.Rarity.Common);
        run.Scene.Wait(2f);
        Assert.InRange(particles.particleCount, 280, 300);
        Assert.Equal(500, particles.main.maxParticles);
        run.Scene.CloseMenus();
        run.Scene.Wait(0.6f);
        run.Scene.ShowLevelUp(GearSo.Rarity.Common);
        run.Scene.Frame();
        Assert.Equal(500, particles.main.maxParticles);
    }

    [Fact]
    public void Pickups_give_their_burst_and_a_border_for_their_duration_and_other_items_nothing()
    {
        foreach (ItemSo.ItemBehaviour behaviour in Six)
        {
            using var run = new ModRun();
            run.Scene.GiveItem(behaviour, 0.5f);
            run.Scene.Frame();
            Assert.NotEmpty(ModRun.Pieces(Pickups, "Bit"));
            Assert.Single(ModRun.Pieces(Pickups, "Aura " + behaviour));
            int wings = ModRun.Pieces(Pickups, "Aile gauche").Length + ModRun.Pieces(Pickups, "Aile droite").Length;
            Assert.Equal(behaviour == ItemSo.ItemBehaviour.Invulnerability ? 2 : 0, wings);
            run.Scene.Wait(0.6f);
            Assert.Empty(ModRun.Pieces(Pickups, "Aura " + behaviour));
            Assert.Empty(ModRun.Pieces(Pickups, "Aile gauche"));
        }
        using (var run = new ModRun())
        {
            run.Scene.GiveItem(ItemSo.ItemBehaviour.Magnet, 5f);
            run.Scene.Frame();
            Assert.Null(ModRun.Layer(Pickups));
        }
    }

    [Fact]
    public void Coop_plays_an_item_once_for_the_local_player_only()
    {
        using var run = new ModRun(debug: true);
        run.Scene.JoinCoop(1);
        run.Scene.ReceiveItemRpc(ItemSo.ItemBehaviour.Velocity, 1);
        run.Scene.GiveItem(ItemSo.ItemBehaviour.Freeze);
        Assert.Equal(1, run.Count("objet Freeze ramassé"));
        run.Scene.ReceiveItemRpc(ItemSo.ItemBehaviour.Freeze, 1);
        run.Scene.ReceiveItemRpc(ItemSo.ItemBehaviour.Burn, 2);
        run.Scene.LocalCoop.SetItemActive(ItemSo.ItemBehaviour.Poison, true);
        run.Scene.Wait(0.5f);
        Assert.Equal(1, run.Count("objet Velocity ramassé"));
        Assert.Equal(1, run.Count("objet Freeze ramassé"));
        Assert.Equal(0, run.Count("objet Burn ramassé"));
        Assert.Equal(1, run.Count("objet Poison ramassé"));
    }

    [Fact]
    public void End_of_run_builds_the_layer_of_its_mode_and_clears_the_pickup_effects()
    {
        foreach (var (mode, layer, piece) in new[]
                 {
                     (EndGameMenuController.EndMode.Victory, "SwarmKit.MenuFx.Victoire", "Étincelle"),
                     (EndGameMenuController.EndMode.Defeat, "SwarmKit.MenuFx.Defeat", "Fissure"),
                     (EndGameMenuController.EndMode.Surrender, "SwarmKit.MenuFx.Abandon", "Goutte")
                 })
        {
            using var run = new ModRun();
            run.Scene.GiveItem(ItemSo.ItemBehaviour.Freeze, 5f);
            run.Scene.Frame();
            run.Scene.EndRun(mode);
            run.Scene.Wait(0.3f);
            Assert.NotEmpty(ModRun.Pieces(layer, piece));
            Assert.Equivalent(new[] { Pickups, layer }, Layers().Select(t => t.name), strict: true);
            Assert.Empty(ModRun.Pieces(Pickups, "Aura Freeze"));
            Assert.Empty(ModRun.Pieces(Pickups, "Bit"));
        }
    }

    [Fact]
    public void Run_start_preloads_the_pickup_layer_and_glitch_columns_and_clears_running_pickups()
    {
        using var run = new ModRun();
        run.Scene.GiveItem(ItemSo.ItemBehaviour.Burn, 10f);
        run.Scene.Frame();
        Assert.Single(ModRun.Pieces(Pickups, "Aura Burn"));
        run.Scene.StartRun();
        Assert.Empty(ModRun.Pieces(Pickups, "Aura Burn"));
        Assert.NotNull(ModRun.Layer("Éclairs"));
        Assert.NotNull(ModRun.Layer("Flocon"));
        Assert.Equal(80, ModRun.Layer("SwarmKit.MenuFx.GlitchRain")!.GetComponentsInChildren<Transform>(true)
            .Count(t => t.name == "Glyphs"));
        Assert.Contains("préchargement", run.Log);
    }

    [Fact]
    public void Test_drops_put_the_item_of_ctrl_and_a_digit_two_units_from_the_player()
    {
        using var run = new ModRun("DebugDrops = true\n");
        run.Scene.PressKeys(KeyCode.Alpha3);
        Assert.Empty(Object.FindObjectsOfType<WorldPickup>());
        run.Scene.PressKeys(KeyCode.LeftControl, KeyCode.Alpha3);
        WorldPickup dropped = Assert.Single(Object.FindObjectsOfType<WorldPickup>());
        Assert.Equal(ItemSo.ItemBehaviour.Freeze, ((ItemSo)dropped.Pickup).itemBehaviour);
        Vector3 player = run.Scene.Player.transform.position, at = dropped.transform.position;
        Assert.Equal((player.x + 2f, player.y, player.z), (at.x, at.y, at.z));
    }

    [Fact]
    public void Quick_victory_ends_the_run_with_fireworks_after_40_seconds_once()
    {
        using var run = new ModRun("DebugQuickVictory = true\n");
        run.Scene.StartRun();
        run.Scene.Wait(39.5f);
        Assert.Null(ModRun.Layer("SwarmKit.MenuFx.Victoire"));
        run.Scene.Wait(1f);
        Assert.True(run.Scene.EndGameMenu.victoryGroup.activeSelf);
        Assert.NotEmpty(ModRun.Pieces("SwarmKit.MenuFx.Victoire", "Étincelle"));
        run.Scene.Wait(2f);
        Assert.Equal(1, run.Count("fin de partie (Victory)"));
    }

    [Fact]
    public void Disabled_mod_builds_no_effect()
    {
        using var run = new ModRun("Enabled = false\n");
        run.Scene.ShowLevelUp(GearSo.Rarity.Epic);
        run.Scene.Wait(0.6f);
        run.Scene.CloseMenus();
        run.Scene.ShowGlitch(2);
        run.Scene.OpenChest(400);
        run.Scene.GiveItem(ItemSo.ItemBehaviour.Freeze, 5f);
        run.Scene.EndRun(EndGameMenuController.EndMode.Victory);
        run.Scene.Wait(0.5f);
        Assert.Empty(Layers());
        Assert.Equal(100, run.Scene.LevelUpParticles.main.maxParticles);
    }

    [Fact]
    public void Shutdown_destroys_every_effect_layer()
    {
        var run = new ModRun();
        run.Scene.StartRun();
        run.Scene.ShowLevelUp(GearSo.Rarity.Rare);
        run.Scene.GiveItem(ItemSo.ItemBehaviour.AllTech, 2f);
        run.Scene.EndRun(EndGameMenuController.EndMode.Defeat);
        run.Scene.Wait(0.2f);
        Assert.Equal(4, Layers().Length);
        run.Dispose();
        Assert.Empty(Layers());
    }
}
