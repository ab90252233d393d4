/*
 * Builds and animates a one-shot defeat effect on the UI canvas. Fire creates every object up
 * front, and each starts hidden and stamped with a reveal time based on its path distance from the
 * impact point. Those objects are red cracks, each with a dark shadow bar, plus pulsing pixels and
 * falling shards under one root. Tick, driven each frame, turns elapsed real time into crack
 * growth, veil fade-in, flash expansion, pixel pulsing and shard physics. Bar, Add and Spawn go
 * through RootTransform, so they only work after Fire has built the root. Shutdown or a destroyed
 * root empties all lists.
 */
using UnityEngine;
using UnityEngine.UI;
using SwarmKit.Services;
using Random = UnityEngine.Random;
namespace SwarmKit.MenuFx.Services {
/// <summary>

/// Défaite de la rafale : l'écran se fissure depuis le point d'impact, les

/// lézardes sont caverneuses (bords irréguliers, embranchements), un voile

/// rouge suit, des pixels sanguins vivants vibrent sur les blessures et des

/// éclats tombent. Le tout en rouge.

/// </summary>
internal sealed class DefeatCracks {
    // Rouge mât identité.
    static readonly Color Top = new Color(0.9019608f, 0.007843138f, 0.3647059f); // #E6025D
    /// <summary>
    /// Bottom and Top are the two ends of every colour gradient here: screen bottom maps to Bottom
    /// and screen top to Top.
    /// </summary>
    static readonly Color Bottom = new Color(0.49019608f, 0.003921569f, 0.19215687f); // #7D0131
    const float CrackSpeed = 2200f; // px/s le long des fissures
    const float VeilAlpha = 0.60f;
    const float Gravity = 1400f;
    const int Cell = 5; // grille du micro-pixelage

    /// <summary>
    /// Shared by every crack line across all runs, so it is built once and rebuilt only when Unity
    /// reports it destroyed.
    /// </summary>
    static Texture2D _gradient;

    /// <summary>
    /// Dégradé vertical rouge mât → rouge foncé : texture partagée.
    /// </summary>
    static Texture2D Gradient() {
        // The null test handles the first call, and the Unity boolean check catches a texture that
        // has been destroyed but not nulled.
        if (_gradient != null && _gradient) {
            return _gradient;
        }

        // A 256x1 strip that crack lines sample through uvRect.x. Texel 0 is Bottom and texel 255
        // is Top.
        var texture = new Texture2D(256, 1, TextureFormat.RGBA32, false);
        // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloads, so it
        // outlives the root that uses it.
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        _gradient = texture;
        var pixels = new Color[256];
        for (var i = 0; i < 256; i++) {
            pixels[i] = Color.Lerp(Bottom, Top, i / 255f);
        }

        _gradient.SetPixels(pixels);
        _gradient.Apply();
        return _gradient;
    }

    /// <summary>
    /// Half the root height. Fire overwrites the default before any segment, pixel or shard asks
    /// for a colour.
    /// </summary>
    float _halfHeight = 540f;

    /// <summary>
    /// Maps a y offset from the root centre to 0..1, clamped. With _halfHeight 540, y = 270 gives
    /// 810 / 1080 = 0.75.
    /// </summary>
    float HeightOf(float y) => Mathf.Clamp01((y + _halfHeight) / (2f * _halfHeight));
    Color RedAt(float y) => Color.Lerp(Bottom, Top, HeightOf(y));
    GameObject _root;
    Image _veil;
    Image _flash;
    float _start;
    float _last;
    readonly System.Collections.Generic.List<Segment> _segments = new();
    readonly System.Collections.Generic.List<Shard> _shards = new();
    readonly System.Collections.Generic.List<Pixel> _pixels = new();

    sealed class Segment {
        public RectTransform Shadow;
        public RectTransform Line;
        public RawImage LineImage;
        public float Length;
        public float RevealAt;
        /// <summary>
        /// From and To are HeightOf values of the endpoints, used as texture u coordinates, so a
        /// line's colour follows the screen band it crosses.
        /// </summary>
        public float From; // gradient de la zone traversée, pas du segment
        public float To;
    }

