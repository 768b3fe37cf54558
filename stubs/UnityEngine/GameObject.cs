// Stand-in for Unity: game objects, their components and hierarchy, with only the members this
// project calls.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_Children = new List<Transform>();

        /// <summary>
        /// This only adds the transform to the new parent's children and never removes it from a
        /// former parent, unlike Unity, which moves it.
        /// </summary>
        public void SetParent(Transform parent)
        {
            parent.m_Children.Add(this);
        }
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_Components.Add(transform);
        }

        public Transform transform { get; }

        /// <summary>
        /// Calls the new component's Awake at once, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_Components.Add(component);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
            {
                awake.Invoke(component, null);
            }
            return component;
        }

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            List<T> found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found) where T : Component
        {
            foreach (Component c in m_Components)
            {
                if (c is T t)
                {
                    found.Add(t);
                }
            }
            foreach (Transform child in transform.m_Children)
            {
                child.gameObject.Collect(found);
            }
        }
    }
}
