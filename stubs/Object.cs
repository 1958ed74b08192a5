// Stand-in for the engine's base object (UnityEngine.Object): plain code so the game's scripts run here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private string _name = "";
        internal bool _destroyed;
        public HideFlags hideFlags;

        public Object()
        {
            StandIn.s_objects.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            StandIn.s_pendingDestroys.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => StandIn.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object
        {
            return StandIn.Copy(original, null, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return StandIn.Copy(original, parent, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return StandIn.Copy(original, null, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return StandIn.Copy(original, parent, position, rotation);
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            // Only components are searched, so asking for a type that no component has gives null,
            // while Unity looks through loaded objects of any type.
            foreach (var c in StandIn.Live<Component>())
                if (c is T t) return t;
            return null;
        }
    }

    // Marks what the engine's serializer would write; the stand-in's Instantiate copies such fields.
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    /// <summary>
    /// These attributes drop their arguments, while Unity's keep them in fields such as header,
    /// tooltip, min and max.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Method)] public class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Method)] public class HideInCallstackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class CreateAssetMenuAttribute : Attribute { public string fileName; public string menuName; }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type required;
        public RequireComponent(Type requiredComponent) { required = requiredComponent; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new() constraint is not on Unity's CreateInstance&lt;T&gt;, which also has an
        /// overload taking a Type.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var so = new T();
            StandIn.RunMessage(so, "Awake");
            StandIn.RunMessage(so, "OnEnable");
            return so;
        }
    }
}
