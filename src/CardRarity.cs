/*
 * Reads the rarity the game itself displays for each card of a level-up draw, and the game's
 * colour for a rarity. Read collects the active level-up elements first, with null for those that
 * are not gear, then adds one null per active glitch element. RarityOf matches the gear's current
 * background sprite against the game's per-rarity sprites, then tries the perk level, and falls
 * back to Common.
 */
using System;
using Il2CppContent.Scripts.Data_Management.Perks.Gears;
using Il2CppContent.UI.Menus.Glitch.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks.Gears;
using SwarmKit.Services;
using UnityEngine;

namespace SwarmKit.MenuFx.Services;

/// <summary>
/// Lecture de la rareté d'une carte, côté <b>jeu</b>.
/// <para>
/// On ne recalcule rien : on lit le fond que le jeu a posé sur la carte et
/// la couleur qu'il donne à chaque rareté.
/// </para>
/// </summary>
internal static class CardRarity
{
    /// <summary>Rareté de chaque carte du tirage, <c>null</c> pour les bonus.</summary>
    internal static System.Collections.Generic.List<GearSo.Rarity?> Read(Transform? cards)
    {
        var list = new System.Collections.Generic.List<GearSo.Rarity?>();
        // The second test catches a Unity object that has been destroyed while the reference is
        // still set; in both cases the caller gets an empty list.
        if (cards is null || !cards) return list;

        foreach (var element in cards.GetComponentsInChildren<LevelUpElement>(false))
        {
            if (element is null || !element.gameObject.activeInHierarchy) continue;

            var gear = element.TryCast<GearElement>();
            // A level-up element that is not a gear still takes a slot, as null, in the same way
            // as a bonus.
            list.Add(gear is not null ? RarityOf(gear) : null);
        }

        // Glitch entries always come after every level-up entry, whatever their place on screen.
        foreach (var glitch in cards.GetComponentsInChildren<GlitchElement>(false))
        {
            if (glitch is null || !glitch.gameObject.activeInHierarchy) continue;
            // Le glitch n'a pas de rareté.
            list.Add(null);
        }

        return list;
    }

    /// <summary>
    /// La rareté, d'abord par le <b>fond</b> que le jeu a posé puis, à défaut,
    /// par le niveau du perk.
    /// </summary>
    private static GearSo.Rarity RarityOf(GearElement gear)
    {
        try
        {
            // Le fond est ce qu'on affiche : la palette suit donc le rendu.
            if (gear.changesBackground)
            {
                var background = gear.elementBackground?.sprite;
                if (background != null)
                {
                    // Both the plain and the hover sprite count, so the rarity still reads while
                    // the card is hovered. A sprite that matches none falls through to the perk
                    // level.
                    if (background == gear.epicContainer || background == gear.epicHoverContainer) return GearSo.Rarity.Epic;
                    if (background == gear.rareContainer || background == gear.rareHoverContainer) return GearSo.Rarity.Rare;
                    if (background == gear.uncommonContainer || background == gear.uncommonHoverContainer) return GearSo.Rarity.Uncommon;
                    if (background == gear.commonContainer || background == gear.commonHoverContainer) return GearSo.Rarity.Common;
                }
            }

            var model = gear.PerkModel;
            var so = model?.PerkSo?.TryCast<GearSo>();
            if (model is not null && so is not null) return so.GetRarity(model.Level);
        }
        catch (Exception ex)
        {
            SwarmKitLog.Debug("MenuFx : rareté illisible (" + ex.Message + ").");
        }

        // Reached when the background is unknown, the perk data is missing or reading threw.
        return GearSo.Rarity.Common;
    }

    /// <summary>
    /// La couleur utilisée par le <b>jeu</b> pour une rareté.
    /// </summary>
    internal static Color ColorOf(GearSo.Rarity? rarity)
    {
        if (!rarity.HasValue) return Color.white;

        // Any failure in the game's lookup gives white, the same colour as no rarity.
        try { return GearSo.GetRarityColor(rarity.Value, false); }
        catch { return Color.white; }
    }
}
