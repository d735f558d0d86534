// Stand-in for the Unity engine: Object with Unity's "destroyed is null" rule, Destroy, Instantiate, FindObjectOfType.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;
        internal bool destroyPending;

        public string name
        {
            get => this is Component component ? component.gameObject.objectName : objectName;
            set
            {
                if (this is Component component)
                {
                    component.gameObject.objectName = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public static bool operator ==(Object x, Object y)
        {
            var xNull = IsNull(x);
            var yNull = IsNull(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // as in Unity: a destroyed object equals null
        public override bool Equals(object other) => (other == null || other is Object) && this == other as Object;

        public override int GetHashCode() => base.GetHashCode();

        public static implicit operator bool(Object exists) => !IsNull(exists);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj)
        {
            if (IsNull(obj) || obj.destroyPending)
            {
                return;
            }
            obj.destroyPending = true;
            Engine.pendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyNow(obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays);

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object FindObjectOfType(Type type)
        {
            foreach (var gameObject in Engine.gameObjects.ToArray())
            {
                if (gameObject.destroyed || !gameObject.activeInHierarchy)
                {
                    continue;
                }
                var component = gameObject.components.FirstOrDefault(type.IsInstanceOfType);
                if (component != null)
                {
                    return component;
                }
            }
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            // Sends only Awake; Unity also calls OnEnable on a newly created ScriptableObject, so
            // anything a game sets up in OnEnable does not run here.
            Messages.Send(instance, "Awake");
            return instance;
        }
    }
}
