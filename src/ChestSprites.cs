/*
 * Supplies the chest-lid coin sprite, and a routine that paints small square sprites pixel by
 * pixel. Pansun prefers the game's currency sprite with the smallest amount, and otherwise paints
 * a gold disc with Draw. Either result is kept in a static field, so the search or the drawing
 * happens once. Warm calls Pansun and asks CubeSprite for a cube in each rarity colour and in its
 * default tint, so those textures exist before the menus ask for them.
 */
using System;
using System.Linq;
using Il2CppContent.Scripts.Data_Management.Perks.Gears;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SwarmKit.Data.Services;
using SwarmKit.Services;
using UnityEngine;

namespace SwarmKit.MenuFx.Services;

/// <summary>
/// Les sprites du couvercle : la pièce de la bourse, lue dans le jeu ou
/// dessinée à défaut.
/// </summary>
internal static class ChestSprites
{
    private static Sprite? _pansun;
    private static Sprite? _coin;
    private const int N = 64;

    /// <summary>Le sprite de pièce du couvercle de la bourse.</summary>
    internal static Sprite Pansun()
    {
        // The game sprite is reused only while Unity still reports it alive; if it has been
        // destroyed, the search runs again.
        if (_pansun is not null && _pansun) return _pansun;
        if (_coin is not null) return _coin;

        // Le jeu a sa propre pièce (pansun) : on la lit dans
        // PickupDb.currencyPickups — triés du plus petit au plus grand, la
        // première est la pansun commune.
        try
        {
            var coins = GameDb.Pickups?.currencyPickups.ToManaged()
                .Where(p => p is not null && p.sprite != null)
                .OrderBy(p => p.amount)
                .ToList();

            if (coins is { Count: > 0 })
            {
                SwarmKitLog.Info("MenuFx : pansuns du jeu — "
                    + string.Join(", ", coins.Select(p => $"{p.pickupName} ×{p.amount} « {p.sprite.name} »"))
                    + " ; fontaine : « " + coins[0].sprite.name + " ».");
                // Sorting by ascending amount makes coins[0] the smallest denomination. The log
                // lists every candidate.
                return _pansun = coins[0].sprite;
            }
        }
        catch (Exception ex)
        {
            SwarmKitLog.Debug("MenuFx : sprite de pansun illisible (" + ex.Message + ").");
        }

        SwarmKitLog.Info("MenuFx : aucun sprite de pansun dans PickupDb, pièce dessinée.");
        return _coin = Draw(p =>
        {
            // p is the pixel centre measured from the texture centre, so d is its radius. With n =
            // 64, a disc of radius 28 leaves a transparent margin.
            float d = p.magnitude;
            if (d > 28f) return null;

            var gold = new Color(1f, 0.78f, 0.2f);
            // L'anneau extérieur plus pâle, l'anneau intérieur plus sombre.
            Color face = gold;
            if (d > 24f) face = Color.Lerp(gold, Color.white, 0.5f);
            else if (d > 19f) face = gold * 0.85f;
            // Un reflet en haut à gauche.
            if (d <= 24f && (p - new Vector2(-8f, 9f)).magnitude < 5f) face = Color.Lerp(face, Color.white, 0.7f);

            // Le bord du disque est adouci sur un pixel.
            face.a = Mathf.Clamp01(28.5f - d);
            return face;
        });
    }

    /// <summary>
    /// Prépare d'un coup la pièce et le cube de chaque rareté.
    /// </summary>
    internal static void Warm()
    {
        Pansun();
        foreach (GearSo.Rarity rarity in Enum.GetValues<GearSo.Rarity>())
            CubeSprite.Of(CardRarity.ColorOf(rarity));
        CubeSprite.Of(CubeSprite.Default);
    }

    /// <summary>
    /// Peint un sprite à partir de la teinte de chaque pixel. <paramref name="n"/>
    /// est le côté en pixels.
    /// </summary>
    internal static Sprite Draw(Func<Vector2, Color?> shade, int n = N)
    {
        var pixels = new Color[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (shade(new Vector2(x - n / 2f + 0.5f, y - n / 2f + 0.5f)) is Color color)
                    pixels[y * n + x] = color;

        var texture = new Texture2D(n, n, TextureFormat.RGBA32, false);
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels(pixels);
        texture.Apply();

        var sprite = Sprite.Create(texture, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}
