// Stand-in for the game's data assets (Il2CppContent.Scripts.Data_Management): pickups, chests,
// gear perks and their rarities, pings and stages, with the fields the mod reads.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppContent.Scripts.Data_Management.Pickups
{
    public class PickupSo : ScriptableObject
    {
        public string pickupName;
        public Sprite sprite;
    }

    public sealed class ItemSo : PickupSo
    {
        public enum ItemBehaviour { Invulnerability, Velocity, Freeze, Burn, Poison, AllTech, Magnet }

        public ItemBehaviour itemBehaviour;
        public float Duration;
    }

    public sealed class CurrencySo : PickupSo
    {
        public int amount;
    }

    public sealed class ExperienceSo : PickupSo
    {
        public int amount;
    }

    public sealed class ChestSo : PickupSo
    {
        public int maxPansuns;
    }

    public sealed class PickupDb : ScriptableObject
    {
        public Il2CppReferenceArray<ItemSo> itemPickups;
        public Il2CppReferenceArray<CurrencySo> currencyPickups;
        public Il2CppReferenceArray<ExperienceSo> experiencePickups;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Perks
{
    public class PerkSo : ScriptableObject { }

    public sealed class PerkModel
    {
        public PerkSo PerkSo;
        public int Level;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Perks.Gears
{
    public sealed class GearSo : Il2CppContent.Scripts.Data_Management.Perks.PerkSo
    {
        public enum Rarity { Common, Uncommon, Rare, Epic }

        /// <summary>Perk level from which each rarity starts, Common first.</summary>
        public int[] rarityLevels = { 1, 3, 5, 7 };

        public Rarity GetRarity(int level)
        {
            var rarity = Rarity.Common;
            for (int i = 0; i < rarityLevels.Length; i++)
                if (level >= rarityLevels[i]) rarity = (Rarity)i;
            return rarity;
        }

        public static Color GetRarityColor(Rarity rarity, bool hover) => rarity switch
        {
            Rarity.Common => new Color(0.78f, 0.8f, 0.82f),
            Rarity.Uncommon => new Color(0.3f, 0.85f, 0.4f),
            Rarity.Rare => new Color(0.25f, 0.55f, 1f),
            Rarity.Epic => new Color(0.72f, 0.3f, 0.95f),
            _ => throw new ArgumentOutOfRangeException(nameof(rarity))
        };
    }
}

namespace Il2CppContent.Scripts.Data_Management.Pings
{
    public sealed class PingDb : ScriptableObject
    {
        public Sprite ultimateChargedSprite;
    }
}

namespace Il2CppContent.Scripts.Data_Management.Stages
{
    public sealed class StageSo : ScriptableObject { }
}
