/*
 * Wraps HarmonyLib AccessTools lookups of types, fields, constructors, methods and property
 * getters so that each one returns null on a miss and records the first required miss in the
 * static Missing string. A caller calls Begin, makes a batch of lookups, then checks Missing once.
 * Because Missing is shared static state, one batch must not interleave with another. Typed field
 * refs and delegates are built only when the member's shape matches the requested type.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace LanlaNia.PovSkills
{
    // These reach Path of Valheim members that ship without xmldoc or move between releases.
    // Every lookup comes back null on a miss and names the first required miss in Missing,
    // so the caller can detach that surface instead of touching a member it did not find.

    internal static class Reflect
    {
        /// <summary>
        /// Holds the first required miss since Begin, made of a side label, the type name with
        /// nested '+' shown as '.', and the member name; later misses leave it unchanged. A member
        /// Id on a nested type Outer+Cell in the PathOfValheiman assembly gives "PoV
        /// Ns.Outer.Cell.Id".
        /// </summary>
        internal static string Missing { get; private set; }

        internal static void Begin() => Missing = null;

        private static string Side(Type t)
        {
            var asm = t.Assembly.GetName().Name;
            // Gives "PoV" for the PathOfValheiman assembly, "TalmeVik" for any assembly whose name
            // starts with that text (ordinal, so case-sensitive), and "game" for everything else.
            return asm == "PathOfValheiman" ? "PoV" : asm.StartsWith("TalmeVik", StringComparison.Ordinal) ? "TalmeVik" : "game";
        }

        private static void Miss(Type t, string name, bool need)
        {
            if (need && Missing == null)
                Missing = Side(t) + " " + t.FullName.Replace('+', '.') + "." + name;
        }

        internal static Type Type(string fullName, bool need = true)
        {
            var type = AccessTools.TypeByName(fullName);
            // Reported as "type " plus the searched name, because there is no Type to build a side
            // label from.
            if (type == null && need && Missing == null)
                Missing = "type " + fullName;

            return type;
        }

        internal static Type Inner(Type outer, string name, bool need = true)
        {
            // A null outer returns null and records nothing.
            var inner = outer == null ? null : AccessTools.Inner(outer, name);
            if (inner == null && outer != null)
                Miss(outer, name, need);

            return inner;
        }

        internal static FieldInfo Info(Type type, string name, bool need = true)
        {
            var field = AccessTools.Field(type, name);
            if (field == null)
                Miss(type, name, need);

            return field;
        }

        internal static AccessTools.FieldRef<T> Static<T>(Type type, string name, bool need = true)
        {
            var field = AccessTools.Field(type, name);
            // Requires a static field of exactly T. A field of a base or derived type counts as a
            // miss, as does an instance field with the same name.
            if (field != null && field.IsStatic && field.FieldType == typeof(T))
                return AccessTools.StaticFieldRefAccess<T>(field);

            Miss(type, name, need);
            return null;
        }

        internal static AccessTools.FieldRef<TOwner, T> Field<TOwner, T>(string name, bool need = true) where TOwner : class
        {
            var field = AccessTools.Field(typeof(TOwner), name);
            // Same exact-type rule as Static, but the field must be an instance field.
            if (field != null && !field.IsStatic && field.FieldType == typeof(T))
                return AccessTools.FieldRefAccess<TOwner, T>(field);

            Miss(typeof(TOwner), name, need);
            return null;
        }

        /// <summary>Untyped owner, for reaching a member of a type whose shape we only locate at runtime.</summary>
        internal static AccessTools.FieldRef<object, T> Field<T>(Type owner, string name, bool need = true)
        {
            // A null owner returns null and records nothing.
            if (owner == null)
                return null;

            var field = AccessTools.Field(owner, name);
            // Value-type fields must be exactly T. Reference-type fields may be any type
            // assignable to T, so a field typed Text can be read with T = Component.
            if (field != null && !field.IsStatic && (field.FieldType == typeof(T) || !field.FieldType.IsValueType && typeof(T).IsAssignableFrom(field.FieldType)))
            {
                // Building the ref can still throw for a field that passed the checks. That case
                // is recorded with " (access)" so it can be told apart from a field that was not
                // found.
                try { return AccessTools.FieldRefAccess<object, T>(field); }
                catch (Exception) { Miss(owner, name + " (access)", need); return null; }
            }

            Miss(owner, name, need);
            return null;
        }

        internal static ConstructorInfo Ctor(Type type, Type[] args)
        {
            var ctor = AccessTools.Constructor(type, args);
            if (ctor == null)
                Miss(type, "constructor", need: true);

            return ctor;
        }

        internal static MethodInfo Method(Type type, string name, Type[] args = null, bool need = true)
        {
            MethodInfo method = null;

            // An ambiguous overload match, which can happen when args is null, is treated as a
            // miss so the exception does not escape.
            try { method = AccessTools.Method(type, name, args); }
            catch (AmbiguousMatchException) { }

            if (method == null)
                Miss(type, name, need);

            return method;
        }

        internal static MethodInfo Getter(Type type, string name, bool need = true)
        {
            var getter = AccessTools.PropertyGetter(type, name);
            if (getter == null)
                Miss(type, name, need);

            return getter;
        }

        internal static T Call<T>(Type type, string name, Type[] args = null, bool need = true) where T : Delegate
            => Call<T>(Method(type, name, args, need), need);

        internal static T Call<T>(MethodInfo method, bool need = true) where T : Delegate
        {
            // Returns null without recording anything, so a miss the first overload already
            // recorded through Method is not counted twice.
            if (method == null)
                return null;

            var owner = method.DeclaringType;
            var name = method.Name;

            // A method whose signature does not fit T fails here and is recorded with "
            // (signature)".
            try { return AccessTools.MethodDelegate<T>(method); }
            catch (Exception) { Miss(owner, name + " (signature)", need); return null; }
        }
    }
}
