/*
 * Joins the game to MenuFxMod: MelonLoader finds the mod through MelonInfo, and these Harmony
 * postfixes call its static entry points when the game shows a level-up menu, opens a chest, gives
 * the local player an item, receives a coop item RPC or shows the end-of-run screen. The glitch
 * menu and coop items seen active are watched by MenuFxMod itself, each frame.
 */
using HarmonyLib;
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppContent.Scripts.Instances.Entities.Allies.Players;
using Il2CppContent.UI.Menus.Defeat.Scripts;
using Il2CppContent.UI.Menus.LevelUp.Scripts;
using Il2CppContent.UI.Widgets.Chest.Scripts;
using Il2CppMultiplayer.Scripts.Instances;
using MelonLoader;
using SwarmKit.MenuFx;

[assembly: MelonInfo(typeof(MenuFxMod), "SwarmKit.MenuFx", "1.0.0", "SwarmKit")]

namespace SwarmKit.MenuFx;

[HarmonyPatch(typeof(LevelUpMenuController), nameof(LevelUpMenuController.Show))]
internal static class LevelUpShownHook
{
    private static void Postfix(LevelUpMenuController __instance) =>
        MenuFxMod.Opened("niveau", __instance.gameObject, __instance.cards);
}

[HarmonyPatch(typeof(ChestWidget), nameof(ChestWidget.Open))]
internal static class ChestOpenedHook
{
    private static void Postfix(ChestWidget __instance) =>
        MenuFxMod.Opened("coffre", __instance.gameObject, __instance.transform);
}

[HarmonyPatch(typeof(Player), nameof(Player.AddItem))]
internal static class ItemAddedHook
{
    private static void Postfix(ItemSo item, float duration) => MenuFxMod.ItemPicked(item.itemBehaviour, duration);
}

[HarmonyPatch(typeof(CoopPlayer), nameof(CoopPlayer.RpcApplyItem))]
internal static class CoopItemRpcHook
{
    private static void Postfix(ItemSo.ItemBehaviour behaviour, uint ingamePlayerID) =>
        MenuFxMod.ItemPickedCoop(behaviour, ingamePlayerID);
}

[HarmonyPatch(typeof(EndGameMenuController), nameof(EndGameMenuController.Show))]
internal static class EndGameShownHook
{
    private static void Postfix(EndGameMenuController.EndMode mode) => MenuFxMod.GameEnded(mode);
}
