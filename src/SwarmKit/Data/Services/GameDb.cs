/*
 * The game's databases as the mod reads them, and the conversion of the game's arrays to managed
 * lists.
 */
using Il2CppContent.Scripts.Data_Management.Pickups;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SwarmKit.Services;
using UnityEngine;

namespace SwarmKit.Data.Services;

public static class GameDb
{
    /// <summary>The pickup database from the game's container, else any loaded one; null before the game loads it.</summary>
    public static PickupDb? Pickups => Game.Resolve<PickupDb>() ?? Resources.FindObjectsOfTypeAll<PickupDb>().FirstOrDefault();

    /// <summary>The game's array as a managed list; empty for a missing array.</summary>
    public static List<T> ToManaged<T>(this Il2CppReferenceArray<T>? array) where T : Il2CppObjectBase =>
        array == null ? [] : [.. array];
}
