// Stand-in for the game's menus and widgets (Il2CppContent.UI, Il2CppContent.Scripts.Zenject.Systems.UI):
// level-up, glitch and end-game menus with their controllers, card elements and the chest widget.
// The methods marked NoInlining are the ones the mod's Harmony hooks patch.
using System.Runtime.CompilerServices;
using Il2CppContent.Scripts.Data_Management.Perks;
using Il2CppContent.Scripts.Data_Management.Pickups;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppContent.UI.Menus.LevelUp.Scripts
{
    /// <summary>Sits on the level-up menu; the cards container holds the dealt cards.</summary>
    public sealed class LevelUpMenuController : MonoBehaviour
    {
        public Transform cards;
        public bool IsDisplayed => gameObject.activeInHierarchy;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show() => gameObject.SetActive(true);

        public void Hide() => gameObject.SetActive(false);
    }
}

namespace Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements
{
    public class LevelUpElement : MonoBehaviour { }
}

namespace Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.Perks.Gears
{
    /// <summary>A gear card: the game puts the sprite of the perk's rarity on its background.</summary>
    public sealed class GearElement : Il2CppContent.UI.Menus.LevelUp.Scripts.Displayer.Elements.LevelUpElement
    {
        public bool changesBackground = true;
        public Image elementBackground;
        public Sprite commonContainer, commonHoverContainer, uncommonContainer, uncommonHoverContainer;
        public Sprite rareContainer, rareHoverContainer, epicContainer, epicHoverContainer;
        public PerkModel PerkModel;
    }
}

namespace Il2CppContent.UI.Menus.Glitch.Scripts
{
    public sealed class GlitchMenu : MonoBehaviour
    {
        public GameObject newContent;
    }

    /// <summary>Shows the glitch menu; its cards are put under newContent afterwards, outside Show.</summary>
    public sealed class GlitchMenuController : MonoBehaviour
    {
        public bool IsDisplayed => gameObject.activeInHierarchy;
        public void Show() => gameObject.SetActive(true);
        public void Hide() => gameObject.SetActive(false);
    }
}

namespace Il2CppContent.UI.Menus.Glitch.Scripts.Displayer.Elements
{
    public sealed class GlitchElement : MonoBehaviour { }
}

namespace Il2CppContent.UI.Menus.Defeat.Scripts
{
    public sealed class EndGameMenu : MonoBehaviour
    {
        public GameObject victoryGroup, defeatGroup, surrenderGroup;
    }

    public sealed class EndGameMenuController : MonoBehaviour
    {
        public enum EndMode { Victory, Defeat, Surrender }

        public EndGameMenu menu;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(EndMode mode)
        {
            menu.gameObject.SetActive(true);
            menu.victoryGroup.SetActive(mode == EndMode.Victory);
            menu.defeatGroup.SetActive(mode == EndMode.Defeat);
            menu.surrenderGroup.SetActive(mode == EndMode.Surrender);
        }
    }
}

namespace Il2CppContent.UI.Widgets.Chest.Scripts
{
    public sealed class ChestWidget : MonoBehaviour
    {
        public ChestSo ChestSo;
        public bool IsActive => gameObject.activeInHierarchy;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(ChestSo chest)
        {
            ChestSo = chest;
            gameObject.SetActive(true);
        }

        public void Close() => gameObject.SetActive(false);
    }
}

namespace Il2CppContent.Scripts.Zenject.Systems.UI
{
    public sealed class InGameUISystem
    {
        public Il2CppContent.UI.Menus.LevelUp.Scripts.LevelUpMenuController LevelUpMenuController;
        public Il2CppContent.UI.Menus.Glitch.Scripts.GlitchMenuController GlitchMenuController;
        public Il2CppContent.UI.Menus.Defeat.Scripts.EndGameMenuController EndGameMenuController;
    }
}
