/*
 * Draws a snowflake from pooled pairs of bars, a wide halo and a thin core, under a zero-size root
 * in a given parent. Fire lays out one arm as segments tagged with their distance from the center.
 * It rotates that arm six times, mirrors the forks, and gives each segment a pooled needle whose
 * reveal time is that distance divided by Speed. Tick, driven by the caller's dt, stretches each
 * revealed needle and fades every alpha once the hold ends. It then calls Clear, which hides the
 * root and parks _age at -1, so Ticks do nothing until the next Fire.
 */
using System;
using System.Collections.Generic;
using SwarmKit.UI.Services;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SwarmKit.MenuFx.Services;

// Ice chip: a snowflake of six arms, each a straight branch with random side forks mirrored
// on both sides. Needles grow outward at a fixed speed, hold, then fade together.
// Pale blue core, blue halo.
internal sealed class IceBloom
{
    // Needles built ahead of time; needles beyond the pool are skipped.
    private const int Pool = 290;
    private static readonly Color CoreColor = new(0.88f, 0.97f, 1f, 0.95f);
    private static readonly Color GlowColor = new(0.45f, 0.78f, 1f, 0.35f);
    /// <summary>
    /// In UI pixels per second; it sets both when a needle starts and how fast it stretches.
    /// </summary>
    private const float Speed = 2000f;
    // Held after the needles end, then the whole web fades like a frost melting.
    private const float Hold = 0.2f, Fade = 0.6f;

    /// <summary>
    /// Length is the full segment length; RevealAt is the number of seconds after Fire when the
    /// needle starts to grow.
    /// </summary>
    private sealed class Needle
    {
        public RectTransform Glow, Core;
        public Image GlowImage, CoreImage;
        public float Length, RevealAt;
    }

    private readonly List<Needle> _needles = new();
    private GameObject _root;
    /// <summary>
    /// Counts the needles handed out by the current Fire; Tick walks only these.
    /// </summary>
    private int _used;
    private float _end;
    /// <summary>
    /// -1 marks the idle state.
    /// </summary>
    private float _age = -1f;

    private Transform RootTransform
    {
        get
        {
            if (_root == null)
                throw new InvalidOperationException($"{GetType().Name} : racine absente, effet non construit.");
            return _root.transform;
        }
    }

    internal void Warm(Transform parent)
    {
        // A live root is kept, so the parent passed by a later call is ignored.
        if (_root != null && _root) return;
        _needles.Clear();
        _root = UiBuilder.CreateChild(parent, "Flocon");
        // At zero size, needle positions are offsets from the flake's center.
        _root.GetComponent<RectTransform>().sizeDelta = Vector2.zero;
        for (var i = 0; i < Pool; i++)
        {
            var needle = new Needle();
            (needle.Glow, needle.GlowImage) = Bar("Halo", GlowColor);
            (needle.Core, needle.CoreImage) = Bar("Aiguille", CoreColor);
            _needles.Add(needle);
        }
        _root.SetActive(false);
    }

    private (RectTransform, Image) Bar(string name, Color color)
    {
        var go = UiBuilder.CreateChild(RootTransform, name);
        var rect = go.GetComponent<RectTransform>();
        // With the pivot on the left edge, a bar grows from its start point along its rotation.
        rect.pivot = new Vector2(0f, 0.5f);
        var img = go.AddComponent<Image>();
        img.sprite = FxSprites.Streak();
        img.color = color;
        img.raycastTarget = false;
        go.SetActive(false);
        return (rect, img);
    }

