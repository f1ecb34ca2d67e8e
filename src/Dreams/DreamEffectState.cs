/*
 * Saves a status effect's simple runtime fields as invariant-culture strings and writes them back
 * later. Capture reads each field into a DreamScalar keyed by declaring type and field name.
 * Restore finds each saved entry by that same key, converts the text back to the field's type and
 * sets it. Both use one cached field list per concrete effect type, and both reject non-finite
 * floats and doubles with a FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;

namespace ElbeTec.Dreams
{
    internal static class DreamEffectState
    {
        /// <summary>
        /// Filled lazily by Fields: one list per concrete effect type, reused by every later
        /// Capture and Restore of that type.
        /// </summary>
        private static readonly Dictionary<Type, List<FieldInfo>> Cached =
            new Dictionary<Type, List<FieldInfo>>();

        internal static List<DreamScalar> Capture(StatusEffect effect)
        {
            List<DreamScalar> scalars = new List<DreamScalar>();
            foreach (FieldInfo field in Fields(effect.GetType()))
            {
                object value = field.GetValue(effect);
                // Checked before saving, so NaN or infinity never reaches the stored data.
                Validate(value);
                scalars.Add(new DreamScalar
                {
                    owner = field.DeclaringType.FullName, name = field.Name,
                    value = Convert.ToString(value, CultureInfo.InvariantCulture)
                });
            }
            return scalars;
        }

        internal static void Restore(StatusEffect effect, List<DreamScalar> data)
        {
            if (data == null)
            {
                throw new FormatException("Missing dream effect runtime fields.");
            }
            foreach (DreamScalar state in data)
            {
                // Matching on owner plus name keeps two same-named fields apart when they are
                // declared at different levels of the hierarchy.
                FieldInfo field = Fields(effect.GetType()).Find(
                    candidate => candidate.DeclaringType.FullName == state.owner &&
                        candidate.Name == state.name);
                if (field == null)
                {
                    // An unknown owner or name stops the restore, but fields already written
                    // earlier in this loop keep their new values.
                    throw new FormatException("Dream effect schema changed: " + state.owner +
                        "." + state.name);
                }
                // Enums go through Enum.Parse, which reads the names Convert.ToString produced in
                // Capture; other types use ChangeType with the same invariant culture.
                object value = field.FieldType.IsEnum
                    ? Enum.Parse(field.FieldType, state.value)
                    : Convert.ChangeType(state.value, field.FieldType, CultureInfo.InvariantCulture);
                Validate(value);
                field.SetValue(effect, value);
            }
        }

        private static void Validate(object value)
        {
            // Floats are checked with DreamPoint.FiniteValue and doubles for NaN and infinity;
            // every other type passes.
            if (value is float number && !DreamPoint.FiniteValue(number) ||
                value is double real && (double.IsNaN(real) || double.IsInfinity(real)))
            {
                throw new FormatException("Nonfinite dream effect field.");
            }
        }

        private static List<FieldInfo> Fields(Type type)
        {
            if (Cached.TryGetValue(type, out List<FieldInfo> result))
            {
                return result;
            }
            result = new List<FieldInfo>();
            // Walks from the concrete type up through its base types and stops at the first one
            // that is no longer a StatusEffect.
            for (Type current = type; current != null && typeof(StatusEffect).IsAssignableFrom(current);
                current = current.BaseType)
            {
                foreach (FieldInfo field in AccessTools.GetDeclaredFields(current))
                {
                    // Only writable instance fields of primitive, enum or string type are kept, so
                    // struct fields such as vectors and readonly fields are never saved.
                    if (!field.IsStatic && !field.IsInitOnly &&
                        (field.FieldType.IsPrimitive || field.FieldType.IsEnum || field.FieldType == typeof(string)))
                    {
                        result.Add(field);
                    }
                }
            }
            Cached[type] = result;
            return result;
        }
    }
}
