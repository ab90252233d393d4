/*
 * Draws the effects' sprites procedurally, each through ChestSprites.Draw from a per-pixel
 * function that returns a colour or null, and caches each one in a static field so it is drawn
 * only on its first request. Most are white masks whose alpha carries the shape, to be tinted by
 * the Image that shows them. The wing is the involved one: CatmullRom smooths three feather
 * centrelines, their length is measured, and each pixel is shaded from its distance to the nearest
 * one, compared against a width that Half tapers from root to tip. Warm requests every sprite at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SwarmKit.MenuFx.Services;

/// <summary>The procedural sprites the victory effects are made of. Each is drawn once, on
/// first use, and cached for the rest of the session.</summary>
internal static class FxSprites
{
    /// <summary>The wing's hinge, in the unit frame <c>Wing</c> is drawn in.</summary>
    internal static readonly Vector2 WingRoot = new(0.72f, 0f);

    /// <summary>Three feather centrelines as control points in the unit canvas, y pointing
    /// down, each with its half width. <c>Wing</c> joins each feather's points by
    /// Catmull-Rom.</summary>
    private static readonly (Vector2[] Points, float Half)[] WingFeathers =
    {
        (new Vector2[] { new(0.20f, 0.62f), new(0.50f, 0.645f), new(0.76f, 0.68f), new(0.845f, 0.75f), new(0.86f, 0.90f) }, 0.15f),
        (new Vector2[] { new(0.17f, 0.45f), new(0.50f, 0.48f), new(0.79f, 0.53f), new(0.865f, 0.60f), new(0.875f, 0.68f) }, 0.16f),
        (new Vector2[] { new(0.24f, 0.16f), new(0.55f, 0.29f), new(0.81f, 0.39f), new(0.875f, 0.47f), new(0.885f, 0.60f) }, 0.17f),
    };

    internal static Sprite Wing()
    {
        if (_wing is not null) return _wing;

        // Each feather is smoothed once into a polyline in the -1..1 frame, with its arc
        // length normalised to 0..1 from root to tip.
        (float[] x, float[] y, float[] arc, float half)[] lines = WingFeathers
            .Select(f =>
            {
                // Fifteen samples per segment plus the final point: five control points give 61
                // points.
                var cut = CatmullRom(f.Points, 15).ToArray();
                float[] x = cut.Select(p => 2f * p.x - 1f).ToArray();
                // The control points have y pointing down, so y is flipped as well as rescaled.
                float[] y = cut.Select(p => 1f - 2f * p.y).ToArray();
                var arc = new float[x.Length];
                for (int i = 1; i < x.Length; i++)
                    arc[i] = arc[i - 1] + MathF.Sqrt(Sq(x[i] - x[i - 1]) + Sq(y[i] - y[i - 1]));
                // The last entry is divided by itself only at the end of the loop, so every
                // earlier entry is divided by the full length first and the tip ends at exactly 1.
                for (int i = 0; i < arc.Length; i++) arc[i] /= arc[^1];
                return (x, y, arc, f.Half);
            })
            .ToArray();

        _wing = ChestSprites.Draw(p =>
        {
            // Scaling by 1/128 brings the pixel position into the polylines' -1..1 frame.
            p /= 128f;
            bool covered = false;
            float best = 0f, side = 0f, aa = 0f;
            foreach ((float[] x, float[] y, float[] arc, float half) in lines)
            {
                // The nearest point on the polyline, where it lies along the arc and the
                // signed distance from the segment it lies on.
                float d = float.MaxValue, alongCut = 0f, signed = 0f;
                for (int s = 0; s < x.Length - 1; s++)
                {
                    float dx = x[s + 1] - x[s], dy = y[s + 1] - y[s];
                    float dd = dx * dx + dy * dy;
                    // Projection of p onto the segment, clamped so the nearest point stays between
                    // the segment's ends.
                    float along = Clamp01(((p.x - x[s]) * dx + (p.y - y[s]) * dy) / dd);
                    float c = MathF.Sqrt(Sq(x[s] + dx * along - p.x) + Sq(y[s] + dy * along - p.y));
                    if (c >= d) continue;
                    d = c;
                    alongCut = arc[s] + (arc[s + 1] - arc[s]) * along;
                    // Cross product over the segment length: the perpendicular distance, positive
                    // on the segment's left.
                    signed = (dx * (p.y - y[s]) - dy * (p.x - x[s])) / MathF.Sqrt(dd);
                }
                // Floored, so the zero width at the tip cannot divide by zero.
                float localHalf = Half(alongCut, half) + 0.0001f;
                float r = d / localHalf;
                // An r below 1 is inside the feather; from 1 to 1.25, aa falls linearly from 1 to
                // 0 and keeps the largest value over all feathers. For example, r = 1.125 gives aa
                // = 0.5, and outside every feather that leaves alpha 0.3 × 0.25 = 0.075.
                aa = Math.Max(aa, r < 1f ? 1f : (1.25f - r) / 0.25f);
                // Where feathers overlap, a later one in the list overwrites best and side, so it
                // is the one drawn on top.
                if (r < 1f) { covered = true; best = r; side = signed / localHalf; }
            }
            // Outside every feather only a faint fringe remains close to a stroke.
            if (!covered)
                return aa <= 0f ? null : new Color(1f, 1f, 1f, 0.3f * aa * aa);

            // Brighter on one side of the centreline, darker towards the feather's edge.
            float shade = 0.91f + 0.09f * MathF.Max(-1f, MathF.Min(1f, side));
            // g is 0 up to r = 0.7 and 1 at the edge; the smoothstep 3g² - 2g³ darkens by up to
            // 0.15 over that band, on top of a shade that spans 0.82 to 1.
            float g = Clamp01((best - 0.7f) / 0.3f);
            float lum = shade - 0.15f * g * g * (3f - 2f * g);
            // Alpha is 1 while best is at most 0.875 and drops to 0.6 at the edge: best = 0.95
            // gives 0.4 × 0.4 + 0.6 = 0.76.
            return new Color(lum, lum, lum, Clamp01((1f - best) * 8f) * 0.4f + 0.6f);
        }, 256);
        return _wing;
    }

    /// <summary>A stroke through points as a uniform Catmull-Rom, holding the endpoints so the
    /// stroke starts and ends on the first and last point.</summary>
    private static IEnumerable<Vector2> CatmullRom(Vector2[] points, int steps)
    {
        for (int i = 0; i < points.Length - 1; i++)
        {
            // Clamping the neighbour indices repeats the first and last points, which holds the
            // stroke's ends.
            Vector2 p0 = points[Math.Max(0, i - 1)];
            Vector2 p1 = points[i];
            Vector2 p2 = points[i + 1];
            Vector2 p3 = points[Math.Min(points.Length - 1, i + 2)];
            for (int k = 0; k < steps; k++)
            {
                // t never reaches 1, so each segment yields its start point but not its end; the
                // next segment or the final yield supplies it.
                float t = (float)k / steps;
                yield return 0.5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * (t * t)
                                     + (3 * p1 - p0 - 3 * p2 + p3) * (t * t * t));
            }
        }
        yield return points[^1];
    }

    /// <summary>Half width along the feather's own arc: full up to a fifth, a straight taper to
    /// 70 per cent at three fifths, then a falloff to nothing at the tip. The base is clamped
    /// at zero before it is raised so <c>Pow</c> never sees a negative.</summary>
    internal static float Half(float t, float width)
    {
        const float peak = 0.2f, taper = 0.4f, tipWidth = 0.7f;
        // With width 0.16, t = 0.4 gives 0.16 × (1 - 0.3 × 0.5) = 0.136, and both later pieces
        // give 0.112 at t = 0.6, so the outline has no step.
        if (t < peak) return width;
        if (t < peak + taper) return width * (1f - (1f - tipWidth) * (t - peak) / taper);
        return width * tipWidth * MathF.Pow(MathF.Max(0f, (1f - t) / taper), 0.8f);
    }

    internal static float Sq(float v) => v * v;
    internal static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);

    /// <summary>Signed distance of p from the line through u and v, positive on its left.</summary>
    internal static float LeftOf(Vector2 p, Vector2 u, Vector2 v)
        => ((v.x - u.x) * (p.y - u.y) - (v.y - u.y) * (p.x - u.x)) / (v - u).magnitude;

    /// <summary>A flame: a round cap at the back, tapering to a point in front.</summary>
    internal static Sprite Flame()
    {
        return _flame ??= ChestSprites.Draw(p =>
        {
            // Scaled so that the 0.45 radius and the 1.25 length below are fractions of 32 units.
            p /= 32f;
            // Behind x = -0.35 the outline is a half circle; ahead of it the flame narrows.
            float r = p.x < -0.35f
                ? Mathf.Sqrt(Mathf.Max(0f, Mathf.Pow(0.45f, 2f) - Mathf.Pow(p.x + 0.35f, 2f)))
                : 0.45f * Mathf.Pow(Mathf.Clamp01(1f - (p.x + 0.35f) / 1.25f), 0.8f);
            // Both branches give 0.45 at x = -0.35, and the taper reaches zero at x = 0.9, so
            // everything ahead of that is empty.
            if (r <= 0f) return null;
            // Opaque across the inner three quarters of the half width, fading over the outer
            // quarter.
            float a = Mathf.Clamp01((1f - Mathf.Abs(p.y) / r) * 4f);
            return a <= 0f ? null : new Color(1f, 1f, 1f, a);
        }, 64);
    }

    internal static Sprite Star()
    {
        return _star ??= ChestSprites.Draw(p =>
        {
            // Two crossed arms over a small soft core.
            float a = Clamp01(1f - p.magnitude / 9f);
            // Swapping Aperture's arguments gives the vertical arm; the brightest of the two arms
            // and the core wins.
            float b = Math.Max(Math.Max(Aperture(p.x, p.y), Aperture(p.y, p.x)), a);
            return b <= 0f ? null : new Color(1f, 1f, 1f, b);
        }, 64);
    }

    /// <summary>A soft streak: fading over 32 units either way along x and narrowing from
    /// 28 units across at the middle to 2 at the ends.</summary>
    internal static Sprite Streak()
    {
        return _streak ??= ChestSprites.Draw(p =>
        {
            float along = Mathf.Clamp01(1f - Mathf.Abs(p.x) / 32f);
            // The half width is 26 × along + 2; at x = 16, along is 0.5, so the half width is 15
            // and the alpha on the centreline is 0.5.
            float across = Mathf.Clamp01(1f - Mathf.Abs(p.y) / (26f * along + 2f));
            float a = along * across * across;
            return a <= 0f ? null : new Color(1f, 1f, 1f, a);
        }, 64);
    }

    /// <summary>One arm of the star: a triangular falloff over 30 units along it, narrowing
    /// across it towards its end.</summary>
    internal static float Aperture(float along, float across)
    {
        float eA = Clamp01(1f - Math.Abs(along) / 30f);
        // The arm's half width shrinks from 5.5 at the centre to 0.5 at its end: at (15, 1), eA is
        // 0.5, the width is 3 and the value is 0.5 × 2/3 ≈ 0.33.
        return eA * Clamp01(1f - Math.Abs(across) / (5f * eA + 0.5f));
    }

    /// <summary>A soft ring of radius 25 over a faint disc, with a bright spot up-left.</summary>
    internal static Sprite Ring()
    {
        return _ring ??= ChestSprites.Draw(p =>
        {
            float rr = p.magnitude;
            if (rr > 29f) return null;
            // The ring peaks at radius 25 and falls to zero at 21 and 29; the 0.15 floor fills the
            // disc inside it and out to 29.
            float a = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(rr - 25f) / 4f), 0.15f);
            // The spot overrides the ring with a fixed 0.9 within 5 units of (-10, 10).
            if ((p - new Vector2(-10f, 10f)).magnitude < 5f) a = 0.9f;
            return new Color(1f, 1f, 1f, a);
        }, 64);
    }

    /// <summary>The soft disc <c>OrbBurst</c> draws, shared.</summary>
    internal static Sprite Disc() => _disc ??= OrbBurst.SoftDisc();

    internal static Sprite Shard()
    {
        return _shard ??= ChestSprites.Draw(p =>
        {
            var a = new Vector2(-28f, -20f);
            var b = new Vector2(28f, -27f);
            var c = new Vector2(5f, 29f);
            // The vertices run counter-clockwise, so LeftOf is positive inside for all three edges
            // and their minimum is the distance in from the nearest edge.
            float e = Mathf.Min(LeftOf(p, a, b), Mathf.Min(LeftOf(p, b, c), LeftOf(p, c, a)));
            // This leaves a one-unit soft edge outside, where alpha climbs from 0 at e = -1 to
            // full at e = 0.
            if (e < -1f) return null;
            // Within 3 units of an edge the rim is white and opaque; deeper in, it is 0.7 grey at
            // 0.55 alpha.
            float rim = e < 3f ? 1f : 0.7f;
            return new Color(rim, rim, rim, Mathf.Clamp01(e + 1f) * (e < 3f ? 1f : 0.55f));
        }, 64);
    }

    /// <summary>Clear in the middle, rising to opaque towards the square's edges.</summary>
    internal static Sprite Vignette()
    {
        return _vignette ??= ChestSprites.Draw(p =>
        {
            // d is 0 at the square's edge and 1 at its centre.
            float d = Mathf.Min(32f - Mathf.Abs(p.x), 32f - Mathf.Abs(p.y)) / 32f;
            // Clear further than 40 per cent in; d = 0.2 gives a = 0.5 and alpha 0.5^1.5 ≈ 0.35.
            float a = Mathf.Clamp01(1f - d / 0.4f);
            return a <= 0f ? null : new Color(1f, 1f, 1f, Mathf.Pow(a, 1.5f));
        }, 64);
    }

    /// <summary>Draws every sprite ahead of its first use.</summary>
    internal static void Warm()
    {
        // Each call draws only if its cache is empty, so repeating Warm is cheap and the drawing
        // cost is paid here instead of at first use.
        Wing(); Flame(); Star(); Streak(); Ring(); Disc(); Shard(); Vignette();
    }

    /// <summary>
    /// Null until the first request; Wing tests _wing explicitly, and the others fill theirs with
    /// ??=.
    /// </summary>
    private static Sprite? _star, _streak, _wing, _ring, _disc, _vignette, _shard, _flame;
}