    sealed class Shard {
        public RectTransform Rect;
        public Image Image;
        public Vector2 Velocity;
        public float Spin;
        public float Life;
    }

    sealed class Pixel {
        public Image Image;
        public float RevealAt;
        public float Phase;
    }

    /// <summary>
    /// Throws when Fire has not built the root, or after Shutdown.
    /// </summary>
    private Transform RootTransform => _root != null
        ? _root.transform
        : throw new System.InvalidOperationException($"{GetType().Name} : racine absente, effet non construit.");

    /// <summary>Déclenche la défaite depuis le point d'impact.</summary>
    internal string Fire(Transform before) {
        // Tears down any previous run first, so repeated defeats never stack roots or leak list
        // entries.
        Shutdown();
        _root = Stretched(SwarmKit.UI.Services.UiBuilder.Canvas.transform, "SwarmKit.MenuFx.Defeat")
            .gameObject;
        // The stretched Image is only used for its full-screen RectTransform, so it is disabled
        // and draws nothing.
        _root.GetComponent<Image>().enabled = false;
        // Its result is what Fire returns.
        var place = OrbBurst.Place(_root.transform, before);
        var size = _root.GetComponent<RectTransform>().rect.size;
        // A rect smaller than 100 on either side is treated as unusable, and the crack layout
        // falls back to 1920x1080.
        if (size.x < 100f || size.y < 100f) {
            size = new Vector2(1920f, 1080f);
        }
        var half = size / 2f;
        _halfHeight = half.y;
        // Both clocks start together so the first Tick sees t and dt near zero.
        _start = _last = Time.realtimeSinceStartup;

        _veil = Stretched(_root.transform, "Voile");
        _veil.sprite = FxSprites.Vignette();
        _veil.color = Color.clear;

        // Les fissures partent DU point d'impact (la sphère écrasée dessous) :
        // cercle autour de l'origine, chaque lézarde diverge dans son secteur,
        // et des recoupements à distance égale les rejoignent en mailles.
        var rays = new System.Collections.Generic.List<System.Collections.Generic.List<(Vector2 Pos, float Dist)>>();
        // The integer Random.Range excludes its upper bound, which gives 9 to 12 rays.
        var count = Random.Range(9, 13);
        for (var i = 0; i < count; i++) {
            var ray = new System.Collections.Generic.List<(Vector2 Pos, float Dist)> { (Vector2.zero, 0f) };
            // Each ray gets its own sector of the circle, jittered by up to 30% of the sector
            // width. With count 10 and i = 3, the angle falls between 0.27 and 0.33 of a full
            // turn. Each ray starts at width 15 and depth 0.
            Crack(Vector2.zero, (i + Random.Range(-0.3f, 0.3f)) / count * Mathf.PI * 2f,
                0f, 15f, 0, half, ray);
            rays.Add(ray);
        }
        // Recoupements entre rayons voisins à quelques distances, trois fois
        // sur quatre : les mailles restent ouvertes par endroits.
        foreach (var distance in new[] { 70f, 150f, 260f, 400f }) {
            // The modulo links the last ray back to the first, closing the ring.
            for (var i = 0; i < rays.Count; i++) {
                if (Random.value > 0.75f) {
                    continue;
                }

                // Each end searches at its own ±15% radius, so cross-links are skewed rather than
                // concentric.
                var a = Nearest(rays[i], distance * Random.Range(0.85f, 1.15f));
                var b = Nearest(rays[(i + 1) % rays.Count], distance * Random.Range(0.85f, 1.15f));
                if (a != null && b != null) {
                    // Using the larger of the two path distances delays the link until both rays
                    // have grown to it. Width eases from about 7.5 at 70 px to 5 at 400 px.
                    Add(a.Value.Pos, b.Value.Pos, Mathf.Max(a.Value.Dist, b.Value.Dist),
                        Mathf.Lerp(8f, 5f, distance / 400f));
                }
            }
        }

        // Rafale d'éclats au point d'impact, éjectés puis tombant.
        for (var i = 0; i < 40; i++) {
            // All 40 shards are created now, so their Life values count from the start of the
            // effect.
            Spawn(Random.insideUnitCircle * 110f);
        }

        // Le flash est AU-DESSUS de la sphère (enfant de la racine, après elle).
        _flash = SwarmKit.UI.Services.UiBuilder.CreateChild(_root.transform, "Impact").AddComponent<Image>();
        _flash.sprite = FxSprites.Disc();
        _flash.raycastTarget = false;
        return place;
    }

