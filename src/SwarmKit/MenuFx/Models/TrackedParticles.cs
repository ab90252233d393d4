using UnityEngine;

namespace SwarmKit.MenuFx.Models;

/// <summary>A reward menu's particle system and its particle count on the previous frame.</summary>
public sealed class TrackedParticles(ParticleSystem system, int last)
{
    public ParticleSystem System { get; } = system;
    public int Last { get; set; } = last;
}
