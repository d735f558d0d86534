// Stand-in for the Unity engine: GameObject with components, activation and lookup by path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Engine.gameObjects.Add(this);
        }

        // a bare object for Instantiate, which copies the original's transform and components itself
        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            Attach((Transform)Activator.CreateInstance(transformType, true));
            Engine.gameObjects.Add(this);
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        [field: SerializeField]
        public int layer { get; set; }

        [field: SerializeField]
        public bool isStatic { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parentTransform)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            // Activation here only awakes components that were not yet awoken; neither direction
            // sends OnEnable or OnDisable, which Unity sends to enabled behaviours.
            active = value;
            if (value && activeInHierarchy)
            {
                Engine.AwakeHierarchy(this);
            }
        }

        // used by Instantiate: the clone is active as its original, without an Awake before it is complete
        internal void SetActiveQuietly(bool value) => active = value;

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only two required types are read; a third type given to RequireComponent is not
                // added here, unlike Unity, which adds all three.
                foreach (var required in new[] { require.m_Type0, require.m_Type1 })
                {
                    if (required != null && GetComponent(required) == null)
                    {
                        AddComponent(required);
                    }
                }
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                return ReplaceTransform(type);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (!Engine.building && activeInHierarchy)
            {
                Engine.Awake(component);
            }
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Transform t)
            {
                transform = t;
            }
            Engine.Register(component);
        }

        // Unity turns a Transform into a RectTransform when a UI component needs one
        private Transform ReplaceTransform(Type type)
        {
            if (type.IsInstanceOfType(transform))
            {
                return transform;
            }
            var old = transform;
            var replacement = (Transform)Activator.CreateInstance(type, true);
            replacement.gameObject = this;
            replacement.CopyFrom(old);
            replacement.parentTransform = old.parentTransform;
            replacement.children.AddRange(old.children);
            foreach (var child in replacement.children)
            {
                child.parentTransform = replacement;
            }
            if (old.parentTransform != null)
            {
                var siblings = old.parentTransform.children;
                siblings[siblings.IndexOf(old)] = replacement;
            }
            components[components.IndexOf(old)] = replacement;
            transform = replacement;
            old.destroyed = true;
            return replacement;
        }

        public static GameObject Find(string name)
        {
            var path = name.Split('/');
            foreach (var gameObject in Engine.gameObjects.ToArray())
            {
                if (gameObject.destroyed || gameObject.name != path[0] || !gameObject.activeInHierarchy)
                {
                    continue;
                }
                var found = gameObject.transform;
                for (var i = 1; i < path.Length && found != null; i++)
                {
                    found = found.children.FirstOrDefault(c => c.gameObject.name == path[i] && c.gameObject.activeSelf);
                }
                if (found != null)
                {
                    return found.gameObject;
                }
            }
            return null;
        }
    }
}