    /// <summary>
    /// Lézarde caverneuse : chaque pas avance dans une direction qui bascule,
    /// s'amincit, se ramifie parfois et s'arrête hors de l'écran ou trop fine.
    /// <paramref name="points"/> : la polyline pour l'agencement en mailles.
    /// </summary>
    void Crack(Vector2 from, float angle, float dist, float width, int depth, Vector2 half,
        System.Collections.Generic.List<(Vector2 Pos, float Dist)> points) {
        var p = from;
        // Stops when the tip is 40 px beyond any edge or the width reaches 3. Starting from 15 and
        // shrinking by 6% per step, a main ray runs at most 27 steps.
        while (Mathf.Abs(p.x) < half.x + 40f && Mathf.Abs(p.y) < half.y + 40f && width > 3f) {
            // The heading random-walks by up to 0.35 rad per step, giving the jagged path.
            angle += Random.Range(-0.35f, 0.35f);
            var step = Random.Range(45f, 115f);
            var to = p + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * step;
            Add(p, to, dist, width);
            // dist is path length from the impact, so segment reveal times follow the crack
            // outward at CrackSpeed.
            dist += step;
            p = to;
            // Branches pass null here, so only main rays feed the cross-link search.
            points?.Add((p, dist));
            width *= 0.94f;
            // Branches can nest at most twice, since depth 2 never branches. They fork by 0.4 to
            // 0.9 rad and start at 70% of the current width.
            if (depth < 2 && Random.value < 0.2f) {
                Crack(p, angle + (Random.value < 0.5f ? -1f : 1f) * Random.Range(0.4f, 0.9f), dist, width * 0.7f,
                    depth + 1, half, null);
            }
        }
    }

    /// <summary>Point dont la distance au centre est la plus proche du rayon demandé.</summary>
    static (Vector2 Pos, float Dist)? Nearest(
        System.Collections.Generic.List<(Vector2 Pos, float Dist)> points, float radius) {
        (Vector2 Pos, float Dist)? best = null;
        // An empty list leaves diff at MaxValue and returns null.
        var diff = float.MaxValue;
        foreach (var point in points) {
            // Compares straight-line distance from the origin, not path length. For radius 150,
            // points at 100 and 170 pick 170 with a gap of 20.
            var gap = Mathf.Abs(point.Pos.magnitude - radius);
            if (gap < diff) {
                diff = gap;
                best = point;
            }
        }

        // Rejects the match when even the best point is 60 px or more off the requested radius.
        return diff < 60f ? best : null;
    }

    void Add(Vector2 from, Vector2 to, float dist, float width) {
        var delta = to - from;
        // The line uses the shared gradient texture, so the colour argument here is ignored.
        var line = Bar(from, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, width, Color.white, true);
        // Ombre sombre en dessous (profondeur de la lézarde), à la même cadence.
        _segments.Add(new Segment {
            Shadow = Bar(from, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, width + 4f, new Color(0.12f, 0f, 0.02f, VeilAlpha), false),
            Line = line,
            LineImage = line.GetComponent<RawImage>(),
            Length = delta.magnitude,
            RevealAt = dist / CrackSpeed,
            From = HeightOf(from.y),
            To = HeightOf(to.y)
        });
        // Par endroits, un pixel sanguin près de la lézarde.
        if (Random.value < 0.45f) {
            var normal = new Vector2(-delta.y, delta.x).normalized;
            var obj = SwarmKit.UI.Services.UiBuilder.CreateChild(RootTransform, "Pixel");
            var rect = obj.GetComponent<RectTransform>();
            // The pixel lands near the segment's far end, up to 28 px to either side and 10 px
            // along it.
            rect.anchoredPosition = to + normal * Random.Range(-28f, 28f) + delta.normalized * Random.Range(-10f, 10f);
            // The size is 5, 10 or 15 px square, because the integer range excludes 4.
            rect.sizeDelta = Vector2.one * Cell * Random.Range(1, 4);
            var pixel = new Pixel {
                Image = obj.AddComponent<Image>(),
                RevealAt = (dist + delta.magnitude) / CrackSpeed,
                Phase = Random.Range(0f, 6.3f)
            };
            pixel.Image.color = RedAt(rect.anchoredPosition.y);
            pixel.Image.raycastTarget = false;
            obj.SetActive(false);
            _pixels.Add(pixel);
        }
    }