    internal void Fire(Transform parent, float reach)
    {
        Warm(parent);
        // Hides the previous bloom; Tick re-enables each needle when it starts to grow.
        foreach (var needle in _needles) { needle.Glow.gameObject.SetActive(false); needle.Core.gameObject.SetActive(false); }
        _used = 0;
        // One arm, built along +x: ten straight segments thinning outward.
        var arm = new List<(Vector2 from, Vector2 end, float width, float dist)>();
        // The width thins from 12 to 4 px along the arm.
        var step = reach / 10f;
        for (var i = 0; i < 10; i++)
        {
            var d = i * step;
            arm.Add((new Vector2(d, 0f), new Vector2(d + step, 0f), Mathf.Lerp(12f, 4f, i / 9f), d));
            // The first segment never forks, and each later one skips its fork one time in five.
            if (i == 0 || Random.value > 0.8f) continue;
            // Most segments past the first sprout a thinner side fork at 60 degrees,
            // shorter toward the tip.
            var fork = (reach - d) * Random.Range(0.25f, 0.45f) * (i == 1 ? Fade : 1f);
            var dir = new Vector2(Mathf.Cos(Mathf.PI / 3f), Mathf.Sin(Mathf.PI / 3f));
            var from = new Vector2(d, 0f);
            arm.Add((from, from + dir * fork, Mathf.Lerp(7f, 3f, i / 9f), d));
            // Long forks often grow a small branch of their own from their middle.
            if (fork > 150f && Random.value < Fade)
            {
                var end = from + dir * fork * 0.5f;
                // Runs parallel to the arm from the fork's midpoint, and starts growing once the
                // fork's first half is revealed.
                arm.Add((end, end + Vector2.right * fork * 0.35f, 3f, d + fork * 0.5f));
            }
        }
        var last = 0f;
        for (var a = 0; a < 6; a++)
        {
            var rot = Quaternion.Euler(0, 0, a * 60f);
            foreach (var (from, end, width, start) in arm)
            {
                var f = rot * from;
                var e = rot * end;
                Place(f, e, width, start);
                // Side forks (off the axis) are mirrored across the arm.
                if (from.y != 0f || end.y != 0f)
                    Place(rot * new Vector3(from.x, -from.y), rot * new Vector3(end.x, -end.y), width, start);
                // A needle finishes at its start distance plus its length, divided by Speed;
                // mirrored copies share that time.
                last = Mathf.Max(last, (start + (end - from).magnitude) / Speed);
            }
        }
        _age = 0f;
        _end = last + Hold;
        var t = RootTransform;
        t.gameObject.SetActive(true);
        t.SetAsLastSibling();
    }

    private void Place(Vector2 from, Vector2 to, float width, float dist)
    {
        // Segments beyond the pool are dropped.
        if (_used >= _needles.Count) return;
        var needle = _needles[_used++];
        var delta = to - from;
        var angle = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        needle.Length = delta.magnitude;
        // A segment 300 px out, at 2000 px/s, waits 0.15 s.
        needle.RevealAt = dist / Speed;
        foreach (var (rect, w) in new[] { (needle.Glow, width * 3f), (needle.Core, width) })
        {
            rect.anchoredPosition = from;
            rect.localRotation = angle;
            // Length is zero until Tick grows it. y is the thickness, with the halo three times
            // the core's.
            rect.sizeDelta = new Vector2(0, w);
        }
    }

    internal void Tick(float dt)
    {
        if (_age < 0f || _root == null || !_root) return;
        _age += dt;
        // Stays at 1 until _end, then falls linearly to 0 over Fade: _end 0.5 and age 0.8 give
        // 0.5.
        var fade = 1f - Mathf.Clamp01((_age - _end) / Fade);
        if (fade <= 0f) { Clear(); return; }
        for (var i = 0; i < _used; i++)
        {
            var n = _needles[i];
            // Reaches 1 after Length/Speed seconds and is then multiplied by 1.15, so each bar
            // overshoots its segment by 15 %. Max(1, Length) prevents a division by zero.
            var grow = Mathf.Clamp01((_age - n.RevealAt) * Speed / Mathf.Max(1f, n.Length)) * 1.15f;
            if (grow <= 0f) continue;
            if (!n.Core.gameObject.activeSelf) { n.Glow.gameObject.SetActive(true); n.Core.gameObject.SetActive(true); }
            n.Glow.sizeDelta = new Vector2(n.Length * grow, n.Glow.sizeDelta.y);
            n.Core.sizeDelta = new Vector2(n.Length * grow, n.Core.sizeDelta.y);
            // Alpha is scaled from the constant each frame, so the fade never compounds.
            var gc = GlowColor; gc.a *= fade; n.GlowImage.color = gc;
            var cc = CoreColor; cc.a *= fade; n.CoreImage.color = cc;
        }
    }

    /// <summary>
    /// Needles stay assigned; the next Fire reuses and resets them.
    /// </summary>
    internal void Clear()
    {
        _age = -1f;
        if (_root != null && _root) _root.SetActive(false);
    }
}
