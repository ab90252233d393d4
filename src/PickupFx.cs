/*
 * Plays screen effects for a power-up. Fire measures the full-screen root and launches a one-shot
 * burst of pooled image particles for the kind. When a duration is given, it also creates or
 * reuses a per-kind aura: a border image, plus two wings for invulnerability. Tick must run every
 * frame: it hides the root while Time.timeScale is zero, and otherwise advances the ice and
 * lightning helpers, counts down each aura, pulses its border, animates its wings, tops up
 * particles through Sustain, and moves and fades every active particle. Root lazily builds the
 * container and wipes the particle list and aura dictionary whenever it rebuilds, Clear hides
 * everything on screen changes, and Shutdown destroys the container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SwarmKit.MenuFx.Models;
using SwarmKit.Services;
using SwarmKit.UI.Services;
using UnityEngine;
using UnityEngine.UI;

namespace SwarmKit.MenuFx.Services
{
    /// <summary>
    /// Instance state (root, particle pool, auras, measured area) is shared by Fire, Tick, Clear
    /// and Shutdown, while the cached ultimate icon is static and outlives any instance.
    /// </summary>
    internal sealed class PickupFx
    {
        /// <summary>Couleur de la bordure et des bordils de chaque etat.</summary>
        static readonly Dictionary<PickupKind, Color> Colors = new()
        {
            [PickupKind.Invulnerability] = new Color(1f, 0.82f, 0.25f),
            [PickupKind.Velocity]        = new Color(0.95f, 0.97f, 1f),
            [PickupKind.Freeze]          = new Color(0.55f, 0.85f, 1f),
            [PickupKind.Burn]            = new Color(1f, 0.45f, 0.1f),
            [PickupKind.Poison]          = new Color(0.7f, 0.35f, 0.95f),
            [PickupKind.AllTech]         = new Color(0.35f, 0.7f, 1f),
        };

        /// <summary>Point d'attache des ailes, en fractions de la largeur et de la hauteur du plein ecran.</summary>
        static readonly Vector2 WingAnchor = new(0.27f, 0.08f);

        /// <summary>
        /// Ceiling on pooled particles across all kinds; once reached with none inactive, Emit
        /// returns null and that emission is dropped.
        /// </summary>
        const int MaxBits = 1500;

        /// <summary>Opacite visee des ailes de l'invulnerabilite (sur 1).</summary>
        const float WingAlpha = 0.6f;

        /// <summary>Vitesse, en radians par seconde, de la brassee d'anneaux de l'ultime.</summary>
        const float RingSpin = 1.6f;

        /// <summary>
        /// Freeze and AllTech hand part of their look to these two helpers, which receive the same
        /// Tick, Warm and Clear calls as the particles.
        /// </summary>
        readonly IceBloom _ice = new();
        readonly EdgeLightning _lightning = new();
        /// <summary>
        /// Active and inactive particles together; entries are only removed when Root, Tick or
        /// Shutdown drop the whole list.
        /// </summary>
        readonly List<Bit> _bits = new();
        /// <summary>
        /// At most one aura per kind; an entry stays after its time runs out, hidden, and the next
        /// Fire of that kind reuses it.
        /// </summary>
        readonly Dictionary<PickupKind, Aura> _auras = new();

        /// <summary>
        /// Full-screen container under the game canvas, checked with both != null and the Unity
        /// bool so a destroyed object counts as missing.
        /// </summary>
        GameObject _root;
        /// <summary>
        /// Last usable size of the root in canvas units, 1920x1080 until Fire reads a real one;
        /// positions, exit distances and wing sizes all scale from it.
        /// </summary>
        Vector2 _area = new(1920f, 1080f);

        /// <summary>Opacite visee de la bordure. La pulsation reste a plein.</summary>
        internal float BorderOpacity = 0.8f;

        /// <summary>Facteur de nombre et de taille des bordils.</summary>
        internal float Intensity = 1f;

        /// <summary>
        /// For code that only runs after Root has built the container; throws rather than creating
        /// a new one.
        /// </summary>
        Transform RootTransform =>
            _root != null
                ? _root.transform
                : throw new InvalidOperationException($"{GetType().Name} : racine absente, effet non construit.");

        /// <summary>
        /// Scales a particle count by Intensity and rounds: Count(100) gives 150 at Intensity 1.5
        /// and 0 at Intensity 0.
        /// </summary>
        int Count(int n) => Mathf.RoundToInt(n * Intensity);

        /// <summary>Distance que doit couvrir un bordil partant du centre pour sortir du cadre.</summary>
        float ExitDistance => _area.magnitude / 2f + 120f;

        /// <summary>
        /// Order matters: Root may rebuild the container and empty both collections before anything
        /// is emitted, and _area is refreshed before Burst so positions use the current size. A
        /// zero or negative duration plays only the burst.
        /// </summary>
        internal void Fire(PickupKind kind, float duration)
        {
            var root = Root();

            // Le plein ecran mesure des qu'il existe ; garde a la taille du dernier cadre avant.
            var rect = root.GetComponent<RectTransform>().rect.size;
            // A size under 100 on either axis is ignored, and the previous _area stays.
            if (rect.x >= 100f && rect.y >= 100f)
            {
                _area = rect;
            }

            Burst(kind);

            if (duration <= 0f)
            {
                return;
            }

            // A new aura is built when none exists for this kind or its border was destroyed;
            // otherwise the existing one is reused as is, including its Carry.
            if (!_auras.TryGetValue(kind, out var aura) || aura.Border == null || !aura.Border)
            {
                aura = _auras[kind] = new()
                {
                    Border = Stretched(root.transform, $"Aura {kind}"),
                };
                aura.Border.sprite = FxSprites.Vignette();
                // Only invulnerability gets wings; the other kinds keep an empty array, so every
                // loop over Wings does nothing for them.
                aura.Wings = kind == PickupKind.Invulnerability
                    ? new[] { Wing(root.transform, false), Wing(root.transform, true) }
                    : Array.Empty<Image>();

                // Avant le plein ecran, donc derriere l'interface du jeu.
                aura.Border.transform.SetAsFirstSibling();
            }

            // Firing again while active restarts the countdown from the new duration, which also
            // replays the fade-in and outburst, since TickAura measures both from Duration - Left.
            aura.Left = aura.Duration = duration;
            aura.Border.gameObject.SetActive(true);
            foreach (var wing in aura.Wings)
            {
                wing.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Makes a child image that fills its parent corner to corner, with raycastTarget off so it
        /// never takes clicks meant for the game UI.
        /// </summary>
        static Image Stretched(Transform parent, string name)
        {
            var go = UiBuilder.CreateChild(parent, name);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var image = go.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Builds one wing; the right one is the left one mirrored by a negative X scale, which is
        /// why TickAura turns the two by opposite angles.
        /// </summary>
        Image Wing(Transform parent, bool right)
        {
            var go = UiBuilder.CreateChild(parent, right ? "Aile droite" : "Aile gauche");
            var rect = go.GetComponent<RectTransform>();

            // Ancrage sur le bord, a mi-hauteur : la position se cale sur celle du plein ecran, qui suit la fenetre.
            rect.anchorMin = rect.anchorMax = new Vector2(right ? 1f : 0f, 0.5f);

            // Le dessin porte son rachis en (0,0) : l'aile pend a cet endroit.
            rect.pivot = (FxSprites.WingRoot + Vector2.one) / 2f;

            // The pivot above maps a point in -1..1 sprite space into the 0..1 pivot range, e.g.
            // (-1,-1) becomes (0,0); the position starts at rest and TickAura moves it every frame
            // afterwards.
            rect.anchoredPosition = WingPosition(right, 0f);
            // Square, scaled from the area height: at a height of 1080 with WingAlpha 0.6, each
            // wing is 648 units on a side.
            rect.sizeDelta = Vector2.one * WingAlpha * _area.y;
            if (right)
            {
                rect.localScale = new Vector3(-1f, 1f, 1f);
            }

            var image = go.AddComponent<Image>();
            image.sprite = FxSprites.Wing();
            image.raycastTarget = false;

            // Juste au-dessus du plein ecran, comme lui sous l'interface du jeu.
            go.transform.SetAsFirstSibling();
            return image;
        }

        /// <summary>Position des ailes a l'angle <paramref name="bob"/>, en pixels du centre.</summary>
        Vector2 WingPosition(bool right, float bob) =>
            new((right ? -1f : 1f) * WingAnchor.x * _area.x, (WingAnchor.y + bob) * _area.y);

        /// <summary>
        /// Bordils a l'apparition du bonus, emis sur une bonne partie du cadre.
        /// </summary>
        void Burst(PickupKind kind)
        {
            // Every case starts at the centre of the root; velocities are in canvas units per
            // second, sizes in units and lives in seconds.
            var color = Colors[kind];
            switch (kind)
            {
                case PickupKind.Invulnerability:
                    // Stars are thrown outward at 400–1400 units/s and slowed by drag 1.6, which
                    // leaves about e^-1.6 ≈ 0.2 of their speed after one second.
                    for (var i = 0; i < Count(100); i++)
                    {
                        Emit(FxSprites.Star(), color, Vector2.zero,
                            Radial(400f, 1400f), Square(40f, 96f), UnityEngine.Random.Range(1f, 1.8f),
                            drag: 1.6f, spin: UnityEngine.Random.Range(-180f, 180f),
                            fadeFrom: WingAlpha);
                    }

                    break;

                case PickupKind.Velocity:
                    // Streaks are aligned, so Emit turns them along their velocity once and
                    // TickBit never spins them.
                    for (var i = 0; i < Count(80); i++)
                    {
                        Emit(FxSprites.Streak(), color, Vector2.zero,
                            Radial(1500f, 2600f), new Vector2(UnityEngine.Random.Range(220f, 420f), 30f),
                            UnityEngine.Random.Range(0.45f, 0.8f), align: true, fadeFrom: WingAlpha);
                    }

                    break;

                case PickupKind.Freeze:
                    _ice.Fire(RootTransform, ExitDistance);
                    // No velocity and fadeFrom 0: the disc grows 1800 units per second and fades
                    // linearly, ending about 630 units larger and fully transparent at 0.35 s.
                    Emit(FxSprites.Disc(), new Color(0.7f, 0.9f, 1f), Vector2.zero,
                        Vector2.zero, Square(120f, 120f), 0.35f, fadeFrom: 0f, grow: 1800f);
                    for (var i = 0; i < Count(40); i++)
                    {
                        Emit(FxSprites.Streak(), Color.Lerp(color, Color.white, UnityEngine.Random.value * 0.5f),
                            Vector2.zero, Radial(500f, 1400f), new Vector2(UnityEngine.Random.Range(60f, 120f), 22f),
                            UnityEngine.Random.Range(0.8f, 1.3f), drag: 2f, align: true, fadeFrom: WingAlpha);
                    }

                    break;

                case PickupKind.Burn:
                    // Asked for on each burst, but the actual search runs at most once; see
                    // UltimateIcon.
                    var icon = UltimateIcon();
                    var burst = Count(60);
                    for (var i = 0; i < burst; i++)
                    {
                        // Spreads the ring evenly with up to 0.3 of a slot of jitter: with 60
                        // bits, bit 15 sits near 15/60 · 2π = π/2, give or take about 0.03 rad.
                        var angle = (i + UnityEngine.Random.Range(-0.3f, 0.3f)) / burst * Mathf.PI * 2f;
                        var speed = 1000f * UnityEngine.Random.Range(0.95f, 1.05f);
                        Ring(icon,
                            Color.Lerp(new Color(1f, 0.22f, 0.05f), new Color(1f, 0.55f, 0.1f),
                                UnityEngine.Random.value),
                            angle, speed, UnityEngine.Random.Range(80f, 120f));
                        // A second, smaller, brighter ring that starts 0.04 rad ahead in angle and
                        // moves at 93% speed, so it stays just inside the first.
                        Ring(icon, new Color(1f, 0.75f, 0.25f),
                            angle + 0.04f, speed * 0.93f, UnityEngine.Random.Range(45f, 65f));
                    }

                    break;

                case PickupKind.Poison:
                    for (var i = 0; i < Count(90); i++)
                    {
                        // Life is ExitDistance / distance while speed is distance per second, so
                        // every ring travels the same ExitDistance: about 1101 + 120 ≈ 1221 units
                        // at 1920x1080, taking 2.44 s at distance 500 and 1.22 s at 1000.
                        var distance = UnityEngine.Random.Range(500f, 1000f);

                        Emit(FxSprites.Ring(), Color.Lerp(color, new Color(0.9f, 0.6f, 1f), UnityEngine.Random.value * 0.5f),
                            Vector2.zero, UnityEngine.Random.insideUnitCircle.normalized * distance,
                            Square(40f, 90f), ExitDistance / distance, wobble: 60f, fadeFrom: 0.85f);
                    }

                    break;

                case PickupKind.AllTech:
                    _lightning.Strike(RootTransform, _area, Count(10), Mathf.Sqrt(Intensity));
                    Emit(FxSprites.Disc(), color, Vector2.zero, Vector2.zero, Square(160f, 160f), 0.3f, fadeFrom: 0f, grow: 2400f);
                    break;
            }
        }

        /// <summary>
        /// Nombre de bordils par seconde pour tenir un etat de plein ecran en court d'execution.
        /// </summary>
        static float SustainRate(PickupKind kind) => kind switch
        {
            PickupKind.Invulnerability => 40f,
            PickupKind.Velocity => 150f,
            PickupKind.Freeze => 30f,
            PickupKind.Burn => 50f,
            PickupKind.AllTech => 7f,
            _ => 25f,
        };

        /// <summary>
        /// Un bordil pour tenir le plein ecran.
        /// </summary>
        void Sustain(PickupKind kind)
        {
            // Emits one particle or one strike per call; TickAura calls it once per whole unit of
            // Carry, so the rate comes from SustainRate.
            var color = Colors[kind];
            var half = _area / 2f;
            switch (kind)
            {
                // Reached only for kinds without a case below; nothing is emitted, but TickAura
                // still drains Carry.
                default:
                    return;

                case PickupKind.Invulnerability:
                    // Stars appear at rest near an edge and flicker in alpha while they fade.
                    Emit(FxSprites.Star(), Color.Lerp(color, Color.white, 0.25f), EdgePoint(), Vector2.zero,
                        Square(40f, 80f), UnityEngine.Random.Range(0.8f, 1.4f),
                        spin: UnityEngine.Random.Range(-90f, 90f), fadeFrom: WingAlpha, twinkle: true);
                    break;

                case PickupKind.Velocity:
                    var heading = UnityEngine.Random.insideUnitCircle.normalized;
                    // The origin lies on an ellipse at 60–80% of the half size along the heading,
                    // e.g. heading (1,0) on a 1920-wide area gives x between 576 and 768, and the
                    // streak flies further out along that same heading.
                    var origin = Vector2.Scale(heading, half * UnityEngine.Random.Range(0.6f, 0.8f));
                    Emit(FxSprites.Streak(), color, origin, heading * UnityEngine.Random.Range(1100f, 1800f),
                        new Vector2(UnityEngine.Random.Range(160f, 340f), 22f),
                        UnityEngine.Random.Range(0.3f, 0.5f), align: true, fadeFrom: WingAlpha);
                    break;

                case PickupKind.Freeze:
                    // Flakes start 20 units above the top edge and fall 90–200 units/s, living
                    // area height / 140 seconds, about 7.7 s at a height of 1080.
                    Emit(FxSprites.Star(), Color.Lerp(color, Color.white, 0.5f),
                        new Vector2(UnityEngine.Random.Range(-half.x, half.x), half.y + 20f),
                        new Vector2(0f, -UnityEngine.Random.Range(90f, 200f)), Square(18f, 40f),
                        _area.y / 140f, spin: UnityEngine.Random.Range(-45f, 45f), wobble: 30f, fadeFrom: WingAlpha);
                    break;

                case PickupKind.Burn:
                    // Embers rise from just below the bottom edge, and the wobble drawn in Emit
                    // sways them sideways.
                    Emit(FxSprites.Disc(), Color.Lerp(color, new Color(1f, 0.85f, 0.2f), UnityEngine.Random.value),
                        new Vector2(UnityEngine.Random.Range(-half.x, half.x), -half.y - 10f),
                        new Vector2(0f, UnityEngine.Random.Range(180f, 420f)), Square(14f, 32f),
                        UnityEngine.Random.Range(1.4f, 2.6f), wobble: 35f, fadeFrom: WingAlpha);
                    break;

                case PickupKind.Poison:
                    Emit(FxSprites.Ring(), color,
                        new Vector2(UnityEngine.Random.Range(-half.x, half.x), -half.y - 20f),
                        new Vector2(0f, UnityEngine.Random.Range(120f, 260f)), Square(26f, 60f),
                        UnityEngine.Random.Range(2f, 3.5f), wobble: 45f, fadeFrom: WingAlpha);
                    break;

                case PickupKind.AllTech:
                    _lightning.Strike(RootTransform, _area, 1, Mathf.Sqrt(Intensity));
                    break;
            }
        }

        /// <summary>Point pres du bord du cadre.</summary>
        Vector2 EdgePoint()
        {
            // Picks a random point, then pushes one axis, chosen with even odds, to 76–98% of its
            // half extent while keeping the sign: with half.x 960, |x| falls between about 730 and
            // 941. A coordinate of exactly 0 goes to the positive side, because Mathf.Sign(0) is
            // 1.
            var half = _area / 2f;
            var point = new Vector2(UnityEngine.Random.Range(-half.x, half.x), UnityEngine.Random.Range(-half.y, half.y));
            if (UnityEngine.Random.value < 0.5f)
            {
                point.x = Mathf.Sign(point.x) * UnityEngine.Random.Range(0.76f, 0.98f) * half.x;
            }
            else
            {
                point.y = Mathf.Sign(point.y) * UnityEngine.Random.Range(0.76f, 0.98f) * half.y;
            }

            return point;
        }

        /// <summary>Un bordil de l'anneau, qui part de l'origine dans la direction donnee.</summary>
        void Ring(Sprite sprite, Color color, float angle, float speed, float size)
        {
            // Zero velocity, because TickBit places orbit bits directly from Angle, Speed and Age;
            // life is ExitDistance / speed, about 1.22 s at 1000 units/s on a 1920x1080 area.
            var bit = Emit(sprite, color, Vector2.zero, Vector2.zero, Square(size, size),
                ExitDistance / speed, fadeFrom: 0.85f);
            // Pool full: there is no bit to configure.
            if (bit == null)
            {
                return;
            }

            // A non-zero Orbit sends the bit down the orbit branch of TickBit; Emit resets Orbit
            // to 0 for every other bit.
            bit.Orbit = RingSpin;
            bit.Angle = angle;
            bit.Speed = speed;
            bit.Phase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
        }

        /// <summary>Sprite de l'ultime du joueur, flamme dessinee en secours.</summary>
        static Sprite _ultimate;

        /// <summary>
        /// Set on the first lookup whatever the outcome, so the search runs at most once per
        /// process; after a miss, or once the found sprite is destroyed, the drawn flame is used.
        /// </summary>
        static bool _ultimateSearched;

        static Sprite UltimateIcon()
        {
            // The Unity bool also rejects an object that has been destroyed.
            if (_ultimate != null && _ultimate)
            {
                return _ultimate;
            }

            if (!_ultimateSearched)
            {
                _ultimateSearched = true;
                try
                {
                    // Prefers the instance Game.Resolve returns, then any loaded PingDb, including
                    // inactive ones that FindObjectsOfTypeAll can see.
                    var db = Game.Resolve<Il2CppContent.Scripts.Data_Management.Pings.PingDb>()
                             ?? Resources.FindObjectsOfTypeAll<Il2CppContent.Scripts.Data_Management.Pings.PingDb>()
                                 .FirstOrDefault();
                    _ultimate = db?.ultimateChargedSprite;
                    SwarmKitLog.Info(_ultimate != null
                        ? $"MenuFx : anneau de feu avec l'icône de l'ultime « {_ultimate.name} »."
                        : "MenuFx : icône de l'ultime introuvable, flamme dessinée.");
                }
                catch (Exception ex)
                {
                    // Any failure is logged, and the flame below is used.
                    SwarmKitLog.Debug($"MenuFx : icône de l'ultime illisible ({ex.Message}).");
                }

                if (_ultimate != null)
                {
                    return _ultimate;
                }
            }

            // Reached on every call after a failed or lost search.
            return FxSprites.Flame();
        }

        /// <summary>
        /// A unit direction times a random speed between min and max.
        /// </summary>
        static Vector2 Radial(float min, float max) =>
            UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(min, max);

        /// <summary>
        /// The same random value on both axes keeps the sprite square.
        /// </summary>
        static Vector2 Square(float min, float max) =>
            Vector2.one * UnityEngine.Random.Range(min, max);

        /// <summary>
        /// Takes the first inactive bit, or else creates one while the pool is under MaxBits, or
        /// else returns null; every field is then overwritten, so nothing from a bit's previous
        /// life carries over.
        /// </summary>
        Bit Emit(Sprite sprite, Color color, Vector2 at, Vector2 velocity, Vector2 size, float life,
            float drag = 0f, float gravity = 0f, float spin = 0f, float wobble = 0f,
            bool align = false, float fadeFrom = 0.6f, float grow = 0f, bool twinkle = false)
        {
            // Linear scan over the whole pool on every emission.
            var bit = _bits.FirstOrDefault(b => !b.Active);
            if (bit == null)
            {
                if (_bits.Count >= MaxBits)
                {
                    return null;
                }

                var go = UiBuilder.CreateChild(RootTransform, "Bit");
                bit = new Bit { Rect = go.GetComponent<RectTransform>(), Image = go.AddComponent<Image>() };
                bit.Image.raycastTarget = false;
                _bits.Add(bit);
            }

            bit.Image.sprite = sprite;
            bit.Color = color;
            bit.Velocity = velocity;
            // Intensity scales size half as strongly as count: 1 keeps the size, 0 halves it, and
            // 2 makes it 1.5 times.
            bit.Size = size * (0.5f + 0.5f * Intensity);
            bit.Life = life;
            bit.Age = 0f;
            bit.Drag = drag;
            bit.Gravity = gravity;
            bit.Spin = spin;
            // Each bit gets 50–100% of the requested sway, on a random side.
            bit.Wobble = wobble * UnityEngine.Random.Range(0.5f, 1f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            bit.Align = align;
            bit.FadeFrom = fadeFrom;
            bit.Grow = grow;
            bit.Twinkle = twinkle;
            bit.Orbit = 0f;
            bit.Rect.anchoredPosition = at;
            // Aligned bits face their velocity once, here; velocity (0,100) turns them 90°, and
            // they are not turned again as drag slows them.
            bit.Rect.localRotation = align
                ? Quaternion.Euler(0f, 0f, Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg)
                : Quaternion.identity;
            // Starts invisible, since TickBit grows the size from zero over the first 10% of life.
            bit.Rect.sizeDelta = Vector2.zero;

            bit.Show(true);
            return bit;
        }

        /// <summary>
        /// Avance les bordils. Hors du combat (pause echap, selection, niveau d'upgrade), Time.timeScale
        /// tombe a 0 : les bordils se suspendent sur place, sans s'eteindre ni re-emettre.
        /// </summary>
        internal void Tick()
        {
            // The root was destroyed elsewhere: references to its children are dropped, so Root
            // builds everything afresh on the next Fire.
            if (_root == null || !_root)
            {
                _bits.Clear();
                _auras.Clear();
                return;
            }

            var paused = Time.timeScale <= 0f;
            // Toggles only on a change: the root is hidden while timeScale is zero and shown again
            // once it is positive.
            if (_root.activeSelf == paused)
            {
                _root.SetActive(!paused);
            }

            if (paused)
            {
                // Returning before any aging freezes aura countdowns and particles exactly where
                // they were.
                return;
            }

            // Caps a frame at 0.05 s, so after a 0.3 s hitch everything moves as if only 0.05 s
            // had passed.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);

            _ice.Tick(dt);
            _lightning.Tick(dt);
            foreach (var (kind, aura) in _auras)
            {
                // Finished auras are skipped; TickAura hid them on the frame their time reached
                // zero.
                if (aura.Left > 0f)
                {
                    TickAura(kind, aura, dt);
                }
            }

            foreach (var bit in _bits)
            {
                if (!bit.Active)
                {
                    continue;
                }

                TickBit(bit, dt);
            }
        }

        void TickAura(PickupKind kind, Aura aura, float dt)
        {
            aura.Left -= dt;
            // End of the countdown: the visuals are hidden, but the aura stays in _auras for
            // reuse.
            if (aura.Left <= 0f)
            {
                // Fin de l'effet.
                aura.Border.gameObject.SetActive(false);
                foreach (var wing in aura.Wings)
                {
                    wing.gameObject.SetActive(false);
                }

                return;
            }

            // Seconds since the last Fire of this kind.
            var took = aura.Duration - aura.Left;

            // Fade-in over 0.2 s times fade-out over the last 0.3 s: the factor is 0.5 at 0.1 s
            // elapsed, and 0.5 again with 0.15 s left.
            var fade = Mathf.Clamp01(took / 0.2f) * Mathf.Clamp01(aura.Left / 0.3f);

            // La bordure bat plus vite la derniere seconde de l'invulnerabilite.
            var frequency = kind == PickupKind.Invulnerability && aura.Left < 1f ? 18f : 5f;

            var color = Colors[kind];

            // Fanfare a l'apparition : l'or explose puis retombe a l'opacite visee sur 0,4 s.
            var outburst = Mathf.Clamp01(1f - took / 0.4f);
            // The pulse swings between 0.3 and 1 times BorderOpacity (0.24–0.8 at the default
            // 0.8). The outburst falls linearly from 1 at the start to 0.5 at 0.2 s and 0 at 0.4
            // s, and the larger of the two values wins. Colors supplies the RGB; only alpha is set
            // here.
            color.a = Mathf.Max(BorderOpacity * fade * (0.65f + 0.35f * Mathf.Sin(took * frequency)), outburst);
            aura.Border.color = color;

            // The wings swing in from -40° to rest over the first 0.3 s on a smoothed curve, then
            // sway ±5° and bob by ±3% of the area height on a 4.2 rad/s beat.
            var landing = Mathf.SmoothStep(0f, 1f, took / 0.3f);
            var beat = took * 4.2f;
            var angle = (1f - landing) * -40f + Mathf.Cos(beat) * 5f;
            var bob = Mathf.Sin(beat) * 0.03f; // secousse d'amplitude, sur le point d'attache
            for (var i = 0; i < aura.Wings.Length; i++)
            {
                var wing = aura.Wings[i];
                var tint = new Color(1f, 0.84f, 0.38f, WingAlpha * fade);
                wing.color = tint;
                // Index 1 is the right wing, matching the order in which Fire builds them.
                var right = i == 1;
                wing.rectTransform.localRotation = Quaternion.Euler(0f, 0f, right ? angle : -angle);
                // Offset from the wing's edge anchor: at 1920x1080, about 518 units inward (0.27 ×
                // 1920) and 86 units up (0.08 × 1080), plus the bob.
                wing.rectTransform.anchoredPosition = WingPosition(right, bob);
            }

            // Carries fractional emissions across frames: at 40 per second and dt 0.016, Carry
            // gains 0.64 a frame, so one particle goes out on the second frame with 0.28 left
            // over.
            aura.Carry += SustainRate(kind) * Intensity * dt;
            while (aura.Carry >= 1f)
            {
                Sustain(kind);
                aura.Carry -= 1f;
            }
        }

        /// <summary>
        /// Two paths: orbit bits are placed from closed formulas of Age, while the others integrate
        /// their velocity frame by frame.
        /// </summary>
        static void TickBit(Bit bit, float dt)
        {
            bit.Age += dt;
            var t = bit.Age / bit.Life;
            // Life is over: the bit is hidden and flagged inactive, ready for Emit to reuse.
            if (t >= 1f)
            {
                bit.Show(false);
                return;
            }

            if (bit.Orbit != 0f)
            {
                var a = bit.Angle + bit.Orbit * bit.Age;
                // Distance grows linearly with Age while the angle turns at Orbit rad/s, so the
                // bit spirals outward; at RingSpin 1.6 it turns about 1.95 rad over a 1.22 s life.
                bit.Rect.anchoredPosition = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * bit.Speed * bit.Age;
                bit.Rect.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg - 90f);
                // Grows in over the first 10% of life, then pulses ±15% at 24 rad/s, offset per
                // bit by Phase.
                bit.Rect.sizeDelta = bit.Size * Mathf.Clamp01(t / 0.1f) * (1f + 0.15f * Mathf.Sin(bit.Age * 24f + bit.Phase));
                var live = bit.Color;
                // Alpha stays 1 until t reaches FadeFrom, then falls linearly to 0 at t = 1: with
                // FadeFrom 0.85, it is 0.5 at t = 0.925.
                live.a = t < bit.FadeFrom ? 1f : 1f - (t - bit.FadeFrom) / (1f - bit.FadeFrom);
                bit.Image.color = live;
                return;
            }

            if (bit.Drag > 0f)
            {
                // Exponential drag that does not depend on frame rate: each frame, velocity
                // shrinks by e^(-Drag·dt).
                bit.Velocity *= Mathf.Exp(-bit.Drag * dt);
            }

            bit.Velocity.y -= bit.Gravity * dt;

            var drift = bit.Velocity * dt;
            if (bit.Wobble != 0f)
            {
                // Sideways sway on a 4 rad/s sine, added to this frame's drift only, so Velocity
                // itself is unchanged.
                drift.x += Mathf.Sin(bit.Age * 4f) * bit.Wobble * dt;
            }

            bit.Rect.anchoredPosition += drift;
            if (!bit.Align)
            {
                // Aligned bits keep the rotation Emit gave them.
                bit.Rect.Rotate(0f, 0f, bit.Spin * dt);
            }

            // Growing bits expand by Grow units per second from their base size; the others scale
            // from zero to full size over the first 10% of life.
            bit.Rect.sizeDelta = bit.Grow > 0f
                ? bit.Size + Vector2.one * bit.Grow * bit.Age
                : bit.Size * Mathf.Clamp01(t / 0.1f);

            var color = bit.Color;
            // The same fade as the orbit path: FadeFrom 0.6 gives alpha 0.5 at t = 0.8, and
            // FadeFrom 0 fades from the first frame.
            color.a = t < bit.FadeFrom ? 1f : 1f - (t - bit.FadeFrom) / (1f - bit.FadeFrom);
            if (bit.Twinkle)
            {
                // Multiplies alpha by a factor between 0.1 and 1 at 22 rad/s.
                color.a *= 0.55f + 0.45f * Mathf.Sin(bit.Age * 22f);
            }

            bit.Image.color = color;
        }

        internal void Warm()
        {
            // Builds the root first, because the helpers below receive its transform; then
            // preloads sprites, the ultimate icon and both helpers ahead of the first pickup.
            var root = Root();
            FxSprites.Warm();
            UltimateIcon();
            _ice.Warm(root.transform);
            _lightning.Warm(root.transform);
        }

        internal void Clear()
        {
            // Le bordil en plein vol traverserait le changement d'ecran, son materiau etant detruit.
            _ice.Clear();
            // Hides without destroying: auras and bits stay pooled, Left is zeroed so Tick stops
            // counting them down, and destroyed objects are skipped through their Unity bool.
            _lightning.Clear();
            foreach (var aura in _auras.Values)
            {
                aura.Left = 0f;
                if (aura.Border)
                {
                    aura.Border.gameObject.SetActive(false);
                }

                foreach (var wing in aura.Wings)
                {
                    if (wing)
                    {
                        wing.gameObject.SetActive(false);
                    }
                }
            }

            foreach (var bit in _bits)
            {
                if (bit.Rect)
                {
                    bit.Show(false);
                }
            }
        }

        internal void Shutdown()
        {
            // Any exception while destroying is swallowed, so the references below are always
            // reset; the next Fire or Warm then builds a new root.
            try
            {
                _root.SafeDestroy();
            }
            catch
            {
            }

            _root = null;
            _bits.Clear();
            _auras.Clear();
        }

        GameObject Root()
        {
            if (_root != null && _root)
            {
                return _root;
            }

            // Les bordils partaient vers une image morte apres un changement d'ecran : on repart a vide.
            _bits.Clear();
            _auras.Clear();

            // Sous l'interface du jeu : on decore la scene, pas palette/boutons/bandeau.
            _root = UiBuilder.CreateChild(UiBuilder.Canvas.transform, "SwarmKit.MenuFx.Pickups");
            _root.transform.SetAsFirstSibling();

            // Le plein ecran suit le canvas par ses coins : fenetre redimensionnee, hors plein ecran aussi.
            var rect = _root.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return _root;
        }

        /// <summary>Un bordil du plein ecran : une image volante, recyclee d'une emission a l'autre.</summary>
        sealed class Bit
        {
            public RectTransform Rect;
            public Image Image;
            public Vector2 Velocity;
            public Vector2 Size;
            public Color Color;
            public float Age;
            public float Life;
            public float Spin;
            public float Gravity;
            public float Drag;
            public float Wobble;
            public float FadeFrom;
            public float Grow;
            public bool Align;
            public bool Twinkle;
            /// <summary>
            /// Kept in step with the GameObject by Show; Tick and Emit read this flag instead of
            /// the GameObject.
            /// </summary>
            public bool Active = true;

            // Bordil d'anneau : autour du centre, a vitesse constante, tangent a sa course.
            public float Orbit;
            public float Angle;
            public float Speed;
            public float Phase;

            /// <summary>
            /// Rect must still exist, which is why Clear checks it before calling this.
            /// </summary>
            public void Show(bool on)
            {
                Active = on;
                Rect.gameObject.SetActive(on);
            }
        }

        /// <summary>Le plein ecran d'un bonus en cours d'effet, avec ce qu'il accroche dessus.</summary>
        sealed class Aura
        {
            public Image Border;
            /// <summary>
            /// Empty by default, so the loops in Fire, TickAura and Clear run zero times for kinds
            /// without wings.
            /// </summary>
            public Image[] Wings = Array.Empty<Image>();

            /// <summary>Duree restante, en secondes.</summary>
            public float Left;

            /// <summary>Duree totale, pour jouer les apparitions et les vagues.</summary>
            public float Duration;

            /// <summary>Bordils a emettre, en attente sur les etats de plein ecran.</summary>
            public float Carry;
        }
    }
}
