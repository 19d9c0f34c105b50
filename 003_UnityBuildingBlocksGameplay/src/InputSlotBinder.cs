/*
 * Finds every InputSlot-typed instance field in a processor's class hierarchy by reflection,
 * caches the list per type, and writes each field back with a resolved button index. Later reads
 * then need no name lookup. BindToSource is the entry point for a command source: a source
 * exposing IMoveCommandLayout, or a null one, is passed to Bind, which resolves each non-blank
 * slot name through FindButton. Any other source has every slot set to -1. Both paths count named
 * slots left unbound and log warnings for them. The cache and scratch list are static and shared
 * by all calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.BuildingBlocks.Gameplay
{
    /// <summary>
    /// Binds a processor's <see cref="InputSlot"/> fields from an
    /// <see cref="IMoveCommandLayout"/>, so the per-tick read is a plain index with no
    /// named lookup.
    /// </summary>
    /// <remarks>
    /// Fields are discovered by reflection so any processor (built-in or third-party)
    /// that declares one or more <see cref="InputSlot"/> fields is bound automatically.
    /// The field metadata is cached per type.
    /// </remarks>
    public static class InputSlotBinder
    {
        /// <summary>
        /// Maps a processor type to its InputSlot fields, base-class fields included. SlotFields
        /// fills it lazily and nothing removes entries.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> s_SlotFields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Reused buffer for SlotFields: cleared before each scan and copied out with ToArray, so
        /// its contents never escape.
        /// </summary>
        static readonly List<FieldInfo> s_Scratch = new List<FieldInfo>();

        /// <summary>
        /// Returns the public/private instance fields of type <see cref="InputSlot"/> on
        /// <paramref name="type"/> and its bases, cached per type.
        /// </summary>
        public static FieldInfo[] SlotFields(Type type)
        {
            // A null type returns an empty array without caching, since a null dictionary key
            // would throw.
            if (type == null)
            {
                return Array.Empty<FieldInfo>();
            }

            if (s_SlotFields.TryGetValue(type, out var cached))
            {
                return cached;
            }

            s_Scratch.Clear();
            // Walks from the concrete type up to, but not including, object. Each level is queried
            // with DeclaredOnly because GetFields does not return private fields of base classes;
            // this also keeps inherited non-private fields from being collected twice.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly);
                for (int i = 0; i < fields.Length; i++)
                {
                    // Exact type match only: a field of any other type that merely holds or
                    // derives from InputSlot is not collected.
                    if (fields[i].FieldType == typeof(InputSlot))
                    {
                        s_Scratch.Add(fields[i]);
                    }
                }
            }

            // Types with no slots get the shared empty array rather than a new allocation.
            var result = s_Scratch.Count == 0 ? Array.Empty<FieldInfo>() : s_Scratch.ToArray();
            s_SlotFields[type] = result;
            return result;
        }

        /// <summary>
        /// Binds every <see cref="InputSlot"/> field on <paramref name="processor"/> from
        /// the source's button layout. Buttons bind by name; a button name not found on the
        /// layout stays unbound (index -1) and is reported through <paramref name="context"/>
        /// so the misconfiguration is not silent. A source that does not implement
        /// <see cref="IMoveCommandLayout"/> leaves every slot unbound.
        /// </summary>
        /// <returns>The number of named buttons that could not bind, for callers that care.</returns>
        public static int BindToSource(object processor, IMoveCommandSource source, UnityEngine.Object context = null)
        {
            // A null processor has nothing to bind and reports zero missing.
            if (processor == null)
            {
                return 0;
            }

            var layout = source as IMoveCommandLayout;
            // A null source reaches Bind with a null layout, which unbinds every slot without
            // counting or logging. Only a non-null source lacking the layout takes the path below.
            if (layout != null || source == null)
            {
                return Bind(processor, layout, context);
            }

            // The source exposes no button layout: every slot is left unbound and the named
            // ones are reported.
            var slots = SlotFields(processor.GetType());
            if (slots.Length == 0)
            {
                return 0;
            }

            int missing = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                // Only slots with a non-blank name count as missing; unnamed slots are reset too
                // but are not a misconfiguration.
                var slot = (InputSlot)slots[i].GetValue(processor);
                if (!string.IsNullOrWhiteSpace(slot.Name))
                {
                    missing++;
                }

                // The result of Bound(-1) is written back through reflection so the processor's
                // field holds the unbound slot.
                slots[i].SetValue(processor, slot.Bound(-1));
            }

            // A single warning covers all named slots, instead of one per slot as in Bind.
            if (missing > 0)
            {
                UnityEngine.Debug.LogWarning($"{(context != null ? context.name + ": " : string.Empty)}" +
                    $"{processor.GetType().Name} reads named buttons, but the command source " +
                    $"({source.GetType().Name}) does not implement {nameof(IMoveCommandLayout)}, so no " +
                    $"named input can bind. Implement {nameof(IMoveCommandLayout)} on the source " +
                    "(Player Input Source does).", context);
            }

            return missing;
        }

        /// <inheritdoc cref="BindToSource"/>
        /// <returns>The number of named buttons that could not bind.</returns>
        public static int Bind(object processor, IMoveCommandLayout layout, UnityEngine.Object context = null)
        {
            if (processor == null)
            {
                return 0;
            }

            var slots = SlotFields(processor.GetType());
            int missing = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                var slot = (InputSlot)slots[i].GetValue(processor);

                int index = -1;
                // A null layout or a blank name leaves the index at -1 without counting it as
                // missing.
                if (layout != null && !string.IsNullOrWhiteSpace(slot.Name))
                {
                    index = layout.FindButton(slot.Name);
                    // A -1 from FindButton marks a name the layout lacks; each such slot logs its
                    // own warning.
                    if (index == -1)
                    {
                        missing++;
                        UnityEngine.Debug.LogWarning($"{(context != null ? context.name + ": " : string.Empty)}" +
                            $"{processor.GetType().Name} reads the button '{slot.Name}', but the command " +
                            "source has no custom button called that. Add a row of that name under " +
                            "Player Input Source ▸ Custom Buttons.", context);
                    }
                }

                // Every slot is rewritten, so on a rebind a slot whose name the new layout lacks
                // drops its old index.
                slots[i].SetValue(processor, slot.Bound(index));
            }

            return missing;
        }
    }
}
