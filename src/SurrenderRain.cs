/*
 * Runs a timed rain of rectangles over the menu when a run is given up. Fire builds a root
 * stretched under the overlay canvas, places it like the other end effects and starts the clock.
 * Tick must then be called every frame: for the first seconds it spawns drops above the top edge,
 * and it moves, stretches, fades and retires every drop. Drops are pooled Image objects under that
 * root, tinted between blue and purple; Emit hands them out and they are returned by
 * deactivation. Shutdown, which Fire also calls first, destroys the root and forgets the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwarmKit.Services;
using SwarmKit.UI.Services;
using UnityEngine;
using UnityEngine.UI;
using static SwarmKit.UI.Services.UiBuilder;
using Random = UnityEngine.Random;

namespace SwarmKit.MenuFx.Services;

/// <summary>The surrender effect: blue to purple rectangles that run down the screen and fade.</summary>
internal sealed class SurrenderRain
{
    /// <summary>
    /// Seconds during which new drops are spawned; the last ones finish falling afterwards.
    /// </summary>
    private const float Duration = 4f;
    private const float PerSecond = 90f;
    /// <summary>
    /// Drops accelerate downwards, and their height grows with their speed so they read as runs.
    /// </summary>
    private const float Gravity = 900f;
    /// <summary>
    /// Cap on pooled drops; once it is reached with none free, a spawn is skipped.
    /// </summary>
    private const int MaxDrops = 600;

    /// <summary>The two ends of the tint: each drop takes a colour between them.</summary>
    private static readonly Color Blue = new(0.2f, 0.45f, 1f);
    private static readonly Color Purple = new(0.6f, 0.25f, 0.95f);

    private readonly List<Drop> _drops = new();
    private GameObject _root;
    private Vector2 _area;
    /// <summary>
    /// Both come from realtimeSinceStartup: _start anchors the spawn window, and _last gives each
    /// Tick its frame time. _carry holds the fraction of a drop still owed.
    /// </summary>
    private float _start, _last, _carry;

    private Transform RootTransform => _root == null
        ? throw new InvalidOperationException($"{GetType().Name} : racine absente, effet non construit.")
        : _root.transform;

    /// <summary>Starts the rain over the menu and returns what placing its root reported.
    /// A second surrender restarts the rain rather than stacking it.</summary>
    internal string Fire(Transform before)
    {
        Shutdown();
        _root = CreateChild(UiBuilder.Canvas.transform, "SwarmKit.MenuFx.Abandon");
        RectTransform r = _root.GetComponent<RectTransform>();
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        string placed = OrbBurst.Place(_root.transform, before);
        // A rect that is not laid out yet falls back to 1920 × 1080, as in the other effects.
        _area = r.rect.size;
        if (_area.x < 100f || _area.y < 100f) _area = new Vector2(1920f, 1080f);
        _carry = 0f;
        _start = _last = Time.realtimeSinceStartup;
        return placed;
    }

    /// <summary>Takes a hidden drop or adds one under the cap, and launches it above the top edge.</summary>
    private void Emit()
    {
        Drop drop = _drops.FirstOrDefault(d => !d.Rect.gameObject.activeSelf);
        if (drop == null)
        {
            if (_drops.Count >= MaxDrops) return;
            GameObject go = CreateChild(RootTransform, "Goutte");
            drop = new Drop { Rect = go.GetComponent<RectTransform>(), Image = go.AddComponent<Image>() };
            drop.Image.raycastTarget = false;
            _drops.Add(drop);
        }
        // Every field is set because a reused drop still carries its previous state.
        drop.Color = Color.Lerp(Blue, Purple, Random.value);
        drop.Image.color = drop.Color;
        drop.Width = Random.Range(6f, 16f);
        drop.Speed = Random.Range(300f, 700f);
        drop.Age = 0f;
        // Long enough to cross the whole screen at the slowest start speed.
        drop.Life = Random.Range(1.6f, 2.6f);
        // The pivot at the bottom makes anchoredPosition the drop's head; its tail stretches above.
        drop.Rect.pivot = new Vector2(0.5f, 0f);
        drop.Rect.anchoredPosition = new Vector2(Random.Range(-0.5f, 0.5f) * _area.x, _area.y / 2f + 20f);
        drop.Rect.sizeDelta = new Vector2(drop.Width, drop.Width * 2f);
        drop.Rect.gameObject.SetActive(true);
    }

    internal void Tick()
    {
        // The is-null test checks only the C# reference; the next line uses Unity's bool, which
        // also turns false once the engine has destroyed the root.
        if (_root is null) return;
        if (!_root)
        {
            _root = null;
            _drops.Clear();
            return;
        }

        float now = Time.realtimeSinceStartup;
        // Capping the step at 0.05 s keeps a long frame from spawning or moving drops in one jump.
        float dt = Mathf.Min(now - _last, 0.05f);
        _last = now;

        if (now - _start < Duration)
        {
            _carry += PerSecond * dt;
            while (_carry >= 1f) { Emit(); _carry -= 1f; }
        }

        foreach (Drop d in _drops)
        {
            if (!d.Rect.gameObject.activeSelf) continue;
            d.Age += dt;
            float f = d.Age / d.Life;
            // A drop is retired at the end of its life or once its tail has left the bottom edge.
            if (f >= 1f || d.Rect.anchoredPosition.y + d.Rect.sizeDelta.y < -_area.y / 2f)
            {
                d.Rect.gameObject.SetActive(false);
                continue;
            }
            d.Speed += Gravity * dt;
            d.Rect.anchoredPosition += Vector2.down * d.Speed * dt;
            // The drop stretches behind its head as it speeds up: 0.12 s of its fall.
            d.Rect.sizeDelta = new Vector2(d.Width, Mathf.Max(d.Width * 2f, d.Speed * 0.12f));
            Color c = d.Color;
            // Opaque for the first 70 per cent of life, then linear to zero.
            c.a = f < 0.7f ? 1f : 1f - (f - 0.7f) / 0.3f;
            d.Image.color = c;
        }
    }

    internal void Shutdown()
    {
        // Any exception is swallowed so that Fire can always start over.
        try { _root.SafeDestroy(); } catch { }
        _root = null;
        _drops.Clear();
    }

    /// <summary>
    /// One pooled drop; Color keeps its tint because Tick rewrites the Image's alpha every frame.
    /// </summary>
    private sealed class Drop
    {
        public RectTransform Rect;
        public Image Image;
        public Color Color;
        public float Age, Life, Speed, Width;
    }
}
