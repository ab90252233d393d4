// Stand-in for Zenject: a scene's dependency container that the host fills with the game's systems.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    public sealed class DiContainer
    {
        private readonly Dictionary<Type, object> _instances = new();

        public void BindInstance<T>(T instance) => _instances[typeof(T)] = instance;

        public T TryResolve<T>() where T : class =>
            _instances.TryGetValue(typeof(T), out var instance) ? (T)instance : null;
    }

    /// <summary>The container of the loaded scene.</summary>
    public sealed class SceneContext : MonoBehaviour
    {
        public DiContainer Container { get; } = new();
    }
}
