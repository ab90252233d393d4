using Il2CppContent.Scripts.Data_Management.Perks.Gears;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.UI.Menus.Defeat.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks.Gears;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SwarmKit.MenuFx.Tests;

/// <summary>The rules the jobs rest on: tiers, debounce, rarity sources, placing, pause, the surrender rain.</summary>
public class RuleTests
{
    [Fact]
    public void Chest_tier_is_max_pansuns_over_50_rounded_up_within_1_to_5()
    {
        using var run = new ModRun(debug: true);
        foreach (var (pansuns, tier) in new[] { (0, 1), (120, 3), (400, 5) })
        {
            run.Scene.OpenChest(pansuns);
            run.Scene.Frame();
            Assert.Contains($"({pansuns} pansuns max.), palier {tier}.", run.Log);
            run.Scene.CloseMenus();
            run.Scene.Wait(0.6f);
        }
    }

    [Fact]
    public void A_menu_reopened_within_half_a_second_of_its_last_handled_opening_is_ignored()
    {
        using var run = new ModRun(debug: true);
        run.Scene.ShowLevelUp(GearSo.Rarity.Common);
        run.Scene.Wait(0.3f);
        run.Scene.CloseMenus();
        run.Scene.ShowLevelUp(GearSo.Rarity.Common);
        Assert.Equal(1, run.Count("menu niveau ouvert"));
        run.Scene.Wait(0.3f);
        run.Scene.CloseMenus();
        run.Scene.ShowLevelUp(GearSo.Rarity.Common);
        Assert.Equal(2, run.Count("menu niveau ouvert"));
    }

    [Fact]
    public void Rarity_comes_from_the_card_background_then_the_perk_level_then_common()
    {
        using var run = new ModRun();
        run.Scene.ShowLevelUp(GearSo.Rarity.Common, GearSo.Rarity.Common, GearSo.Rarity.Common);
        GearElement[] cards = run.Scene.LevelUp.cards.GetComponentsInChildren<GearElement>();
        cards[0].elementBackground.sprite = run.Scene.RarityHoverBackgrounds[(int)GearSo.Rarity.Epic];
        cards[1].changesBackground = false;
        cards[1].PerkModel.Level = 5;
        cards[2].elementBackground.sprite = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false),
            new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        cards[2].PerkModel = null!;
        run.Scene.Wait(1.1f);
        Assert.Contains("gerbe de 3 s (1 Epic, 1 Rare, 1 Common)", run.Log);
    }

    [Fact]
    public void A_layer_goes_just_before_the_cards_or_on_top_of_the_canvas_without_them()
    {
        using var run = new ModRun();
        Transform cards = run.Scene.LevelUp.cards;
        for (int opening = 0; opening < 2; opening++)
        {
            run.Scene.ShowLevelUp(GearSo.Rarity.Rare);
            Transform layer = ModRun.Layer("SwarmKit.MenuFx")!;
            Assert.Same(cards.parent, layer.parent);
            Assert.Equal(cards.GetSiblingIndex() - 1, layer.GetSiblingIndex());
            run.Scene.CloseMenus();
            run.Scene.Wait(0.6f);
        }
        Object.Destroy(run.Scene.EndGameMenu.gameObject);
        run.Scene.EndRun(EndGameMenuController.EndMode.Victory);
        Transform victory = ModRun.Layer("SwarmKit.MenuFx.Victoire")!;
        Transform canvas = run.Scene.Canvas.transform;
        Assert.Same(canvas, victory.parent);
        Assert.Equal(canvas.childCount - 1, victory.GetSiblingIndex());
    }

    [Fact]
    public void Pickup_effects_freeze_and_hide_while_the_time_scale_is_zero()
    {
        using var run = new ModRun();
        run.Scene.GiveItem(ItemSo.ItemBehaviour.Freeze, 1f);
        run.Scene.Frame();
        var bits = ModRun.Pieces("SwarmKit.MenuFx.Pickups", "Bit");
        var places = bits.Select(b => b.rectTransform.anchoredPosition).ToArray();
        Time.timeScale = 0f;
        run.Scene.Wait(2f);
        Transform layer = ModRun.Layer("SwarmKit.MenuFx.Pickups")!;
        Assert.False(layer.gameObject.activeSelf);
        Assert.Equal(places, bits.Select(b => b.rectTransform.anchoredPosition));
        Time.timeScale = 1f;
        run.Scene.Frame();
        Assert.True(layer.gameObject.activeSelf);
        Assert.Single(ModRun.Pieces("SwarmKit.MenuFx.Pickups", "Aura Freeze"));
        run.Scene.Wait(1.1f);
        Assert.Empty(ModRun.Pieces("SwarmKit.MenuFx.Pickups", "Aura Freeze"));
    }

    [Fact]
    public void Surrender_rain_stays_between_blue_and_purple_runs_down_and_leaves_the_screen()
    {
        using var run = new ModRun();
        run.Scene.EndRun(EndGameMenuController.EndMode.Surrender);
        run.Scene.Wait(1f);
        var drops = ModRun.Pieces("SwarmKit.MenuFx.Abandon", "Goutte");
        Assert.NotEmpty(drops);
        Assert.All(drops, d =>
        {
            Assert.InRange(d.color.r, 0.2f, 0.6f);
            Assert.InRange(d.color.g, 0.25f, 0.45f);
            Assert.InRange(d.color.b, 0.95f, 1f);
        });
        var heads = drops.Select(d => d.rectTransform.anchoredPosition.y).ToArray();
        run.Scene.Frame();
        Assert.All(drops.Zip(heads), d => Assert.True(!d.First.gameObject.activeSelf || d.First.rectTransform.anchoredPosition.y < d.Second));
        run.Scene.Wait(7f);
        Assert.Empty(ModRun.Pieces("SwarmKit.MenuFx.Abandon", "Goutte"));
    }
}
