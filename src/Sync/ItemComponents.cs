using System;
using System.Collections.Generic;
using System.Reflection;

namespace SailwindCoop.Sync
{
    /// <summary>
    /// Reads and writes the game's private fields by name, on an object's own type or the types it
    /// derives from; the fields are looked up once per type and name.
    /// </summary>
    internal static class ItemComponents
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), FieldInfo> Fields = new Dictionary<(Type, string), FieldInfo>();

        /// <summary>The field's value as a T; default when the object is null, has no such field or holds no T.</summary>
        internal static T Read<T>(object owner, string field)
        {
            FieldInfo info = owner != null ? Find(owner.GetType(), field) : null;
            return info != null && info.GetValue(owner) is T value ? value : default;
        }

        /// <summary>Sets the field; false when the object is null or has no such field.</summary>
        internal static bool Set(object owner, string field, object value)
        {
            FieldInfo info = owner != null ? Find(owner.GetType(), field) : null;
            if (info == null) return false;
            info.SetValue(owner, value);
            return true;
        }

        /// <summary>The item lies on a stove, cooking: its cookable part sits on a stove's cook trigger.</summary>
        internal static bool InStove(ShipItem item)
        {
            CookableFood food = item != null ? item.GetComponent<CookableFood>() : null;
            return food != null && food.GetCurrentCookTrigger() != null;
        }

        private static FieldInfo Find(Type type, string field)
        {
            if (Fields.TryGetValue((type, field), out FieldInfo cached)) return cached;
            FieldInfo found = null;
            for (Type t = type; t != null && found == null; t = t.BaseType) found = t.GetField(field, AnyInstance);
            return Fields[(type, field)] = found;
        }
    }
}
