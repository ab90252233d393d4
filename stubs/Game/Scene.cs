// Stand-in for the game's scene and player actions (the host's part): builds the scene the way the
// game does, with blank placeholder art, and plays each event through the game method that the
// mod's hooks patch. One frame is 1/60 s of real time.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppContent.Scripts.Data_Management.Perks;
using Il2CppContent.Scripts.Data_Management.Perks.Gears;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Data_Management.Pings;
using Il2CppContent.Scripts.Data_Management.Stages;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.Scripts.Zenject.Systems;
using Il2CppContent.Scripts.Zenject.Systems.UI;
using Il2CppContent.UI.Menus.Defeat.Scripts;
using Il2CppContent.UI.Menus.Glitch.Scripts;
using Il2CppContent.UI.Menus.Glitch.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements;
using Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks.Gears;
using Il2CppContent.UI.Widgets.Chest.Scripts;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppMultiplayer.Scripts.Instances;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Object = UnityEngine.Object;

namespace Il2CppContent.Host
{
    public sealed class GameScene
    {
        public const float FrameSeconds = 1f / 60f;
        private static GameScene _current;
        private readonly List<Object> _assets = new();

        public Canvas Canvas;
        public LevelUpMenuController LevelUp;
        public ParticleSystem LevelUpParticles;
        public GlitchMenu Glitch;
        public GlitchMenuController GlitchController;
        public ChestWidget Chest;
        public EndGameMenu EndGameMenu;
        public EndGameMenuController EndGame;
        public Player Player;
        public RunTimer Timer;
        public RunSystem Run;
        public PickupDb Pickups;
        public CoopPlayer LocalCoop, RemoteCoop;
        /// <summary>The game's card backgrounds, plain then hover, Common to Epic.</summary>
        public Sprite[] RarityBackgrounds, RarityHoverBackgrounds;
        public GearSo Gear;

        /// <summary>Unloads the previous scene, then builds the game's scene: canvas, menus, player, systems and data.</summary>
        public static GameScene Build()
        {
            _current?.Unload();
            Time.timeScale = 1f;
            Input.ReleaseAll();
            var scene = _current = new GameScene();
            scene.Create();
            return scene;
        }

        private void Unload()
        {
            foreach (var t in Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null))
                Object.Destroy(t.gameObject);
            foreach (var asset in _assets) Object.Destroy(asset);
        }

        private T Asset<T>(string name) where T : Object, new()
        {
            var asset = new T { name = name };
            _assets.Add(asset);
            return asset;
        }

        /// <summary>A pickup asset with its name and, when given, a blank placeholder sprite.</summary>
        private T Pickup<T>(string name, string sprite = null) where T : PickupSo, new()
        {
            var pickup = Asset<T>(name);
            pickup.pickupName = name;
            if (sprite != null) pickup.sprite = Placeholder(sprite);
            return pickup;
        }

