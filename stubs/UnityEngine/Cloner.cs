// Stand-in for the Unity engine: Instantiate's copy of a prefab, as Unity's serializer would make it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is ScriptableObject)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                (original as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                CopyFields(original, copy, new Dictionary<Object, Object>(), 0);
                (copy as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                Messages.Send(copy, "Awake");
                return copy;
            }
            var root = original is Component component ? component.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clone = CreateShell(root, map);
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Transform transform)
                {
                    ((Transform)pair.Value).CopyFrom(transform);
                }
                else if (pair.Key is Component)
                {
                    (pair.Key as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                    CopyFields(pair.Key, pair.Value, map, 0);
                    (pair.Value as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                }
            }
            if (parent != null)
            {
                var worldPosition = root.transform.position;
                var worldRotation = root.transform.rotation;
                clone.transform.Reparent(parent, false);
                if (worldPositionStays)
                {
                    clone.transform.position = worldPosition;
                    clone.transform.rotation = worldRotation;
                }
            }
            else
            {
                clone.transform.localPosition = root.transform.position;
                clone.transform.rotation = root.transform.rotation;
            }
            if (clone.activeInHierarchy)
            {
                Engine.AwakeHierarchy(clone);
            }
            return map[original];
        }

        // the clone's objects and components, created in the original's order; fields are copied afterwards
        private static GameObject CreateShell(GameObject original, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(original.name + (map.Count == 0 ? "(Clone)" : ""), original.transform.GetType());
            clone.SetActiveQuietly(original.activeSelf);
            clone.layer = original.layer;
            clone.isStatic = original.isStatic;
            map[original] = clone;
            map[original.transform] = clone.transform;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (var child in original.transform.children)
            {
                var childClone = CreateShell(child.gameObject, map);
                childClone.transform.parentTransform = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }
            return clone;
        }

        // Unity's serialized fields: public or [SerializeField], not [NonSerialized], not readonly, of a serializable type
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            for (var type = source.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false)) ||
                        !IsSerializable(field.FieldType))
                    {
                        continue;
                    }
                    field.SetValue(target, CopyValue(field.GetValue(source), map, depth));
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (type.IsArray)
            {
                return type.GetArrayRank() == 1 && IsSerializableElement(type.GetElementType());
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableElement(type.GetGenericArguments()[0]);
            }
            return IsSerializableElement(type);
        }

        private static bool IsSerializableElement(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
            {
                return true;
            }
            if (type.IsValueType)
            {
                return type.IsDefined(typeof(SerializableAttribute), false) && !type.IsGenericType;
            }
            return type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract && !typeof(Delegate).IsAssignableFrom(type) &&
                   (type.Namespace == null || !type.Namespace.StartsWith("System"));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                // A null field stays null in this stub's copy, whereas Unity's serializer gives
                // null arrays, lists and serializable class fields new empty instances in the
                // copy.
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out var clone) ? clone : obj;
                case string _:
                    return value;
                // The copy is an empty event of the same type, so listeners set in the inspector
                // are lost as well, unlike Unity, which copies those persistent listeners to the
                // instance.
                case Events.UnityEventBase _:
                    // listeners added in code (AddListener) are not serialized: the copy has none
                    return Activator.CreateInstance(value.GetType(), true);
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    }
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                    {
                        listCopy.Add(CopyValue(item, map, depth));
                    }
                    return listCopy;
            }
            var type = value.GetType();
            if (type.IsValueType)
            {
                return value;
            }
            if (depth >= MaxDepth)
            {
                return null;
            }
            var copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
    }
}
