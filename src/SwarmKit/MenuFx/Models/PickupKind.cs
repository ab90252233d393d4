namespace SwarmKit.MenuFx.Models;

/// <summary>The items that get a screen effect when picked up.</summary>
public enum PickupKind { Invulnerability, Velocity, Freeze, Burn, Poison, AllTech }
