/*
 * Draws short lightning bolts just inside the edges of an area using a fixed pool of bars. Warm
 * builds 320 hidden halo-and-core pairs under one root. Strike lays each bolt out as a chain of
 * segments, and Place takes the first idle pair for each one. Tick, fed an external delta, ages
 * active pairs, flickers and fades them, and returns them to the pool. When every pair is busy,
 * further segments are simply dropped. Clear hides all active bars at once without destroying
 * anything.
 */
using UnityEngine;
using Random = UnityEngine.Random;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
namespace SwarmKit.MenuFx.Services {
internal sealed class EdgeLightning {
    static readonly Color CoreColor = new Color(0.92f, 0.97f, 1f);
    static readonly Color GlowColor = new Color(0.35f, 0.70f, 1f);
    const int Pool = 320; // barres réutilisées, jamais créées en rafale
    GameObject _root;
    readonly List<Segment> _segments = new();

    sealed class Segment {
        public RectTransform Glow;
        public RectTransform Core;
        public Image GlowImage;
        public Image CoreImage;
        public float Age;
        public float Life;
        public float Phase;
        public bool Active;
    }

    private Transform RootTransform => _root != null
        ? _root.transform
        : throw new System.InvalidOperationException($"{GetType().Name} : racine absente, effet non construit.");

    internal void Warm(Transform parent) {
        // Returns early while the root is alive. After a scene change destroys it, the stale pool
        // is cleared and rebuilt.
        if (_root != null && _root) {
            return;
        }

        _segments.Clear();
        _root = SwarmKit.UI.Services.UiBuilder.CreateChild(parent, "Éclairs");
        _root.GetComponent<RectTransform>().sizeDelta = Vector2.zero;
        // Deux passes (halo puis cœur) : chaque segment garde les deux références.
        for (var i = 0; i < Pool; i++) {
            var seg = new Segment();
            (seg.Glow, seg.GlowImage) = Bar("Halo", FxSprites.Streak());
            (seg.Core, seg.CoreImage) = Bar("Cœur", null);
            _segments.Add(seg);
        }
    }

    (RectTransform Rect, Image Image) Bar(string name, Sprite sprite) {
        var obj = SwarmKit.UI.Services.UiBuilder.CreateChild(RootTransform, name);
        var rect = obj.GetComponent<RectTransform>();
        rect.pivot = new Vector2(0f, 0.5f);
        var image = obj.AddComponent<Image>();
        image.sprite = sprite;
        image.raycastTarget = false;
        obj.SetActive(false);
        return (rect, image);
    }

    /// <summary>
    /// Rafale de count éclairs sur les bords de la zone. La racine est
    /// réutilisée, jamais détruite.
    /// </summary>
    internal void Strike(Transform parent, Vector2 area, int count, float scale = 1f) {
        Warm(parent);
        // Moves the bolt root after its siblings so bolts draw above the rest of the parent.
        RootTransform.SetAsLastSibling();
        for (var i = 0; i < count; i++) {
            Bolt(area, scale);
        }
    }

