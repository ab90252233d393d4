/*
 * Plays a burst of particles in a UI layer placed just behind the dealt cards, in one of three
 * styles: scattered orbs, cubes, or chests shot upward from fountain slots. Fire builds or reuses
 * the layer, places it, reads the card rarities to set the colours and duration, and spawns a
 * quarter second of particles at once. Tick must then run every frame: it re-reads the cards
 * during the first second, turns the spawn rate into whole spawns, and moves, grows and fades
 * every live particle. Particles are pooled Orb objects that are reused once hidden, and Shutdown
 * destroys the layer and empties the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwarmKit.Data.Services;
using SwarmKit.MenuFx.Models;
using SwarmKit.Services;
using SwarmKit.UI.Services;
using UnityEngine;
using UnityEngine.UI;
using Il2CppContent.Scripts.Data_Management.Perks.Gears;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace SwarmKit.MenuFx.Services;

/// <summary>Rain of orbs while cards are shown.</summary>
internal sealed class OrbBurst
{
    /// <summary>Default seconds per card, by rarity index, used until settings are given.</summary>
    private static readonly float[] DefaultSeconds = [0.5f, 0.75f, 1f, 1.5f];
    /// <summary>Colour family of a fountain emitter.</summary>
    private enum FountainKind { Normal, Luma, Umbra }
    /// <summary>One emitter of the fountain: its offset from the centre (used for both its
    /// position and its tilt), its row (start delay in steps), the chest tier needed to
    /// enable it, and its colour family.</summary>
    private static readonly (float Offset, int Row, int Tier, FountainKind Kind)[] FountainSlots =
    [
        (0, 0, 1, FountainKind.Normal),
        (-1, 1, 2, FountainKind.Normal), ( 1, 1, 2, FountainKind.Normal),
        (-2, 2, 3, FountainKind.Normal), ( 2, 2, 3, FountainKind.Normal),
        (-.5f, 3, 4, FountainKind.Luma), ( .5f, 3, 4, FountainKind.Luma),
        (-1.5f, 4, 5, FountainKind.Umbra), (1.5f, 4, 5, FountainKind.Umbra),
    ];

    /// <summary>
    /// Also the shortest life of a scattered orb, since Launch draws its life between this value
    /// and 2.6 seconds.
    /// </summary>
    private const float Drag = 1.4f;             // air drag of the scattered orbs
    /// <summary>
    /// Sets each fountain chest's life: one shot straight up at 1700 units per second lands back at
    /// its launch height after 2 × 1700 / 1800 ≈ 1.89 s.
    /// </summary>
    private const float FountainGravity = 1800f;
    private const float FallbackSeconds = 1f;    // duration before any card is read
    /// <summary>
    /// For this long after Fire, Tick re-reads the cards every 0.1 s; after that the duration and
    /// palette stay fixed.
    /// </summary>
    private const float ScanWindow = 1f;         // how long the cards keep being re-read
    /// <summary>
    /// Halo opacity as a fraction of the orb's own opacity, applied on every frame of the fade.
    /// </summary>
    private const float HaloAlpha = .85f;

    /// <summary>
    /// Null before the first burst and after Shutdown; the checks also test it as a Unity object,
    /// because the scene can destroy it while the reference stays set.
    /// </summary>
    private GameObject _root;
    /// <summary>
    /// Pool of every orb ever created for the current layer; it only grows, and it is emptied
    /// whenever the layer is lost.
    /// </summary>
    private readonly List<Orb> _orbs = [];
    private Sprite _sprite;
    private Sprite _disc;
    /// <summary>
    /// False while the fallback disc is in use, which Launch then tints light blue instead of
    /// drawing it white.
    /// </summary>
    private bool _spriteFromGame;

    /// <summary>
    /// Spawn goes through this, so spawning is only valid once Root has built the layer.
    /// </summary>
    private Transform RootTransform =>
        _root != null ? _root.transform
            : throw new InvalidOperationException(GetType().Name + " : racine absente, effet non construit.");
    /// <summary>
    /// Used until the first Fire; Tick returns early before then because there is no layer yet.
    /// </summary>
    private OrbSettings _settings = new(0, 64, DefaultSeconds, BurstStyle.Orbs, 0, 1700, 25, 1, .35f, .06f, 12);
    private Transform _cards;
    private Vector2 _area;
    /// <summary>
    /// _carry holds the fractional part of the spawns owed, so low rates still spawn over several
    /// frames.
    /// </summary>
    private float _start, _duration, _lastScan, _carry;
    private readonly List<Color> _palette = [];       // rarities actually read, refreshed while following the cards
    private readonly List<int> _active = [];          // slots of the chests ready at this moment
    private string _counts = "aucune carte lue";   // rarities read, for the diagnostic log
    /// <summary>
    /// Starts true so nothing is logged before a burst; Fire clears it so the summary is logged
    /// once per burst.
    /// </summary>
    private bool _described = true;                   // the final distribution was logged

    /// <summary>Counts the fountain slots firing at this age of the burst, and lists them if asked.</summary>
    private int ActiveFountains(float age, List<int> into = null)
    {
        // With a list, the caller gets the indices of the firing slots; without one, only the
        // count is returned.
        into?.Clear();
        var count = 0;
        for (var i = 0; i < FountainSlots.Length; i++)
        {
            var slot = FountainSlots[i];
            // Slots above the configured chest tier never fire, so tier 1 gives the single centre
            // slot and tier 5 gives all nine.
            if (slot.Tier > _settings.ChestTier) continue;
            // Each row starts one FountainDelay later than the row before it and then fires for
            // the same _duration.
            var from = slot.Row * _settings.FountainDelay;
            // The window is half-open: with a delay of 0.3 and a duration of 1, row 2 fires from
            // 0.6 s up to but not including 1.6 s.
            if (age < from || age >= from + _duration) continue;
            count++;
            into?.Add(i);
        }
        return count;
    }

    /// <summary>Launches the burst for this card set, and returns the layer place for the log.</summary>
    internal string Fire(Transform cards, OrbSettings settings)
    {
        // A zero or negative rate returns before any layer is created, so no later Tick has
        // anything to do.
        if (settings.PerSecond <= 0) return "désactivées";
        var layer = Root();
        var place = Place(layer.transform, cards);
        // The stretched layer may not be laid out yet on its first frame; a size under 100 on
        // either side is replaced by 1920 × 1080.
        _area = layer.GetComponent<RectTransform>().rect.size;
        if (_area.x < 100 || _area.y < 100) _area = new Vector2(1920, 1080);
        _cards = cards;
        _settings = settings;
        // Resetting _lastScan as well stops Tick from scanning again on the next frame, straight
        // after the Scan below.
        _start = _lastScan = Time.realtimeSinceStartup;
        // Right away on a fallback, to open the deal already in place ;
        // Tick then follows the cards until the deal animations bring out the real rarities.
        _duration = Mathf.Max(FallbackSeconds, settings.MinSeconds);
        _palette.Clear();
        _counts = "aucune carte lue";
        // Tick logs the final duration and rarity counts once the scan window has passed.
        _described = false;
        // If no card can be read yet, the palette stays empty and the particles are white or use
        // the cube default until a later scan finds colours.
        Scan();
        _carry = 0;
        // A quarter of a second of warm-up : without it all the first orbs start together.
        for (var i = 0; i < Mathf.RoundToInt(settings.PerSecond * .25f); i++) Spawn();
        return place;
    }

    /// <summary>Reads the current cards' rarities and computes the burst over them.</summary>
    private void Scan()
    {
        var rarities = CardRarity.Read(_cards);
        // With no readable card, the previous palette, duration and counts are kept.
        if (rarities.Count == 0) return;
        _palette.Clear();
        float total = 0;
        foreach (var r in rarities)
        {
            // A card with no rarity counts as index 0, and indices beyond the table use its last
            // entry.
            var i = Mathf.Clamp((int)(r ?? 0), 0, _settings.Seconds.Length - 1);
            // The durations add up over the cards: three cards of indices 0, 2 and 3 with the
            // default table give 0.5 + 1 + 1.5 = 3 s.
            total += _settings.Seconds[i];
            // One entry per card, so a rarity that appears on more cards is picked more often by
            // Launch.
            _palette.Add(CardRarity.ColorOf(r));
        }
        // This replaces the fallback from Fire and can shorten it; the result is never under 0.25
        // s or under MinSeconds.
        _duration = Mathf.Max(Mathf.Max(.25f, _settings.MinSeconds), total);
        _counts = string.Join(", ", rarities.GroupBy(r => r?.ToString() ?? "sans rareté")
            .Select(g => $"{g.Count()} {g.Key}"));
    }

    /// <summary>Puts the layer below the card group but above their animation layer.</summary>
    internal static string Place(Transform layer, Transform cards)
    {
        // The `!cards` test also catches a card group that Unity has already destroyed.
        if (cards == null || !cards || cards.parent == null)
        {
            // Fallback : no card group to sit under, so the layer goes on top of the main canvas.
            if (layer.parent != UiBuilder.Canvas.transform)
                layer.SetParent(UiBuilder.Canvas.transform, false);
            layer.SetAsLastSibling();
            return "au-dessus de tout (groupe de cartes introuvable)";
        }
        var panel = cards.parent;
        if (layer.parent != panel) layer.SetParent(panel, false);
        // Inserts the layer just before the cards so it draws under them.
        var at = cards.GetSiblingIndex();
        // If the layer already sits before the cards in the same parent, moving it shifts the
        // cards down by one: with the layer at 2 and the cards at 5, the target becomes 4, which
        // is still just before the cards.
        if (layer.GetSiblingIndex() < at) at--;
        layer.SetSiblingIndex(at);
        // Copies the panel's Unity layer so cameras and masks that filter by layer treat the burst
        // like the cards.
        layer.gameObject.layer = panel.gameObject.layer;
        // Siblings do not mean same sorting : the card group may carry a Canvas
        // with its own override sorting order.
        var overriding = cards.GetComponent<Canvas>();
        // Only reported in the returned text; nothing changes the sorting.
        var where = overriding != null && overriding.overrideSorting
            ? $", mais « {cards.name} » a son propre tri ({overriding.sortingOrder})"
            : "";
        return $"sous « {panel.name} », avant « {cards.name} » ({at}/{panel.childCount}){where}";
    }

    private void Spawn()
    {
        // Linear search for the first hidden orb, so the pool grows only when every orb is still
        // flying.
        var orb = _orbs.FirstOrDefault(o => !o.Active);
        if (orb == null)
        {
            var go = UiBuilder.CreateChild(RootTransform, "Orb");
            var halo = UiBuilder.CreateChild(go.transform, "Halo");
            var hr = halo.GetComponent<RectTransform>();
            // The halo's anchors reach 45% beyond each side of the orb, making it 1.9 times the
            // orb's size, centred on it.
            hr.anchorMin = Vector2.one * -.45f; hr.anchorMax = Vector2.one * 1.45f;
            hr.offsetMin = hr.offsetMax = Vector2.zero;
            // The new orb keeps the default Active = true, and Launch then shows it.
            orb = new Orb { Rect = go.GetComponent<RectTransform>(), Image = go.AddComponent<Image>(), Halo = halo.AddComponent<Image>() };
            orb.Image.raycastTarget = false;
            orb.Image.preserveAspect = true;   // not the default : sprites need not be square
            orb.Halo.raycastTarget = false;          // clicks go through to the deal
            _orbs.Add(orb);
        }
        Launch(orb);
    }

    /// <summary>Resets one orb's motion, sprite and colours before showing it.</summary>
    private void Launch(Orb orb)
    {
        // Started from anywhere in the area.
        var p = new Vector2(Random.Range(-.48f, .48f) * _area.x, Random.Range(-.48f, .48f) * _area.y);
        // Points away from the centre; a start position within one unit of the centre has no
        // usable direction, so a random one is used instead.
        var outward = p.sqrMagnitude > 1 ? p.normalized : Random.insideUnitCircle.normalized;
        // Outward from the centre, with some jitter and an upward push.
        orb.Velocity = (outward + Random.insideUnitCircle * .6f) * Random.Range(250f, 850f) + Vector2.up * Random.Range(80f, 320f);
        orb.Age = 0;
        orb.Life = Random.Range(Drag, 2.6f);
        orb.Size = _settings.Size * Random.Range(.5f, 1.2f);
        // An empty palette gives white, which counts as untinted.
        var c = _palette.Count == 0 ? Color.white : _palette[Random.Range(0, _palette.Count)];
        // Any rarity colour equal to pure white is also treated as untinted, so it gets no halo
        // and uses the default cube.
        var tinted = c != Color.white;
        // Both styles are rebuilt on each launch : a slot can end the previous burst fading
        // in the air and keeps going through this one.
        orb.Drag = Drag; orb.Gravity = 0; orb.FadeFrom = .66f;
        orb.Rect.localRotation = Quaternion.identity;
        // The orb starts at zero size because Tick sets sizeDelta from Size on every frame.
        orb.Rect.sizeDelta = Vector2.zero;
        // sizeDelta because they are regrown at displayed size every frame.
        if (_settings.Style == BurstStyle.ChestFountain) { LaunchFountain(orb); return; }
        if (_settings.Style == BurstStyle.Cubes)
        {
            orb.Spin = Random.Range(-90f, 90f);                    // a quarter turn a second at most
            // The colour is carried by the cube sprite, so the Image colour stays white and only
            // its alpha changes in Tick.
            orb.Image.sprite = CubeSprite.Of(tinted ? c : CubeSprite.Default);
            orb.Image.color = Color.white;                         // tint and fade run on the sprite alpha
            orb.Halo.gameObject.SetActive(false);
            orb.Rect.anchoredPosition = p;
            orb.Show(true);
            return;
        }
        orb.Spin = Random.Range(-360f, 360f);
        orb.Image.sprite = OrbSprite();
        orb.Image.color = _spriteFromGame ? Color.white : new Color(.45f, .85f, 1f);  // tint of the fallback sprite
        // Orbs carry a coloured halo only when a rarity colour was picked.
        orb.Halo.gameObject.SetActive(tinted);
        if (tinted)
        {
            // The disc is built once and shared by the halos and the fallback orb sprite.
            orb.Halo.sprite = _disc ?? (_disc = SoftDisc());
            orb.Halo.color = c;
        }
        orb.Rect.anchoredPosition = p;
        orb.Show(true);
    }

    /// <summary>Launches the orb as a chest shot upwards from one of the active fountain
    /// slots, with a little dispersion around its tilt, and a tint and halo per colour
    /// family (none for the normal slots, gold for Luma, purple for Umbra).</summary>
    private void LaunchFountain(Orb orb)
    {
        // Reads the slots firing at the current age, so new chests follow the row schedule.
        ActiveFountains(Time.realtimeSinceStartup - _start, _active);
        // Slot 0 is the fallback when no slot is firing, for example when ChestTier is below 1.
        var slot = FountainSlots[_active.Count == 0 ? 0 : _active[Random.Range(0, _active.Count)]];
        var speed = Mathf.Max(100, _settings.FountainSpeed) * Random.Range(.75f, 1.15f);
        // 90° is straight up, and each slot leans by its offset times FountainTilt, so side slots
        // point outward: offset -2 with a tilt of 10 gives 110°, leaning left.
        var deg = (90f - slot.Offset * _settings.FountainTilt + Random.Range(-1f, 1f) * _settings.FountainSpread) * Mathf.Deg2Rad;
        orb.Velocity = new Vector2(Mathf.Cos(deg), Mathf.Sin(deg)) * speed;
        orb.Drag = 0;                                       // no drag : a plain ballistic arc
        orb.Gravity = FountainGravity;
        orb.FadeFrom = .85f;
        orb.Size = _settings.Size * Random.Range(.7f, 1.1f);
        orb.Spin = Random.Range(-240f, 240f);
        orb.Image.sprite = ChestSprites.Pansun();
        orb.Image.color = slot.Kind == FountainKind.Umbra ? new(.6f, .4f, .9f) : Color.white;  // purple tint for the Umbra slots
        orb.Halo.gameObject.SetActive(slot.Kind != FountainKind.Normal);
        if (slot.Kind != FountainKind.Normal)
        {
            orb.Halo.sprite = _disc ?? (_disc = SoftDisc());
            orb.Halo.color = slot.Kind == FountainKind.Luma ? new(1, .85f, .3f) : new(.55f, .25f, .85f);
        }
        // Horizontal position is the slot offset times FountainSpacing times the area width, with
        // ±15 of jitter; the vertical start is one chest size below the lower edge, measured from
        // the area's centre.
        orb.Rect.anchoredPosition = new(slot.Offset * _settings.FountainSpacing * _area.x + Random.Range(-15f, 15f), -_area.y / 2 - orb.Size);
        // The flight time of a ballistic arc, 2·vy/g, so the chest is hidden as it falls back to
        // the height it was launched from.
        orb.Life = 2 * orb.Velocity.y / FountainGravity;    // back down to its launch height
        orb.Show(true);
    }

    /// <summary>Grows, moves and fades the active orbs, and launches new ones while the deal lasts.</summary>
    internal void Tick()
    {
        if (_root == null || !_root)
        {
            // When the scene has destroyed the layer, the orbs went with it and are dropped from
            // the pool.
            if (_orbs.Count > 0) _orbs.Clear();         // the rain went with the scene
            return;
        }
        // Capping the step at 0.05 s stops a long frame from releasing a large batch of spawns at
        // once.
        var dt = Mathf.Min(Time.unscaledDeltaTime, .05f);   // an alt-tab should not launch the whole burst at once
        var now = Time.realtimeSinceStartup;
        var fountain = _settings.Style == BurstStyle.ChestFountain;
        // Scattered styles spawn at the base rate until _duration ends.
        var alive = now - _start < _duration ? 1 : 0;
        // The fountain style instead multiplies the rate by the number of firing slots, and keeps
        // spawning until the last row's window closes, which can be later than _duration.
        if (fountain) alive = ActiveFountains(now - _start, null);
        // Scanning and the summary go on past a short first duration, as later cards can extend it.
        if ((alive > 0 || !_described) && _settings.PerSecond > 0)
        {
            // Keeps following the cards for as long as their animation lasts :
            // the deal is revealed one card at a time, and those at the end are
            // still in their rarity when the first ones are read.
            if (now - _start < ScanWindow && now - _lastScan >= .1f)
            {
                _lastScan = now;
                Scan();
            }
            else if (!_described && now - _start >= ScanWindow)
            {
                _described = true;
                SwarmKitLog.Info($"MenuFx : gerbe de {_duration:0.##} s ({_counts}).");
            }
            // The launch rate scales with the number of active fountain slots.
            _carry += _settings.PerSecond * alive * dt;
            while (_carry >= 1) { Spawn(); _carry -= 1; }
        }
        foreach (var orb in _orbs)
        {
            if (!orb.Active) continue;
            orb.Age += dt;
            var t = orb.Age / orb.Life;
            // An orb at the end of its life is hidden, and the next Spawn can reuse it.
            if (t >= 1) { orb.Show(false); continue; }
            // Exponential slowdown: after one second at the default drag, about e^-1.4 ≈ 25% of
            // the speed is left.
            if (orb.Drag > 0) orb.Velocity *= Mathf.Exp(-orb.Drag * dt);   // glides, then holds still
            orb.Velocity.y -= orb.Gravity * dt;                            // only the fountain has gravity
            orb.Rect.anchoredPosition = orb.Rect.anchoredPosition + orb.Velocity * dt;
            orb.Rect.Rotate(0, 0, orb.Spin * dt);
            // Grows from zero to full size over the first 10% of its life.
            var pop = Mathf.Clamp01(t / .1f);
            orb.Rect.sizeDelta = Vector2.one * orb.Size * pop;
            // Opacity falls linearly from FadeFrom to the end of life: with FadeFrom .66, an orb
            // at t = .83 is half transparent.
            var alpha = t < orb.FadeFrom ? 1f : 1 - (t - orb.FadeFrom) / (1 - orb.FadeFrom);
            var col = orb.Image.color; col.a = alpha; orb.Image.color = col;
            if (orb.Halo.gameObject.activeSelf)
            {
                var h = orb.Halo.color;
                h.a = alpha * HaloAlpha;
                orb.Halo.color = h;
            }
        }
    }

    /// <summary>Removes the rain.</summary>
    internal void Shutdown()
    {
        // The layer may already have been destroyed with the canvas, so any error here is ignored.
        try { _root.SafeDestroy(); } catch { /* the canvas went with it */ }
        _root = null;
        _orbs.Clear();
    }

    /// <summary>The layer canvas, created on the first burst of the session. Sorting is decided
    /// by the parent in Fire, once the cards are known.</summary>
    private GameObject Root()
    {
        // Reuses the layer while it still exists, whether or not a new burst starts.
        if (_root != null && _root) return _root;
        // A new layer means the pooled orbs belonged to a destroyed one.
        _orbs.Clear();                          // the old canvas and its pools went with the scene
        // Starts under the main canvas; Place then moves it next to the card group.
        _root = UiBuilder.CreateChild(UiBuilder.Canvas.transform, "SwarmKit.MenuFx");
        var rt = _root.GetComponent<RectTransform>();
        // Stretched to fill its parent, which sets the area Fire measures.
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return _root;
    }

    /// <summary>The sprite of the game's largest experience pickup, with a soft disc as
    /// the fallback.</summary>
    private Sprite OrbSprite()
    {
        // Once a sprite is found, or the disc is built as a fallback, it is cached and PickupDb is
        // never read again.
        if (_sprite != null && _sprite) return _sprite;
        try
        {
            // Takes the experience pickup with the largest amount that has a sprite.
            if (GameDb.Pickups is { } pickups &&
                pickups.experiencePickups.ToManaged()
                    .Where(p => p != null && p.sprite)
                    .OrderByDescending(p => p.amount)
                    .Select(p => p.sprite)
                    .FirstOrDefault() is { } sprite)
            {
                _spriteFromGame = true;
                SwarmKitLog.Info($"MenuFx : sprite d'orbe du jeu ({sprite.name}).");
                return _sprite = sprite;
            }
        }
        catch (Exception ex) { SwarmKitLog.Debug($"MenuFx : sprite d'orbe illisible ({ex.Message})."); }
        SwarmKitLog.Info("MenuFx : aucun sprite d'orbe dans PickupDb, disque de secours.");
        // The fallback leaves _spriteFromGame false, so Launch tints the disc.
        return _sprite = _disc ?? (_disc = SoftDisc());
    }

    /// <summary>A white disc that is solid in the middle and fades out towards its edge :
    /// round and filling its square.</summary>
    internal static Sprite SoftDisc()
    {
        // A 64 × 64 texture; the disc's radius is half its width.
        const int S = 64;
        // Hidden and not saved with the scene, so the texture outlives scene changes.
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        var pixels = new Color[S * S];
        for (var y = 0; y < S; y++)
            for (var x = 0; x < S; x++)
            {
                // Distance of the pixel's centre from the texture's centre, scaled so the middle
                // of each edge is 1 and the corners exceed 1.
                var r = new Vector2(x - S / 2f + .5f, y - S / 2f + .5f).magnitude / (S / 2f);
                // Fully opaque up to 0.45 of the radius, then falling linearly to 0 at the edge;
                // corners stay transparent.
                var a = r < .45f ? 1f : Mathf.Clamp01(1 - (r - .45f) / .55f);
                // Squaring makes the edge softer: at r = .725 the linear value is .5, which gives
                // an alpha of .25.
                pixels[y * S + x] = new Color(1, 1, 1, a * a);
            }
        tex.SetPixels(pixels);
        tex.Apply();
        var sprite = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(.5f, .5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>One orb : its UI layers and its flight.</summary>
    private sealed class Orb
    {
        public RectTransform Rect;
        /// <summary>The orb's own sprite.</summary>
        public Image Image;
        public Image Halo;
        public Vector2 Velocity;
        public float Age, Life, Size, Spin;
        /// <summary>
        /// True by default because a new orb is launched as soon as it is created.
        /// </summary>
        public bool Active = true;
        /// <summary>
        /// Set again on every launch, because the fountain style changes all three and pooled orbs
        /// can switch styles.
        /// </summary>
        public float Drag, Gravity, FadeFrom;

        /// <summary>
        /// Keeps the pool flag and the GameObject's visibility in step; Spawn relies on the flag to
        /// find free orbs.
        /// </summary>
        public void Show(bool on)
        {
            Active = on;
            Rect.gameObject.SetActive(on);
        }
    }
}