    /// <summary>
    /// The left-middle pivot anchors the bar at from, and the width starts at 0 so Grow can
    /// lengthen it along its rotation. The bar is created inactive.
    /// </summary>
    RectTransform Bar(Vector2 from, float angle, float width, Color color, bool gradient = false) {
        var obj = SwarmKit.UI.Services.UiBuilder.CreateChild(RootTransform, "Fissure");
        var rect = obj.GetComponent<RectTransform>();
        rect.pivot = new Vector2(0f, 0.5f);
        rect.anchoredPosition = from;
        rect.localRotation = Quaternion.Euler(0f, 0f, angle);
        rect.sizeDelta = new Vector2(0f, width);
        if (gradient) {
            var raw = obj.AddComponent<RawImage>();
            raw.texture = Gradient();
            // A zero-width UV rect samples nothing until Grow widens it.
            raw.uvRect = new Rect(0f, 0f, 0f, 1f);
            raw.raycastTarget = false;
        } else {
            var image = obj.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
        }
        obj.SetActive(false);
        return rect;
    }

    void Spawn(Vector2 at) {
        var obj = SwarmKit.UI.Services.UiBuilder.CreateChild(RootTransform, "Éclat");
        var shard = new Shard { Rect = obj.GetComponent<RectTransform>(), Image = obj.AddComponent<Image>() };
        shard.Image.sprite = FxSprites.Shard();
        shard.Image.raycastTarget = false;
        shard.Image.color = RedAt(at.y);
        shard.Rect.anchoredPosition = at;
        shard.Rect.sizeDelta = Vector2.one * Random.Range(18f, 52f);
        shard.Rect.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
        // Éjection depuis l'impact, dans les directions où le mur s'ouvre.
        var away = at.sqrMagnitude > 1f ? at.normalized : Random.insideUnitCircle.normalized;
        // The upward kick is added to the outward speed, so most shards arc up before Gravity
        // pulls them down in Tick.
        shard.Velocity = away * Random.Range(200f, 700f) + Vector2.up * Random.Range(150f, 450f);
        shard.Spin = Random.Range(-400f, 400f);
        shard.Life = Random.Range(1.8f, 2.8f);
        _shards.Add(shard);
    }