    void Bolt(Vector2 area, float scale) {
        var half = area / 2f;
        // Edges 0 to 3 are top, bottom, right and left. Each normal points into the area.
        var edge = Random.Range(0, 4);
        var horizontal = edge < 2;
        var normal = edge switch {
            0 => Vector2.down,
            1 => Vector2.up,
            2 => Vector2.left,
            _ => Vector2.right,
        };
        // Tangente le long du bord + traversée vers l'intérieur.
        var tangent = horizontal ? Vector2.right : Vector2.up;
        if (Random.value < 0.5f) {
            tangent = -tangent;
        }
        var along = horizontal
            ? Random.Range(-half.x, half.x)
            : Random.Range(-half.y, half.y);
        var inset = Random.Range(8f, 70f);
        var position = horizontal
            ? new Vector2(along, edge == 0 ? half.y : -half.y)
            : new Vector2(edge == 2 ? half.x : -half.x, along);
        // The start point sits 8 to 70 px inside the chosen edge.
        position += normal * inset;
        var life = Random.Range(0.16f, 0.30f);
        var phase = Random.Range(0f, 6.3f);
        var count = Random.Range(8, 13);
        // Total bolt length is 250 to 550 px times scale, split evenly. For 400 px over 10
        // segments, each step is 40 px.
        var step = Random.Range(250f, 550f) * scale / count;
        var cur = position;
        for (var i = 0; i < count; i++) {
            // Force de rappel vers le chemin : zigzag borné sur une trajectoire sensée.
            var drift = Vector2.Dot(cur - position, normal);
            // drift is how far the path has strayed inward from the start line, and a quarter of
            // it is pulled back. With step 40 and drift 60, jitter falls in -47..17.
            var jitter = Random.Range(-1f, 1f) * step * 0.8f - drift * 0.25f;
            var next = cur + tangent * step + normal * Mathf.Clamp(jitter, -90f, 90f);
            // Branches share the bolt's phase, so every piece of one bolt flickers together.
            Place(cur, next, 3f * scale, life, phase);
            // Rare embranchement.
            if (i > 1 && Random.value < 0.12f) {
                var branch = next;
                // Branches angle inward from the edge, at 0.8 to 1.6 times the normal added to the
                // tangent.
                var away = tangent + normal * Random.Range(0.8f, 1.6f);
                var bDir = away.normalized;
                // The bound is redrawn on every pass. Since j = 0 and 1 always pass and j = 4
                // never does, a branch has 2 to 4 segments.
                for (var j = 0; j < Random.Range(2, 5); j++) {
                    var bNext = branch + bDir * step * 0.7f + Random.insideUnitCircle * step * 0.4f;
                    Place(branch, bNext, 1.8f * scale, life * 0.8f, phase);
                    branch = bNext;
                }
            }
            cur = next;
        }
    }

    void Place(Vector2 from, Vector2 to, float width, float life, float phase) {
        // A linear scan for the first idle pair. When none is free, the segment is not drawn.
        var seg = _segments.FirstOrDefault(x => !x.Active);
        if (seg == null) {
            return;
        }

        var delta = to - from;
        var angle = Quaternion.Euler(0f, 0f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        // Lengthening each bar by its width overlaps the joints so chained segments show no gaps.
        var length = delta.magnitude + width; // recouvrement anti-crénelage
        seg.Glow.anchoredPosition = seg.Core.anchoredPosition = from;
        seg.Glow.localRotation = seg.Core.localRotation = angle;
        // The halo is 10 px longer and six times as thick as the core, forming a glow around it.
        seg.Glow.sizeDelta = new Vector2(length + 10f, width * 6f);
        seg.Core.sizeDelta = new Vector2(length, width);
        seg.Age = 0f;
        seg.Life = life;
        seg.Phase = phase;
        seg.Active = true;
        seg.Glow.gameObject.SetActive(true);
        seg.Core.gameObject.SetActive(true);
    }

    internal void Tick(float dt) {
        // Covers a pool never warmed and a root destroyed by a scene change.
        if (_root == null || !_root) {
            return;
        }

        foreach (var seg in _segments) {
            if (!seg.Active) {
                continue;
            }

            seg.Age += dt;
            // An expired pair is hidden and marked idle, so Place can reuse it.
            if (seg.Age >= seg.Life) {
                seg.Active = false;
                seg.Glow.gameObject.SetActive(false);
                seg.Core.gameObject.SetActive(false);
                continue;
            }

            var progress = seg.Age / seg.Life;
            // Papillotement instable (pas de simple fondu linéaire).
            var flicker = 0.55f + 0.45f * Mathf.Sin(seg.Age * 70f + seg.Phase);
            // The quadratic fade stays bright early and drops fast at the end. At half life it
            // gives 0.75 times the flicker.
            var alpha = (1f - progress * progress) * flicker;
            var core = CoreColor;
            core.a = alpha;
            seg.CoreImage.color = core;
            var glow = GlowColor;
            glow.a = alpha * 0.6f;
            seg.GlowImage.color = glow;
        }
    }

    /// <summary>Noir net : tous les éclairs coupés d'un coup.</summary>
    internal void Clear() {
        foreach (var seg in _segments) {
            if (!seg.Active) {
                continue;
            }

            seg.Active = false;
            // The Unity boolean checks skip bars whose objects were already destroyed while the
            // list still held them.
            if (seg.Glow) {
                seg.Glow.gameObject.SetActive(false);
            }

            if (seg.Core) {
                seg.Core.gameObject.SetActive(false);
            }
        }
    }
}
}