        private Sprite Placeholder(string name)
        {
            var sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0f, 0f, 64f, 64f),
                new Vector2(0.5f, 0.5f));
            sprite.name = name;
            _assets.Add(sprite);
            return sprite;
        }

        private static GameObject Child(Transform parent, string name, bool active = true)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.SetActive(active);
            return go;
        }

        private static RectTransform Stretch(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }

        private void Create()
        {
            var canvasObject = new GameObject("MainCanvas", typeof(RectTransform), typeof(Canvas)) { layer = 5 };
            ((RectTransform)canvasObject.transform).sizeDelta = new Vector2(1920f, 1080f);
            Canvas = canvasObject.GetComponent<Canvas>();
            var root = canvasObject.transform;
            Child(root, "HUD");

            var levelUp = Child(root, "LevelUpMenu", false);
            Stretch(levelUp);
            LevelUp = levelUp.AddComponent<LevelUpMenuController>();
            LevelUpParticles = Child(levelUp.transform, "Particles").AddComponent<ParticleSystem>();
            LevelUpParticles.MaxParticles = 100;
            LevelUpParticles.emissionRate = 30f;
            var panel = Child(levelUp.transform, "Panel");
            Stretch(panel);
            Child(panel.transform, "Title");
            LevelUp.cards = Child(panel.transform, "Cards").transform;
            RarityBackgrounds = Enum.GetNames<GearSo.Rarity>().Select(r => Placeholder(r.ToLowerInvariant() + "_container")).ToArray();
            RarityHoverBackgrounds = Enum.GetNames<GearSo.Rarity>().Select(r => Placeholder(r.ToLowerInvariant() + "_hover_container")).ToArray();
            Gear = Asset<GearSo>("Gear");

            var glitch = Child(root, "GlitchMenu", false);
            Stretch(glitch);
            GlitchController = glitch.AddComponent<GlitchMenuController>();
            Glitch = glitch.AddComponent<GlitchMenu>();
            var glitchParticles = Child(glitch.transform, "Particles").AddComponent<ParticleSystem>();
            glitchParticles.MaxParticles = 100;
            glitchParticles.emissionRate = 30f;
            var glitchPanel = Child(glitch.transform, "Panel");
            Stretch(glitchPanel);
            Glitch.newContent = Child(glitchPanel.transform, "NewContent");

            Chest = Child(root, "ChestWidget", false).AddComponent<ChestWidget>();

            var end = Child(root, "EndGameMenu", false);
            Stretch(end);
            EndGameMenu = end.AddComponent<EndGameMenu>();
            EndGame = end.AddComponent<EndGameMenuController>();
            EndGame.menu = EndGameMenu;
            EndGameMenu.victoryGroup = Child(end.transform, "VictoryGroup", false);
            EndGameMenu.defeatGroup = Child(end.transform, "DefeatGroup", false);
            EndGameMenu.surrenderGroup = Child(end.transform, "SurrenderGroup", false);
            Child(end.transform, "Buttons");

            Player = new GameObject("Player").AddComponent<Player>();
            Player.transform.position = new Vector3(10f, 5f, 0f);
            Timer = new GameObject("RunTimer").AddComponent<RunTimer>();
            var spawner = new SpawnerSystem { pickupSpawner = new GameObject("PickupSpawner").AddComponent<PickupSpawner>() };
            Run = new RunSystem();

            Pickups = Asset<PickupDb>("PickupDb");
            Pickups.itemPickups = new Il2CppReferenceArray<ItemSo>(Enum.GetValues<ItemSo.ItemBehaviour>().Select(b =>
            {
                var item = Pickup<ItemSo>(b.ToString(), "item_" + b.ToString().ToLowerInvariant());
                item.itemBehaviour = b;
                item.Duration = b == ItemSo.ItemBehaviour.Invulnerability ? 6f : 8f;
                return item;
            }).ToArray());
            Pickups.currencyPickups = new Il2CppReferenceArray<CurrencySo>(new[] { 25, 1, 5 }.Select(amount =>
            {
                var coin = Pickup<CurrencySo>("Pansun " + amount, "pansun_" + amount);
                coin.amount = amount;
                return coin;
            }).ToArray());
            Pickups.experiencePickups = new Il2CppReferenceArray<ExperienceSo>(new[] { 1, 10 }.Select(amount =>
            {
                var xp = Pickup<ExperienceSo>("XP " + amount, "xp_" + amount);
                xp.amount = amount;
                return xp;
            }).ToArray());
            var pings = Asset<PingDb>("PingDb");
            pings.ultimateChargedSprite = Placeholder("ultimate_charged");

            var container = new GameObject("SceneContext").AddComponent<SceneContext>().Container;
            container.BindInstance(new InGameUISystem
            {
                LevelUpMenuController = LevelUp, GlitchMenuController = GlitchController, EndGameMenuController = EndGame
            });
            container.BindInstance(Pickups);
            container.BindInstance(pings);
            container.BindInstance(spawner);
            container.BindInstance(Timer);
            container.BindInstance(Player);
            container.BindInstance(Run);
        }

        public ItemSo Item(ItemSo.ItemBehaviour behaviour) => Pickups.itemPickups.First(i => i.itemBehaviour == behaviour);

        /// <summary>One frame: time moves on, the game's particles and run timer run, then the mods update.</summary>
        public void Frame()
        {
            Time.Step(FrameSeconds);
            foreach (var particles in Object.FindObjectsOfType<ParticleSystem>()) particles.Simulate(Time.unscaledDeltaTime);
            Timer.Tick(Time.deltaTime);
            MelonHost.Update();
            Input.EndFrame();
        }

        public void Wait(float seconds)
        {
            for (int i = Mathf.RoundToInt(seconds / FrameSeconds); i > 0; i--) Frame();
        }

        public void StartRun()
        {
            Timer.Begin();
            Run.StartRun(Asset<StageSo>("Stage"));
        }

        /// <summary>Deals one card per rarity (null for a bonus card) and shows the level-up menu.</summary>
        public void ShowLevelUp(params GearSo.Rarity?[] rarities)
        {
            foreach (var card in Enumerable.Range(0, LevelUp.cards.childCount).Select(LevelUp.cards.GetChild).ToArray())
                Object.Destroy(card.gameObject);
            foreach (var rarity in rarities) DealCard(rarity);
            LevelUp.Show();
        }

        /// <summary>Adds one card to the level-up menu, as the game's deal animation does after Show.</summary>
        public void DealCard(GearSo.Rarity? dealt)
        {
            var card = Child(LevelUp.cards, "Card " + (LevelUp.cards.childCount + 1));
            if (dealt is not GearSo.Rarity rarity)
            {
                card.AddComponent<LevelUpElement>();
                return;
            }
            var gear = card.AddComponent<GearElement>();
            (gear.commonContainer, gear.uncommonContainer, gear.rareContainer, gear.epicContainer) =
                (RarityBackgrounds[0], RarityBackgrounds[1], RarityBackgrounds[2], RarityBackgrounds[3]);
            (gear.commonHoverContainer, gear.uncommonHoverContainer, gear.rareHoverContainer, gear.epicHoverContainer) =
                (RarityHoverBackgrounds[0], RarityHoverBackgrounds[1], RarityHoverBackgrounds[2], RarityHoverBackgrounds[3]);
            gear.elementBackground = Child(card.transform, "Background").AddComponent<Image>();
            gear.elementBackground.sprite = RarityBackgrounds[(int)rarity];
            gear.PerkModel = new PerkModel { PerkSo = Gear, Level = Gear.rarityLevels[(int)rarity] };
        }

        /// <summary>Shows the glitch menu, then puts its cards under newContent as the game does.</summary>
        public void ShowGlitch(int cards)
        {
            GlitchController.Show();
            for (int i = 0; i < cards; i++) Child(Glitch.newContent.transform, "Glitch " + (i + 1)).AddComponent<GlitchElement>();
        }

        public void OpenChest(int maxPansuns)
        {
            var chest = Pickup<ChestSo>("Chest");
            chest.maxPansuns = maxPansuns;
            Chest.Open(chest);
        }

        /// <summary>Closes every reward menu; their particles go with them.</summary>
        public void CloseMenus()
        {
            LevelUp.Hide();
            GlitchController.Hide();
            foreach (var glitch in Enumerable.Range(0, Glitch.newContent.transform.childCount)
                         .Select(Glitch.newContent.transform.GetChild).ToArray())
                Object.Destroy(glitch.gameObject);
            Chest.Close();
            foreach (var particles in Object.FindObjectsOfType<ParticleSystem>(true)) particles.Clear();
        }

        /// <summary>The local player takes an item, for its own duration unless one is given.</summary>
        public void GiveItem(ItemSo.ItemBehaviour behaviour, float? seconds = null)
        {
            var item = Item(behaviour);
            Player.AddItem(item, seconds ?? item.Duration);
        }

        /// <summary>Makes the run a coop one: the local player gets the ID, a remote player the next one.</summary>
        public void JoinCoop(uint localId)
        {
            if (LocalCoop != null) Object.Destroy(LocalCoop);
            if (RemoteCoop != null) Object.Destroy(RemoteCoop.gameObject);
            LocalCoop = Player.gameObject.AddComponent<CoopPlayer>();
            LocalCoop.IsLocalPlayer = true;
            LocalCoop.IngamePlayerID = localId;
            RemoteCoop = new GameObject("RemotePlayer").AddComponent<CoopPlayer>();
            RemoteCoop.IngamePlayerID = localId + 1;
        }

        /// <summary>An item RPC reaches this machine for the player with that ID.</summary>
        public void ReceiveItemRpc(ItemSo.ItemBehaviour behaviour, uint ingamePlayerID) =>
            (LocalCoop ?? throw new InvalidOperationException("not a coop run")).RpcApplyItem(behaviour, ingamePlayerID);

        /// <summary>Presses keys together for one frame.</summary>
        public void PressKeys(params KeyCode[] keys)
        {
            Input.Press(keys);
            Frame();
            Input.ReleaseAll();
        }

        public void EndRun(EndGameMenuController.EndMode mode) => EndGame.Show(mode);
    }
}
