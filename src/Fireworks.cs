/*
 * Runs a timed firework show over the menu. Fire builds a root stretched under the overlay canvas
 * and schedules the rocket launch times. Tick must then be called every frame: it launches each
 * rocket when its time comes and moves, fades and retires every particle. Rockets, trails and
 * sparks are pooled Image objects under that root; Emit hands them out, and they are returned by
 * deactivation rather than destruction. A rocket bursts at the apex of its climb into a ring of
 * twinkling sparks plus one large, fast-fading disc. Shutdown, which Fire also calls first,
 * destroys the root and forgets the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using SwarmKit.Services;
using SwarmKit.UI.Services;
using UnityEngine;
using UnityEngine.UI;
using static SwarmKit.UI.Services.UiBuilder;
using Object = UnityEngine.Object;

namespace SwarmKit.MenuFx.Services;

/// <summary>The firework show for a victory, made only of <c>Image</c> particles. <c>Launch</c>
/// shoots a bright rocket up from the bottom of the screen that leaves a short trail and, at
/// the top of its climb, explodes in a sheet of green, teal and white sparks with a brief
/// bright wash behind them. Owns its own root under the overlay Canvas and tears it down in
/// <c>Shutdown</c>.</summary>
internal sealed class Fireworks
{
    /// <summary>
    /// Seconds over which the launches after the first three are spread; sparks still in flight
    /// outlive it.
    /// </summary>
    private const float Duration = 9f;
    private const int Rockets = 26;
    private const float RocketGravity = 1400f;
    /// <summary>
    /// Cap on pooled particles; once it is reached, Emit returns null instead of growing, so every
    /// caller must tolerate a missing spark.
    /// </summary>
    private const int MaxSparks = 3000;

    private readonly List<Spark> _sparks = new();

    private GameObject _root;
    /// <summary>
    /// Both come from realtimeSinceStartup: _start anchors the launch schedule, and _last gives
    /// each Tick its frame time.
    /// </summary>
    private float _start, _last;
    /// <summary>
    /// Launch times in seconds from _start, kept in ascending order; _launched counts how many have
    /// fired, so Tick only has to check the next one.
    /// </summary>
    private readonly List<float> _launches = new();
    private int _launched;

    /// <summary>
    /// Emit reaches the root through this, so emitting before Fire or after Shutdown throws instead
    /// of parenting sparks to nothing.
    /// </summary>
    private Transform RootTransform => _root == null
        ? throw new InvalidOperationException($"{GetType().Name} : racine absente, effet non construit.")
        : _root.transform;

    /// <summary>The panel's green and teal, a blend of the two and each lightened towards white.</summary>
    private static readonly Color PanelGreen = new(0.011764706f, 0.92156863f, 0.5372549f);
    private static readonly Color PanelTeal = new(0.11372549f, 0.85490197f, 0.8627451f);
    /// <summary>
    /// The last entry, teal pushed 80 per cent towards white, doubles as the highlight and flash
    /// colour in Explode.
    /// </summary>
    private static readonly Color[] Greens =
    {
        PanelGreen, Color.Lerp(PanelGreen, PanelTeal, 0.5f), PanelTeal,
        Color.Lerp(PanelGreen, Color.white, 0.45f), Color.Lerp(PanelTeal, Color.white, 0.8f),
    };

    /// <summary>Starts the show over the menu and returns what placing its root reported.
    /// Shows running over each other restart rather than stack.</summary>
    internal string Fire(Transform before)
    {
        // Clearing first means a second victory discards the old root and its pooled sparks before
        // building new ones.
        Shutdown();
        _root = CreateChild(UiBuilder.Canvas.transform, "SwarmKit.MenuFx.Victoire");
        RectTransform r = _root.GetComponent<RectTransform>();
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        string placed = OrbBurst.Place(_root.transform, before);
        _launches.Clear();
        // First three almost together so the sky is already live when they land, the rest
        // spread across the show with a jitter so it does not read as a beat.
        _launches.Add(0f); _launches.Add(0.1f); _launches.Add(0.2f);
        // Rocket i is scheduled at (i - 2)/24 of Duration: i = 3 gives 0.375 s and i = 25 gives
        // 8.625 s, each moved by up to a quarter second.
        for (int i = 3; i < Rockets; i++)
            _launches.Add((i - 2f) / (Rockets - 2) * Duration + UnityEngine.Random.Range(-0.25f, 0.25f));
        // Neighbours are only 0.375 s apart and the jitter can shift them 0.5 s relative to each
        // other, so sorting restores the ascending order that Tick's launch loop depends on.
        _launches.Sort();
        _launched = 0;
        // Setting _last here keeps the first Tick's frame time small instead of counting the time
        // before the show.
        _start = _last = Time.realtimeSinceStartup;
        return placed;
    }

    private void Launch()
    {
        // Angles from 35 to 145 degrees keep every rocket climbing; the slowest upward speed is
        // 950 × sin 35° ≈ 545.
        float angle = UnityEngine.Random.Range(35f, 145f) * Mathf.Deg2Rad;
        float speed = UnityEngine.Random.Range(950f, 1300f);
        Spark? rocket = Emit(FxSprites.Disc(), new Color(1f, 0.98f, 0.85f),
            new Vector2(UnityEngine.Random.Range(-80f, 80f), -30f),
            new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed,
            /* size */ 28f, /* life */ 3f, gravity: RocketGravity);
        // Emit clears the flag on every reuse, so it must be set after the call; a rocket ignores
        // its life and ends only at its apex in Tick.
        if (rocket != null) rocket.Rocket = true;
    }

    private void Explode(Vector2 at)
    {
        // The int overload of Range excludes its upper bound, so the main colour is drawn from
        // every entry but the last.
        Color main = Greens[UnityEngine.Random.Range(0, Greens.Length - 1)];
        // Between 80 and 109 sparks, since the upper bound is excluded.
        int count = UnityEngine.Random.Range(80, 110);
        for (int i = 0; i < count; i++)
        {
            // Each spark gets its own slot of the full turn, moved by under a third of a slot, so
            // the burst forms an even ring rather than clumps.
            float angle = (i + UnityEngine.Random.Range(-0.3f, 0.3f)) / count * Mathf.PI * 2f;
            float speed = UnityEngine.Random.Range(380f, 760f);
            // About 15 per cent of sparks take the pale last colour; the rest blend the main
            // colour up to 35 per cent towards a random palette entry.
            Color color = UnityEngine.Random.value < 0.15f ? Greens[^1]
                : Color.Lerp(main, Greens[UnityEngine.Random.Range(0, Greens.Length)],
                    UnityEngine.Random.value * 0.35f);
            Spark? spark = Emit(FxSprites.Star(), color, at,
                new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed,
                UnityEngine.Random.Range(36f, 66f), UnityEngine.Random.Range(1.8f, 2.8f),
                drag: 1.7f, gravity: 220f, spin: UnityEngine.Random.Range(-180f, 180f));
            if (spark != null) spark.Twinkle = true;
        }
        // The wash: one large disc at the dead centre that fades fastest of all, which is what
        // makes the burst read as a flash rather than just more sparks.
        Emit(FxSprites.Disc(), Greens[^1], at, Vector2.zero, 280f, 0.3f);
    }

    private Spark? Emit(Sprite sprite, Color color, Vector2 at, Vector2 velocity,
        float size, float life, float drag = 0f, float gravity = 0f, float spin = 0f)
    {
        // Any spark whose object is inactive is free for reuse, whatever it last was.
        Spark spark = _sparks.FirstOrDefault(s => !s.Rect.gameObject.activeSelf);
        if (spark == null)
        {
            if (_sparks.Count >= MaxSparks) return null;
            GameObject go = CreateChild(RootTransform, "Étincelle");
            spark = new Spark { Rect = go.GetComponent<RectTransform>(), Image = go.AddComponent<Image>() };
            spark.Image.raycastTarget = false;
            _sparks.Add(spark);
        }
        spark.Image.sprite = sprite;
        spark.Image.color = spark.Color = color;
        spark.Velocity = velocity;
        spark.Size = size;
        spark.Life = life;
        spark.Age = 0f;
        spark.Drag = drag;
        spark.Gravity = gravity;
        spark.Spin = spin;
        // Every field is set because a reused spark still carries its previous state.
        spark.Rocket = spark.Twinkle = false;
        spark.Rect.anchoredPosition = at;
        spark.Rect.sizeDelta = Vector2.one * size;
        spark.Rect.gameObject.SetActive(true);
        return spark;
    }

    internal void Tick()
    {
        // The is-null test checks only the C# reference; the next line uses Unity's overloaded
        // bool, which also turns false once the engine has destroyed the root.
        if (_root is null) return;
        if (!_root)
        {
            // The scene changed under it; the overlay takes its own children with it.
            _root = null;
            _sparks.Clear();
            return;
        }

        float now = Time.realtimeSinceStartup;
        float t = now - _start;
        // Capping the step at 0.05 s keeps a long frame or a pause from flinging particles far
        // along their velocity in one jump.
        float dt = Mathf.Min(now - _last, 0.05f);
        _last = now;

        // Several launches can fire in one Tick after a long frame; the loop stops at the first
        // time still in the future.
        while (_launched < _launches.Count && t >= _launches[_launched])
        {
            _launched++;
            Launch();
        }

        // Because the loop counts down from the count at entry, sparks that Emit appends during
        // this pass are first moved on the next Tick.
        for (int k = _sparks.Count - 1; k >= 0; k--)
        {
            Spark p = _sparks[k];
            if (!p.Rect.gameObject.activeSelf) continue;
            p.Age += dt;
            // Exponential decay makes drag independent of frame rate: with drag 1.7 a spark keeps
            // exp(-1.7) ≈ 18 per cent of its speed after one second.
            if (p.Drag > 0f)
                p.Velocity *= Mathf.Exp(-p.Drag * dt);
            p.Velocity.y -= p.Gravity * dt;
            Vector2 pos = p.Rect.anchoredPosition + p.Velocity * dt;
            p.Rect.anchoredPosition = pos;

            if (p.Rocket)
            {
                // The trail is a by-product of ascending; `velocity.y <= 0` is the apex.
                Emit(FxSprites.Disc(), new Color(1f, 0.92f, 0.7f), pos + UnityEngine.Random.insideUnitCircle * 4f,
                    UnityEngine.Random.insideUnitCircle * 30f, UnityEngine.Random.Range(9f, 16f),
                    UnityEngine.Random.Range(0.3f, 0.55f), gravity: 200f);
                // With gravity 1400, a rocket launched straight up at 1300 reaches its apex after
                // about 0.93 s, roughly 600 units up.
                if (p.Velocity.y <= 0f)
                {
                    p.Rect.gameObject.SetActive(false);
                    Explode(pos);
                }
                continue;
            }

            float f = p.Age / p.Life;
            if (f >= 1f) { p.Rect.gameObject.SetActive(false); continue; }
            if (p.Spin != 0f)
                p.Rect.Rotate(0f, 0f, p.Spin * dt);
            Color c = p.Color;
            // Opaque for the first 60 per cent of life, then linear to zero: at f = 0.8 alpha is
            // 0.5.
            c.a = f < 0.6f ? 1f : 1f - (f - 0.6f) / 0.4f;
            // The slot index offsets the phase so neighbouring sparks do not pulse together; the
            // factor swings between 0.2 and 1.
            if (p.Twinkle) c.a *= 0.6f + 0.4f * Mathf.Sin(p.Age * 25f + k);
            p.Image.color = c;
        }
    }

    internal void Shutdown()
    {
        // Any exception is swallowed so that Fire can always start over.
        try { _root.SafeDestroy(); } catch { }
        _root = null;
        // The pooled sparks were children of the root, so their references are dropped along with
        // it.
        _sparks.Clear();
    }

    /// <summary>
    /// One pooled particle; Color keeps the base colour because Tick rewrites the Image's alpha
    /// every frame.
    /// </summary>
    private sealed class Spark
    {
        public RectTransform Rect;
        public Image Image;
        public Vector2 Velocity;
        public Color Color;
        public float Age, Life, Drag, Gravity, Spin, Size;
        public bool Rocket, Twinkle;
    }
}
