/*
 * Pools TextMeshPro columns under a root stretched over the canvas and animates them as falling
 * rain. Fire places the root through OrbBurst.Place and records the area, settings and start time,
 * then seeds a spawn debt. Each Tick turns elapsed time into new columns while the spawn window
 * lasts, moves every active column down, hides those past the bottom edge, and redraws a bounded
 * few with one changed glyph. Spawn reuses a hidden column before Create adds one, and Warm builds
 * the pool ahead. Root, Shutdown and Tick empty the pool whenever the root is lost, because the
 * columns live under it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppTMPro;
using SwarmKit.MenuFx.Models;
using SwarmKit.Services;
using SwarmKit.UI.Services;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SwarmKit.MenuFx.Services;

// Glitch reward: columns of characters fall past the cards, tinted turquoise or purple,
// each ending on a near-white head.
internal sealed class GlitchRain
{
    // Digits, uppercase letters and a few symbols.
    private const string Glyphs = "0123456789ABCDEFGHJKLMNPRSTUVXYZ#$%&*+=<>?@";
    // Average seconds between two glyph changes in a column.
    private const float MutateEvery = 0.25f;
    // Column redraws allowed per Tick.
    private const int RendersPerFrame = 10;
    // Columns built ahead of time by Warm.
    private const int Prewarm = 80;
    // Column tints: turquoise or purple.
    private static readonly Color[] Palette = { new(0.20f, 0.90f, 0.88f), new(0.68f, 0.38f, 1.00f) };

    /// <summary>
    /// One pooled column: its rect and label, its fall speed in UI pixels per second, the
    /// realtimeSinceStartup time of its next glyph change, and its glyphs running from tail to
    /// head.
    /// </summary>
    private sealed class Drop
    {
        public RectTransform Rect;
        public TextMeshProUGUI Label;
        public float Speed, NextMutate;
        public bool Active = true;
        public char[] Chars = Array.Empty<char>();
        // Tint chosen at spawn; Render only writes the per-glyph alpha tags.
        public Color Head;

        /// <summary>
        /// Keeps the Active flag and the GameObject in step, since Tick and Spawn look only at the
        /// flag.
        /// </summary>
        public void Show(bool on) { Active = on; Rect.gameObject.SetActive(on); }
    }

    private readonly List<Drop> _drops = new();
    private readonly StringBuilder _text = new();
    private GameObject _root;
    private Vector2 _area;
    /// <summary>
    /// Used until the first Fire; Create reads its character size for the labels that Warm builds.
    /// </summary>
    private GlitchRainSettings _settings = new(0f, 0f, 28f, 700f);
    /// <summary>
    /// _carry is the fractional number of columns still owed.
    /// </summary>
    private float _start, _carry;

    private Transform RootTransform
    {
        get
        {
            // Create reaches the root through this property, so Root must have run before it.
            if (_root == null)
                throw new InvalidOperationException($"{GetType().Name} : racine absente, effet non construit.");
            return _root.transform;
        }
    }

    // Returns the placement trace given by OrbBurst.Place, or "désactivée" when the rain is off.
    internal string Fire(Transform cards, GlitchRainSettings settings)
    {
        // No root is built and no state changes, so a rain that is already falling carries on.
        if (settings.PerSecond <= 0f || settings.Seconds <= 0f) return "désactivée";
        var root = Root();
        var place = OrbBurst.Place(root.transform, cards);
        _area = root.GetComponent<RectTransform>().rect.size;
        // A rect that has not been laid out yet reads as tiny. The fallback size then sets the
        // spawn slots and the bottom edge.
        if (_area.x < 100f || _area.y < 100f) _area = new Vector2(1920, 1080);
        _settings = settings;
        _start = Time.realtimeSinceStartup;
        // Starts the debt at 0.3 s worth of columns: at 10 per second, the first Tick spawns three
        // at once.
        _carry = settings.PerSecond * 0.3f;
        return place;
    }

    internal void Tick()
    {
        if (_root == null || !_root)
        {
            // Root gone: forget the columns it held.
            if (_drops.Count > 0) _drops.Clear();
            return;
        }
        // Caps a frame at 0.05 s, so a hitch neither makes columns jump nor spawns a burst.
        var dt = Math.Min(Time.unscaledDeltaTime, 0.05f);
        var now = Time.realtimeSinceStartup;
        // Spawns over the declared window, then the column finishes falling on its own.
        if (now - _start < _settings.Seconds)
        {
            _carry += _settings.PerSecond * dt;
            // At 20 per second and dt 0.016, 0.32 is added each frame. A column therefore spawns
            // about every third frame, and the remainder carries over.
            while (_carry >= 1f) { Spawn(now); _carry -= 1f; }
        }
        // Each column falls, then a capped number of columns change one glyph and redraw,
        // so the TMP rebuilds per frame stay bounded.
        var renders = 0;
        foreach (var drop in _drops)
        {
            if (!drop.Active) continue;
            var pos = drop.Rect.anchoredPosition;
            pos.y -= drop.Speed * dt;
            drop.Rect.anchoredPosition = pos;
            // With the pivot at the top, a column is hidden only once its top passes the bottom
            // edge, so it has left the screen entirely.
            if (pos.y < -_area.y / 2f) drop.Show(false);
            else if (now >= drop.NextMutate && renders < RendersPerFrame)
            {
                renders++;
                // The next change comes 0.125 to 0.375 s later.
                drop.NextMutate = now + MutateEvery * Random.Range(0.5f, 1.5f);
                drop.Chars[Random.Range(0, drop.Chars.Length)] = RandomGlyph();
                Render(drop);
            }
        }
    }

    private void Spawn(float now)
    {
        var drop = _drops.Find(d => !d.Active) ?? Create();
        var size = _settings.CharSize;
        // The integer overload of Range excludes its maximum, so a column has 8 to 21 glyphs.
        var length = Random.Range(8, 22);
        drop.Chars = new char[length];
        for (var i = 0; i < length; i++) drop.Chars[i] = RandomGlyph();
        drop.Head = Palette[Random.Range(0, Palette.Length)];
        // At speed 700 a column falls at 455 to 945 px/s; any speed setting below 50 counts as 50.
        drop.Speed = Math.Max(50f, _settings.Speed) * Random.Range(0.65f, 1.35f);
        drop.NextMutate = now + MutateEvery;
        drop.Label.fontSize = size;
        drop.Label.color = drop.Head;
        // Capsule sized to the run of characters, above the top edge: the column is born
        // off screen and comes into view on its own.
        var height = length * size * 1.05f;
        drop.Rect.sizeDelta = new Vector2(size * 1.2f, height);
        var step = size * 0.9f;
        var slots = Math.Max(1, Mathf.FloorToInt(_area.x / step));
        // Snaps x to a centered grid. Width 1920 and size 28 give step 25.2 and 76 slots, so x
        // runs from -945 to 945.
        var x = (Random.Range(0, slots) - (slots - 1) / 2f) * step;
        drop.Rect.anchoredPosition = new Vector2(x, _area.y / 2f + height);
        // Rendered before it is shown, so a reused column never flashes its old text.
        Render(drop);
        drop.Show(true);
    }

    /// <summary>
    /// Writes one glyph per line, with alpha rising from 0.08 at the top to 0.9 on the glyph above
    /// the head. For 8 glyphs the first tag is #14 and the seventh is #C8. Spawn always gives at
    /// least 8 glyphs, so length - 1 is never zero here.
    /// </summary>
    private void Render(Drop drop)
    {
        _text.Clear();
        var length = drop.Chars.Length;
        for (var i = 0; i < length; i++)
        {
            if (i > 0) _text.Append('\n');
            // Glyphs fade out toward the tail; the last one, the head, gets its own
            // opaque near-white tag.
            if (i == length - 1)
            {
                _text.Append("<color=#EFFFFF>").Append(drop.Chars[i]).Append("</color>");
                break;
            }
            var t = (float)i / (length - 1);
            var opacity = Mathf.RoundToInt(255f * Mathf.Lerp(0.08f, 0.9f, t));
            // X2 with the invariant culture gives the two uppercase hex digits the alpha tag
            // takes.
            _text.Append("<alpha=#").Append(opacity.ToString("X2", CultureInfo.InvariantCulture)).Append('>').Append(drop.Chars[i]);
        }
        // This single text assignment is the TMP rebuild that RendersPerFrame bounds.
        drop.Label.text = _text.ToString();
    }

    private Drop Create()
    {
        var main = UiBuilder.CreateChild(RootTransform, "Glyphs");
        var label = UiBuilder.AddLabel(main.transform, "Text", "", size: _settings.CharSize, align: TextAlignmentOptions.Top);
        var fill = label.GetComponent<RectTransform>();
        fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
        fill.offsetMin = fill.offsetMax = Vector2.zero;
        // Together with the top alignment, this keeps glyphs beyond the rect visible.
        label.overflowMode = TextOverflowModes.Overflow;
        label.richText = true;
        // Columns never catch clicks meant for the cards beneath them.
        label.raycastTarget = false;
        var rect = main.GetComponent<RectTransform>();
        // A center anchor with a top pivot makes anchoredPosition.y the column's top, measured
        // from the canvas center. Spawn and Tick both assume this.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 1f);
        var drop = new Drop { Rect = rect, Label = label };
        _drops.Add(drop);
        return drop;
    }

    // Builds the columns ahead of time so the first rain only activates them.
    internal void Warm()
    {
        // Root runs first so that Create's RootTransform finds a root.
        Root();
        while (_drops.Count < Prewarm) Create().Show(false);
    }

    private static char RandomGlyph() => Glyphs[Random.Range(0, Glyphs.Length)];

    internal void Shutdown()
    {
        // Root removed: Tick sees it missing and stops.
        try { _root.SafeDestroy(); }
        catch { }
        _root = null;
        _drops.Clear();
    }

    private GameObject Root()
    {
        if (_root != null && _root) return _root;
        // The old columns belonged to the lost root.
        _drops.Clear();
        _root = UiBuilder.CreateChild(UiBuilder.Canvas.transform, "SwarmKit.MenuFx.GlitchRain");
        // Stretched over the whole canvas.
        var rect = _root.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return _root;
    }
}
