// Stand-in for the copy behind Unity's Object.Instantiate (stubs/UnityEngine/Core): Unity's serialization rules, inner references remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly object Skip = new object();

        internal static Object Copy(Object original, Action<Transform> place)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)sourceObject == null)
            {
                var copy = original.ShallowCopy();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = Build(sourceObject, map, pairs);
            root.m_name = sourceObject.m_name + "(Clone)";
            foreach (var pair in pairs)
            {
                CopyFields(pair.Key, pair.Value, map, 0);
                if (pair.Key is Behaviour b) ((Behaviour)pair.Value).m_enabled = b.m_enabled;
            }
            place?.Invoke(root.m_transform);
            Register(root);
            root.Sync();
            return map[original];
        }

        static GameObject Build(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(source.m_name, true) { tag = source.tag, layer = source.layer, m_activeSelf = source.m_activeSelf };
            if (source.m_transform is RectTransform rect)
            {
                var to = (RectTransform)copy.AddComponent(typeof(RectTransform));
                to.anchorMin = rect.anchorMin; to.anchorMax = rect.anchorMax; to.pivot = rect.pivot; to.sizeDelta = rect.sizeDelta;
            }
            var t = copy.m_transform;
            t.localPosition = source.m_transform.localPosition;
            t.localRotation = source.m_transform.localRotation;
            t.localScale = source.m_transform.localScale;
            map[source] = copy;
            map[source.m_transform] = t;
            foreach (var component in source.m_components)
            {
                if (component is Transform) continue;
                var made = (Component)Create(component.GetType());
                made.m_gameObject = copy;
                copy.m_components.Add(made);
                map[component] = made;
                pairs.Add(new KeyValuePair<Component, Component>(component, made));
            }
            foreach (var child in source.m_transform.m_children)
                Build(child.gameObject, map, pairs).m_transform.Attach(t);
            return copy;
        }

        internal static object Create(Type type)
        {
            return type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }

        static void Register(GameObject go)
        {
            go.m_asset = false;
            Engine.s_objects.Add(go);
            foreach (var child in go.m_transform.m_children) Register(child.gameObject);
        }

        static bool IsEngineType(Type type) { return type.Namespace != null && type.Namespace.StartsWith("UnityEngine"); }

        // Unity serializes public fields and [SerializeField] ones; for the stand-in's own engine types every field is state to keep.
        static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            for (var type = source.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                bool engine = IsEngineType(type);
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (!engine && (field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField), true)))) continue;
                    var value = CopyValue(field.GetValue(source), field.FieldType, map, depth);
                    if (value != Skip) field.SetValue(target, value);
                }
            }
        }

        static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the copy, whereas Unity's serializer gives a null field
            // of a serializable class, list or array a fresh empty value.
            if (value == null) return null;
            if (value is Object unityObject) return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)) return value;
            if (depth > 10 || typeof(Delegate).IsAssignableFrom(type)) return Skip;
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                if (type.IsArray && type.GetArrayRank() != 1) return Skip;
                var items = new List<object>();
                foreach (var item in (IEnumerable)value)
                {
                    var copied = CopyValue(item, elementType, map, depth + 1);
                    if (copied == Skip) return Skip;
                    items.Add(copied);
                }
                IList result = type.IsArray ? Array.CreateInstance(elementType, items.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Count; i++)
                    if (type.IsArray) result[i] = items[i]; else result.Add(items[i]);
                return result;
            }
            if (type.IsAbstract || type.IsInterface || !(IsEngineType(type) || (type.IsSerializable && !(type.Namespace ?? "").StartsWith("System")))) return Skip;
            if (type.IsValueType && IsEngineType(type)) return value;
            var copy = Create(value.GetType());
            CopyFields(value, copy, map, depth + 1);
            return copy;
        }
    }
}
