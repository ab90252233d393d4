/*
 * Paints a hexagonal cube sprite in a given tint and caches one sprite per exact colour. For each
 * pixel of a 64-pixel square, Of computes a signed distance to the hexagon border and picks a face
 * shade from the pixel's angle. It then lightens pixels near the border or the three inner edges
 * towards a paler tint, and softens the outline through alpha.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SwarmKit.MenuFx.Services;

/// <summary>
/// Le petit cube vu de trois quarts : un hexagone à trois faces ombrées.
/// <para>
/// Dessiné en code, comme la pièce du couvercle, une texture par teinte,
/// gardée en cache.
/// </para>
/// </summary>
internal static class CubeSprite
{
    internal static readonly Color Default = new(0.620f, 0.760f, 0.800f);

    // Côté de la texture et rayon de l'hexagone, en pixels.
    private const int N = 64;
    private const float Radius = 29f;

    // Les trois arêtes qui partent du centre, en degrés.
    private static readonly float[] RayAngles = { 30f, 150f, 270f };

    // Largeur du liseré éclairci, au pourtour et le long des arêtes.
    private const float EdgeWidth = 2.2f;

    /// <summary>
    /// Keys compare Color values exactly, so only the very same tint reuses a sprite.
    /// </summary>
    private static readonly Dictionary<Color, Sprite> Cache = new();

    /// <summary>
    /// Le cube d'une teinte : trois faces ombrées, pourtour et arêtes
    /// éclaircis.
    /// </summary>
    internal static Sprite Of(Color face)
    {
        // A cached sprite that Unity has destroyed fails this test and is redrawn, and the new
        // sprite replaces the entry.
        if (Cache.TryGetValue(face, out var sprite) && sprite) return sprite;

        // Le liseré est une teinte éclaircie plutôt qu'un blanc plein.
        var highlight = Color.Lerp(face, Color.white, 0.65f);

        float cos30 = Mathf.Cos(30f * Mathf.Deg2Rad);
        float tan30 = Mathf.Tan(30f * Mathf.Deg2Rad);
        var rays = RayAngles
            .Select(a => new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)))
            .ToArray();

        var pixels = new Color[N * N];
        for (int y = 0; y < N; y++)
        {
            for (int x = 0; x < N; x++)
            {
                var p = new Vector2(x - N / 2f + 0.5f, y - N / 2f + 0.5f);

                // Hexagone : max(|x|·cos30, |y|+|x|·tan30) ≤ R·cos30.
                float d = Mathf.Min(Radius * cos30 - Mathf.Abs(p.x),
                    (Radius - Mathf.Abs(p.y) - Mathf.Abs(p.x) * tan30) * cos30);
                // Pixels a full pixel or more outside the border stay transparent.
                if (d <= -1f) continue;

                // Angle du pixel, ramené dans [-90 ; 270[ pour n'avoir
                // qu'une coupure dans la plage des faces.
                float a = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
                if (a < -90f) a += 360f;
                // Le dessus en pleine teinte, la face gauche plus sombre,
                // la face droite plus sombre encore.
                float shade = a is > 30f and <= 150f ? 1f
                    : a is > 150f and <= 270f ? 0.8f
                    : 0.62f;
                var color = face * shade;

                // Distance à l'arête la plus proche : les arêtes, comme le
                // pourtour, s'éclaircissent vers le liseré.
                float toRay = rays.Min(r => Vector2.Dot(p, r) > 0f
                    ? Mathf.Abs(p.x * r.y - p.y * r.x)
                    : p.magnitude);
                float inner = Mathf.Min(d, toRay);
                if (inner < EdgeWidth)
                    color = Color.Lerp(highlight, color, Mathf.Clamp01(inner - EdgeWidth + 1f));

                // Le bord est adouci sur un pixel.
                color.a = Mathf.Clamp01(d + 0.5f);
                pixels[y * N + x] = color;
            }
        }

        var texture = new Texture2D(N, N, TextureFormat.RGBA32, false);
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels(pixels);
        texture.Apply();
        sprite = Sprite.Create(texture, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return Cache[face] = sprite;
    }
}