    /// <summary>Animation temps réel, pilotée depuis l'Update du service.</summary>
    internal void Tick() {
        // A C# null test: nothing was fired, or Shutdown already ran.
        if (_root is null) {
            return;
        }

        // Au changement de scène la racine est détruite : l'effet se considère
        // alors éteint.
        if (!_root) {
            // Dropping the references stops Tick from touching destroyed children on later frames.
            _root = null;
            _segments.Clear();
            _shards.Clear();
            _pixels.Clear();
            return;
        }

        // Real time keeps the effect running when the game's time scale is paused or slowed.
        var now = Time.realtimeSinceStartup;
        var t = now - _start;
        // Capped at 0.05 s so a long frame gap cannot fling shards off in one jump.
        var dt = Mathf.Min(now - _last, 0.05f);
        _last = now;

        // Les lézardes grandissent de l'impact vers les bords.
        foreach (var segment in _segments) {
            Grow(segment, t);
        }

        if (_veil is not null) {
            // Alpha ramps from 0 to VeilAlpha over VeilAlpha seconds. At t = 0.3 it is 0.6 × 0.5 =
            // 0.3.
            _veil.color = new Color(0.45f, 0.02f, 0.02f, VeilAlpha * Mathf.Clamp01(t / VeilAlpha));
        }

        if (_flash != null && _flash) {
            // Over 0.3 s the flash grows from 80 to 700 px while its alpha falls from 1 to 0, then
            // it is hidden.
            var gone = Mathf.Clamp01(t / 0.30f);
            _flash.rectTransform.sizeDelta = Vector2.one * Mathf.Lerp(80f, 700f, gone);
            _flash.color = new Color(1f, VeilAlpha, 0.55f, 1f - gone);
            if (gone >= 1f) {
                _flash.gameObject.SetActive(false);
            }
        }

        // Pixels sanguins : apparaissent avec la lézarde et vivent en clignotant.
        foreach (var pixel in _pixels) {
            if (t < pixel.RevealAt) {
                continue;
            }

            // A pixel is activated once and stays visible for the rest of the effect.
            if (!pixel.Image.gameObject.activeSelf) {
                pixel.Image.gameObject.SetActive(true);
            }

            var color = pixel.Image.color;
            // Alpha swings between 0.1 and 1.0 at 7 rad/s. The random phase keeps neighbouring
            // pixels out of sync.
            color.a = 0.55f + 0.45f * Mathf.Sin(t * 7f + pixel.Phase);
            pixel.Image.color = color;
        }

        // Éclats : chute et rotation, fondu à la fin.
        foreach (var shard in _shards) {
            // A shard hidden after its Life is skipped for good.
            if (!shard.Rect.gameObject.activeSelf) {
                continue;
            }

            if (t >= shard.Life) {
                shard.Rect.gameObject.SetActive(false);
                continue;
            }

            shard.Velocity.y -= Gravity * dt;
            shard.Rect.anchoredPosition += shard.Velocity * dt;
            shard.Rect.Rotate(0f, 0f, shard.Spin * dt);
            var color = shard.Image.color;
            // Full 0.85 alpha until the last 0.6 s of life, then a linear fade. With Life 2.0 and
            // t = 1.7 the alpha is 0.5 × 0.85 = 0.425.
            color.a = 0.85f * Mathf.Clamp01((shard.Life - t) / (VeilAlpha));
            shard.Image.color = color;
        }
    }

    static void Grow(Segment s, float t) {
        // The tip moves at CrackSpeed, so a segment takes Length / CrackSpeed seconds to finish,
        // which is when the next one's RevealAt arrives. Max(1, Length) guards against a
        // zero-length segment.
        var progress = Mathf.Clamp01((t - s.RevealAt) * CrackSpeed / Mathf.Max(1f, s.Length));
        if (progress <= 0f) {
            return;
        }

        if (!s.Line.gameObject.activeSelf) {
            s.Shadow.gameObject.SetActive(true);
            s.Line.gameObject.SetActive(true);
        }

        s.Shadow.sizeDelta = new Vector2(s.Length * progress, s.Shadow.sizeDelta.y);
        s.Line.sizeDelta = new Vector2(s.Length * progress, s.Line.sizeDelta.y);
        // The UV window widens with progress, from From toward To. With From 0.5, To 0.6 and
        // progress 0.5, the bar samples u 0.5 to 0.55.
        s.LineImage.uvRect = new Rect(s.From, 0f, (s.To - s.From) * progress, 1f);
    }

    internal void Shutdown() {
        // The root may already be gone, and Fire calls this before any root exists.
        try {
            _root.SafeDestroy();
        } catch {
            // Déjà détruite par le changement de scène.
        }

        _root = null;
        _veil = _flash = null;
        _segments.Clear();
        _shards.Clear();
        _pixels.Clear();
    }

    /// <summary>
    /// Zero anchors-to-one and zero offsets make the child fill its parent whatever its size.
    /// </summary>
    static Image Stretched(Transform parent, string name) {
        var obj = SwarmKit.UI.Services.UiBuilder.CreateChild(parent, name);
        var rect = obj.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var image = obj.AddComponent<Image>();
        image.raycastTarget = false;
        return image;
    }
}
}
