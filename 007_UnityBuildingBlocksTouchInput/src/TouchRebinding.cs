/*
 * Lets a player's choice of rig control per action be made, undone, persisted and restored, each
 * call answering with a TouchRebindResult of problems instead of throwing. Rebind and Reset edit
 * Input System binding overrides on the asset's rig bindings. Map and Unmap add and erase extra
 * runtime bindings, each recorded by binding id in the static s_Mappings ledger. Export folds that
 * asset's ledger entries into the override JSON, and Apply replays them before loading the
 * overrides whose ids the asset carries. Save and Load wrap these with file I/O, and every result
 * goes through Finish, which logs problems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace Unity.BuildingBlocks.TouchInput
{
    /// <summary>
    /// The player-rebinds seam for the Touch Rig: rebind an <see cref="InputAction"/> onto another
    /// <c>&lt;TouchRig&gt;</c> control, give an action a runtime mapping onto one, save a player's picks, and put
    /// them back.
    /// <para>
    /// <b>A rebind is a binding override on the <em>action</em></b> — <see cref="InputActionRebindingExtensions"/>:
    /// the action's <c>&lt;TouchRig&gt;/…</c> binding (its only one, or the one named) is pointed at
    /// <c>&lt;TouchRig&gt;/&lt;control id&gt;</c>, and an override that arrives back at the asset's own path is
    /// removed instead.
    /// </para>
    /// <para>
    /// <b>Save is the asset's override set as string</b> — <c>SaveBindingOverridesAsJson()</c>, with the
    /// runtime mappings of <see cref="Map"/> folded in by <see cref="Export"/>. <see cref="Apply"/> puts both
    /// back: the mappings are reconciled to the saved set, and an override for a binding the asset no longer
    /// carries is skipped and named in the result's Problems. Load them back with <see cref="Apply"/> or
    /// <see cref="Load"/>.
    /// </para>
    /// <para>
    /// <b>Reset</b> removes every override on the action that lands on or comes from a <c>&lt;TouchRig&gt;</c>
    /// path, and the action runs the asset's own bindings again.
    /// </para>
    /// <para>
    /// <b><see cref="Map"/></b> gives an action a <i>runtime binding</i>
    /// (<c>InputActionSetupExtensions.AddBinding</c>) on a rig control, under the rig's binding group when the
    /// asset names one. <b><see cref="Unmap"/></b> removes <i>runtime</i> mappings only.
    /// </para>
    /// <para>
    /// Every entry point answers with its <b>problems</b> rather than throwing — nothing to bind to, an
    /// incoherent control id, a value type the action does not accept, an override the asset does not carry.
    /// </para>
    /// </summary>
    public static class TouchRebinding
    {
        /// <summary>The folder, under the persistent-data folder, that <see cref="DefaultPath"/> writes its file into.</summary>
        public const string FolderName = "TouchRebinding";

        /// <summary>
        /// Rebind <paramref name="action"/> onto the rig control named by <paramref name="controlId"/> —
        /// the value-add operation: the authored logic, pointed at another control.
        /// </summary>
        public static TouchRebindResult Rebind(InputAction action, string controlId)
        {
            // A null from-id means the action must have exactly one rig binding, and that one is
            // the one moved.
            return RebindWhere(action, null, controlId);
        }

        /// <summary>
        /// Move the binding now on <paramref name="fromControlId"/> to <paramref name="toControlId"/> — the
        /// form for an action with more than one rig binding.
        /// </summary>
        public static TouchRebindResult Rebind(InputAction action, string fromControlId, string toControlId)
        {
            // Checked here because RebindWhere reads a null from-id as "the only rig binding". An
            // id that yields no control name would otherwise pass as a non-null name that never
            // matches, and be reported as a missing binding rather than a bad id.
            if (string.IsNullOrEmpty(TouchRigLayout.ControlName(fromControlId)))
                return Finish(action, false, 0, Problems($"\"{fromControlId}\" is not a control id."));

            return RebindWhere(action, fromControlId, toControlId);
        }

        /// <summary>Put every shipped binding on <paramref name="action"/> back to the asset's own path.</summary>
        /// <returns><see cref="TouchRebindResult.Changed"/> — the overrides removed; <b>0</b> when there were none.</returns>
        public static TouchRebindResult Reset(InputAction action)
        {
            if (action == null) return Finish(null, false, 0, Problems("No action to reset."));

            // Only the rig's overrides go: a rebind onto a rig control path, or one written over the rig's own path.
            int removed = 0;
            var bindings = action.bindings;
            // Bindings are visited by index and none is removed, because removing an override
            // leaves the binding itself in place, so the indices stay valid through the loop.
            for (int i = 0; i < bindings.Count; i++)
            {
                var binding = bindings[i];
                if (!binding.hasOverrides) continue;
                // path is the asset's authored path and overridePath the player's, and either one
                // on the rig qualifies. So an override from a rig path onto another device goes
                // too, while overrides on non-rig bindings are left alone.
                if (!IsTouchPath(binding.path) && !IsTouchPath(binding.overridePath)) continue;

                action.RemoveBindingOverride(i);
                removed++;
            }

            // Succeeds even when nothing was removed; Changed is the count, e.g. 0 when no
            // override touched a rig path.
            return Finish(action, true, removed, null);
        }

        /// <summary>Every rebinding the player has made on <paramref name="asset"/>, as string.</summary>
        /// <returns>JSON in the <see cref="InputActionRebindingExtensions.SaveBindingOverridesAsJson"/> shape; <c>""</c> for no asset.</returns>
        public static string Export(InputActionAsset asset)
        {
            // No asset gives empty text, which Apply treats as "clear every override and runtime
            // mapping".
            if (asset == null) return "";

            // The runtime mappings ride the same text, so a file written here carries them however it came to be written.
            string json = InputActionRebindingExtensions.SaveBindingOverridesAsJson(asset);
            // MappingEntriesOf prunes the ledger first, so only mappings whose binding still
            // exists are written.
            var wanted = MappingEntriesOf(asset);
            // With no runtime mappings, the Input System's text goes out untouched, so such a file
            // is exactly SaveBindingOverridesAsJson's output.
            if (wanted.Count == 0) return json;

            // When the library wrote no text, a fresh list is built, so the mappings still have a
            // carrier and the bindings key Apply requires is present, as an empty list.
            OverrideList list = string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<OverrideList>(json);
            if (list == null) list = new OverrideList();
            if (list.bindings == null) list.bindings = new List<OverrideEntry>();
            // Re-serialising through OverrideList keeps each override in OverrideEntry's fields
            // and adds a touchMappings array beside bindings.
            list.touchMappings = wanted;
            return JsonUtility.ToJson(list);
        }

        /// <summary>Put <paramref name="json"/>'s overrides onto <paramref name="asset"/>'s actions, replacing the set it has.</summary>
        /// <remarks>
        /// Empty <paramref name="json"/> clears the set. <i>Reconciled</i>: an override that does not match a
        /// binding the asset carries is skipped with a problem, never a throw.
        /// </remarks>
        public static TouchRebindResult Apply(InputActionAsset asset, string json)
        {
            if (asset == null) return Finish(null, false, 0, Problems("No action asset to apply binding overrides to."));

            // Blank text means no saved choices: every override is removed, and ReplayMappings
            // with a null set erases all of this asset's runtime mappings; Changed is that erased
            // count.
            if (string.IsNullOrWhiteSpace(json))
            {
                asset.RemoveAllBindingOverrides();
                return Finish(null, true, ReplayMappings(asset, null, null), null);
            }

            OverrideList list;
            // A parse failure becomes null, which the check below turns into a refusal.
            try { list = JsonUtility.FromJson<OverrideList>(json); }
            catch (Exception) { list = null; }

            // `FromJson` maps an empty or foreign object to a default list rather than returning null, so validity
            // is the list AND its own key: SaveBindingOverridesAsJson always writes "bindings", so a file without
            // it is not binding-override JSON and is refused whole, with the asset untouched.
            if (list == null || list.bindings == null || json.IndexOf("\"bindings\"", StringComparison.Ordinal) < 0)
                return Finish(null, false, 0, Problems($"The text is not binding-override JSON (the shape " +
                    $"SaveBindingOverridesAsJson writes); '{asset.name}' was not changed."));

            // The list is created on the first problem only, so a clean apply hands Finish null.
            List<string> problems = null;
            Action<string> skipped = msg => (problems ?? (problems = new List<string>())).Add(msg);
            // Mappings are replayed before the id set below is built, so runtime bindings restored
            // under their saved ids count as bindings the asset carries, and overrides saved on
            // them are kept.
            int replayed = ReplayMappings(asset, list.touchMappings, skipped);

            // Reconcile here so a skipped override is a named problem, not a silent drop.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids compare as text, case-insensitively, against the ids written in the saved
            // entries.
            foreach (var binding in asset.bindings) ids.Add(binding.id.ToString());
            var dropped = new StringBuilder();
            // Only entries whose id the asset carries go on. For example, of three saved overrides
            // where one targets a binding the asset lacks, two are kept and the third is named in
            // a single problem.
            var kept = new OverrideList { bindings = new List<OverrideEntry>(list.bindings.Count) };
            foreach (var entry in list.bindings)
            {
                if (entry != null && !string.IsNullOrEmpty(entry.id) && ids.Contains(entry.id))
                {
                    kept.bindings.Add(entry);
                    continue;
                }
                // A skipped entry is named by its action, falling back to its id; a null entry
                // shows as (empty).
                string name = entry == null ? "(empty)" : (string.IsNullOrEmpty(entry.action) ? entry.id : entry.action);
                dropped.Append(dropped.Length == 0 ? name : ", " + name);
            }
            if (dropped.Length > 0)
                (problems ?? (problems = new List<string>())).Add(
                    $"'{asset.name}' has no binding for the saved override(s) of {dropped}; skipped.");

            // The second argument removes the existing overrides first, so the asset ends with
            // exactly the kept set; empty text is passed when nothing is kept.
            try { asset.LoadBindingOverridesFromJson(kept.bindings.Count > 0 ? JsonUtility.ToJson(kept) : "", true); }
            catch (Exception exception)
            {
                return Finish(null, false, 0, Problems($"The Input System refused the overrides: {exception.Message}"));
            }

            // Changed adds the kept overrides to ReplayMappings' count of erased plus added
            // mappings, e.g. 2 kept and 1 mapping re-added gives 3.
            return Finish(null, true, kept.bindings.Count + replayed, problems);
        }

        /// <summary>Where <see cref="Save"/>/<see cref="Load"/> use when given no path: one file per asset, by the asset's name.</summary>
        /// <returns>Under <see cref="Application.persistentDataPath"/>.</returns>
        public static string DefaultPath(InputActionAsset asset)
        {
            // An unnamed or missing asset falls back to the stem Actions.
            string stem = asset != null && !string.IsNullOrEmpty(asset.name) ? asset.name : "Actions";
            // For example, an asset named Menu/Game writes Menu_Game.json inside the
            // TouchRebinding folder of the persistent-data folder.
            return Path.Combine(Application.persistentDataPath, FolderName, SafeFileName(stem) + ".json");
        }

        /// <summary>Write <paramref name="asset"/>'s rebindings to <see cref="DefaultPath"/>.</summary>
        public static bool Save(InputActionAsset asset)
        {
            // A null asset returns false here without the warning the two-argument form would log.
            return asset != null && Save(asset, DefaultPath(asset));
        }

        /// <summary>Write <paramref name="asset"/>'s rebindings to <paramref name="path"/> (a missing directory made), with problems, never exceptions.</summary>
        public static bool Save(InputActionAsset asset, string path)
        {
            if (asset == null || string.IsNullOrEmpty(path))
            {
                Debug.LogWarning($"{nameof(TouchRebinding)}.{nameof(Save)}: needs an action asset and a file path.");
                return false;
            }

            // Any failure from directory creation or the write, such as a bad path or denied
            // access, becomes a logged warning and false.
            try
            {
                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the working directory.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(path, Export(asset));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"{nameof(TouchRebinding)}.{nameof(Save)}: could not write '{path}': {exception.Message}", asset);
                return false;
            }

            return true;
        }

        /// <summary>Re-apply <paramref name="asset"/>'s rebindings from <see cref="DefaultPath"/>; problems, never throws, when there is no file.</summary>
        public static TouchRebindResult Load(InputActionAsset asset)
        {
            // A null asset yields a null path, but the two-argument form refuses the null asset
            // before it looks at the path.
            return Load(asset, asset != null ? DefaultPath(asset) : null);
        }

        /// <summary>Re-apply the rebindings saved at <paramref name="path"/> onto <paramref name="asset"/> (see <see cref="Apply"/>).</summary>
        public static TouchRebindResult Load(InputActionAsset asset, string path)
        {
            if (asset == null) return Finish(null, false, 0, Problems("No action asset to load binding overrides into."));

            string json;
            try
            {
                // A missing file is a problem, not a clear: unlike empty text given to Apply, it
                // leaves the asset untouched.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return Finish(null, false, 0, Problems($"No saved binding overrides at '{path}'."));
                json = File.ReadAllText(path);
            }
            catch (Exception exception)
            {
                return Finish(null, false, 0, Problems($"Could not read '{path}': {exception.Message}"));
            }

            return Apply(asset, json);
        }

        /// <summary>
        /// Give <paramref name="action"/> a <i>runtime</i> binding on the rig control named by
        /// <paramref name="controlId"/>.
        /// </summary>
        /// <returns>
        /// Success with <see cref="TouchRebindResult.Changed"/> <c>1</c> (or <c>0</c>, the action already being
        /// bound to <paramref name="controlId"/>'s Name).
        /// </returns>
        public static TouchRebindResult Map(InputAction action, string controlId)
        {
            if (action == null) return Finish(null, false, 0, Problems("No action to map."));

            // ControlName answers empty text for an id it cannot turn into a control name.
            string controlName = TouchRigLayout.ControlName(controlId);
            if (controlName.Length == 0)
                return Finish(action, false, 0, Problems($"\"{controlId}\" is not a control id."));

            // Already there. Idempotent: the ledger may call twice.
            var existing = action.bindings;
            // Compares against effectivePath, so an action already rebound onto the control, or
            // authored on it, succeeds with Changed 0 and no second binding.
            for (int i = 0; i < existing.Count; i++)
                if (!existing[i].isComposite && string.Equals(ControlNameIn(existing[i].effectivePath), controlName, StringComparison.OrdinalIgnoreCase))
                    return Finish(action, true, 0, null);

            // Against the rig's own entries when it is loaded and carries the control, because that is where the
            // control's kind is known for certain; unchecked otherwise, with a note.
            List<string> notes = null;
            // Without a live rig entry of that name the check is skipped, and the default kind is
            // never read.
            if (TryKindOnDevice(controlName, out var kind))
            {
                // Only a stick counts as a vector; every other kind is checked as a press.
                bool vector = kind == TouchRigLayout.Kind.Stick;
                if (!TouchRigLayout.Accepts(action.type, action.expectedControlType, vector))
                {
                    // The message names expectedControlType when the action declares one,
                    // otherwise the action type.
                    string want = string.IsNullOrEmpty(action.expectedControlType) ? action.type.ToString() : action.expectedControlType;
                    return Finish(action, false, 0, Problems(vector
                        ? $"'{controlId}' is a joystick (a Vector2) and '{action.name}' expects {want}; map a button to it, or the joystick to a Vector2 action."
                        : $"'{controlId}' is a button (a press) and '{action.name}' expects {want}; map a joystick to it, or the button to a Button action."));
                }
            }
            else
            {
                // The note rides on a successful result, so Finish logs it as a warning even
                // though the binding is added.
                notes = Problems($"The Touch Rig device has no control '{controlName}' yet, so its value type was not checked; '{action.name}' will read it once a control with that id is under the rig.");
            }

            var path = "<TouchRig>/" + controlName;
            // The new id is what ties the binding to its ledger entry, since indices shift when
            // bindings are added or erased.
            var binding = new InputBinding
            {
                path = path,
                // The rig's binding group when the asset names one.
                groups = TouchGroups(action),
                id = Guid.NewGuid(),
            };

            try { action.AddBinding(binding); }
            catch (Exception exception)
            {
                return Finish(action, false, 0, Problems($"The Input System refused the binding: {exception.Message}"));
            }

            // Recorded only after AddBinding succeeds, so this path never lists a binding the
            // action refused.
            s_Mappings.Add(new RuntimeMapping { Action = action, BindingId = binding.id, Path = path });
            return Finish(action, true, 1, notes);
        }

        /// <summary>Remove those of <paramref name="action"/>'s <i>runtime</i> bindings that name <paramref name="controlId"/>'s Name.</summary>
        /// <remarks>
        /// <b>Unmap</b> removes what <see cref="Map"/> added and <i>not</i> an asset binding; a binding with that
        /// path in the action asset is answered in the problems.
        /// </remarks>
        public static TouchRebindResult Unmap(InputAction action, string controlId)
        {
            if (action == null) return Finish(null, false, 0, Problems("No action to unmap."));

            string controlName = TouchRigLayout.ControlName(controlId);
            if (controlName.Length == 0)
                return Finish(action, false, 0, Problems($"\"{controlId}\" is not a control id."));

            // Pruning first keeps ledger entries for bindings that are already gone from being
            // matched.
            Prune();

            int removed = 0;
            bool hasAssetBinding = false;
            // Walks backwards because Erase removes the binding and shifts every later index down
            // by one.
            for (int i = action.bindings.Count - 1; i >= 0; i--)
            {
                var binding = action.bindings[i];
                if (binding.isComposite) continue;
                // The authored path or the effective one: either naming the control counts.
                bool named = string.Equals(ControlNameIn(binding.path), controlName, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(ControlNameIn(binding.effectivePath), controlName, StringComparison.OrdinalIgnoreCase);
                if (!named) continue;

                // A named binding absent from the ledger is not one Map added, so it is kept and
                // only remembered for the message.
                int at = IndexOfMapping(action, binding.id);
                if (at < 0)
                {
                    hasAssetBinding = true;
                    continue;
                }

                // The binding and its ledger entry go together, keeping the ledger and the action
                // in step.
                action.ChangeBinding(i).Erase();
                s_Mappings.RemoveAt(at);
                removed++;
            }

            // Any removal is a success, even when an asset binding on the same control stays
            // behind.
            if (removed > 0) return Finish(action, true, removed, null);
            if (hasAssetBinding)
                return Finish(action, false, 0, Problems(
                    $"'{action.name}' reads <TouchRig>/{controlName} from its asset, not from a runtime mapping; " +
                    $"Unmap removes only what Map added. Rebind it, or remove it on the Touch Rig's Mappings card outside Play."));
            return Finish(action, false, 0, Problems($"'{action.name}' has no mapping to <TouchRig>/{controlName}."));
        }

        /// <summary>Those of <paramref name="action"/>'s current bindings that are <see cref="Map"/>'s — the ledger's per-row offer.</summary>
        public static string[] RuntimeMappings(InputAction action)
        {
            // A null action gives an empty array, not null.
            var paths = new List<string>();
            if (action != null)
            {
                Prune();
                // Paths are those recorded when the mapping was made or replayed, not the
                // bindings' current effective paths.
                for (int i = 0; i < s_Mappings.Count; i++)
                    if (s_Mappings[i].Action == action)
                        paths.Add(s_Mappings[i].Path);
            }
            return paths.ToArray();
        }

        /// <summary>Every runtime mapping there is, as <b>parallel lists</b> (action and path, same index).</summary>
        internal static void CollectRuntimeMappings(List<InputAction> actions, List<string> paths)
        {
            // The caller's lists are cleared first, so they hold exactly the pruned ledger, index
            // i of one pairing with index i of the other.
            actions.Clear();
            paths.Clear();
            Prune();
            for (int i = 0; i < s_Mappings.Count; i++)
            {
                actions.Add(s_Mappings[i].Action);
                paths.Add(s_Mappings[i].Path);
            }
        }

        /// <summary>Remove every runtime mapping — <b>asset bindings alone remain</b>. Returns how many.</summary>
        internal static int UnmapAll()
        {
            int removed = 0;
            // Each entry leaves the ledger before its binding is touched, so a skipped or failed
            // erase still drops it; the count covers only bindings actually erased.
            for (int i = s_Mappings.Count - 1; i >= 0; i--)
            {
                var mapping = s_Mappings[i];
                s_Mappings.RemoveAt(i);

                var asset = mapping.Action.actionMap != null ? mapping.Action.actionMap.asset : null;
                // An action with no map has a truly null asset and is still edited; only a
                // destroyed asset, which Unity's overloaded equality reports as null, is passed
                // over.
                if (!ReferenceEquals(asset, null) && asset == null) continue;   // a destroyed asset — nothing to edit
                // Located by id, because the binding's index may have moved since it was mapped.
                int at = IndexOfBinding(mapping.Action, mapping.BindingId);
                if (at < 0) continue;

                try { mapping.Action.ChangeBinding(at).Erase(); removed++; }
                catch (Exception exception) { Debug.LogWarning($"[{nameof(TouchRebinding)}] Could not remove the runtime mapping {mapping.Path} from '{mapping.Action.name}': {exception.Message}"); }
            }
            return removed;
        }

        // Forget mappings whose asset is destroyed or whose binding is gone.
        static void Prune()
        {
            // Backwards, so RemoveAt does not skip the entry after a removed one.
            for (int i = s_Mappings.Count - 1; i >= 0; i--)
            {
                var mapping = s_Mappings[i];
                var asset = mapping.Action.actionMap != null ? mapping.Action.actionMap.asset : null;
                // && binds tighter than ||, so an entry goes when its asset is destroyed, or when
                // its binding id no longer appears on the action, e.g. after Unmap or a replay
                // erased it.
                if (!ReferenceEquals(asset, null) && asset == null || IndexOfBinding(mapping.Action, mapping.BindingId) < 0)
                    s_Mappings.RemoveAt(i);
            }
        }

        /// <summary>
        /// The only record telling runtime mappings apart from asset bindings: one entry per
        /// binding that Map or ReplayMappings added, shared by every method here and pruned before
        /// most reads.
        /// </summary>
        static readonly List<RuntimeMapping> s_Mappings = new List<RuntimeMapping>();

        /// <summary>
        /// Path is the rig path at the time of mapping, used for RuntimeMappings and Export rather
        /// than read back from the binding.
        /// </summary>
        sealed class RuntimeMapping
        {
            public InputAction Action;
            public Guid BindingId;
            public string Path;
        }

        /// <summary>
        /// Matches on both action and id, so the same id under two actions stays separate.
        /// </summary>
        static int IndexOfMapping(InputAction action, Guid bindingId)
        {
            for (int i = 0; i < s_Mappings.Count; i++)
                if (s_Mappings[i].Action == action && s_Mappings[i].BindingId == bindingId) return i;
            return -1;
        }

        /// <summary>
        /// The binding's current index on the action, or -1 once it is gone.
        /// </summary>
        static int IndexOfBinding(InputAction action, Guid bindingId)
        {
            var bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
                if (bindings[i].id == bindingId) return i;
            return -1;
        }

        // The live runtime mappings of one asset's actions, as portable names — what Export folds in (JsonUtility
        // cannot carry a Guid, so the id rides as text).
        static List<MappingEntry> MappingEntriesOf(InputActionAsset asset)
        {
            var entries = new List<MappingEntry>();
            // Pruning first means every remaining entry's binding exists, so the index found below
            // is never -1.
            Prune();
            for (int i = 0; i < s_Mappings.Count; i++)
            {
                var mapping = s_Mappings[i];
                var map = mapping.Action.actionMap;
                // Only mappings whose action belongs to this asset are written; actions without a
                // map are skipped.
                if (map == null || map.asset != asset) continue;

                int at = IndexOfBinding(mapping.Action, mapping.BindingId);
                // The action is written as map/action, the form FindAction resolves on Apply, and
                // groups come from the live binding.
                entries.Add(new MappingEntry { action = map.name + "/" + mapping.Action.name, id = mapping.BindingId.ToString(), path = mapping.Path, groups = mapping.Action.bindings[at].groups ?? "" });
            }
            return entries;
        }

        // Reconciles the asset's runtime mappings to exactly `wanted`: every mapping not in the set is erased,
        // every set entry missing becomes a fresh binding (with the saved id, so a later Export round-trips).
        // Returns how many mappings it erased and added; what it could not add goes to `report`.
        static int ReplayMappings(InputActionAsset asset, List<MappingEntry> wanted, Action<string> report)
        {
            int removed = 0;

            // Saved ids that do not parse cannot match an existing mapping, so such entries are
            // treated as new below.
            var wantedIds = new HashSet<Guid>();
            if (wanted != null)
                foreach (var entry in wanted)
                    if (entry != null && Guid.TryParse(entry.id, out var id)) wantedIds.Add(id);

            Prune();
            // First pass: each of this asset's mappings whose id is not in the saved set is
            // erased, walking backwards; the Prune just above means its binding index is found.
            for (int i = s_Mappings.Count - 1; i >= 0; i--)
            {
                var mapping = s_Mappings[i];
                if (mapping.Action.actionMap == null || mapping.Action.actionMap.asset != asset) continue;
                if (wantedIds.Contains(mapping.BindingId)) continue;

                mapping.Action.ChangeBinding(IndexOfBinding(mapping.Action, mapping.BindingId)).Erase();
                s_Mappings.RemoveAt(i);
                removed++;
            }

            // A null set, as blank text gives, stops after erasing.
            if (wanted == null) return removed;

            foreach (var entry in wanted)
            {
                // The control name comes from the saved path; a path outside the rig, or a null
                // entry, is reported and skipped.
                string name = entry != null ? ControlNameIn(entry.path) : null;
                if (string.IsNullOrEmpty(name)) { report?.Invoke($"A saved mapping of '{asset.name}' is not a <TouchRig>/… binding; skipped."); continue; }

                // entry.action is the map/action name Export wrote; FindAction is told not to
                // throw when it is missing.
                var action = string.IsNullOrEmpty(entry.action) ? null : asset.FindAction(entry.action, false);
                if (action == null)
                {
                    report?.Invoke($"'{asset.name}' has no action '{entry.action}' for the saved mapping to {entry.path}; skipped.");
                    continue;
                }

                // An unreadable id gets a fresh one, so the mapping is still restored, under a new
                // id.
                if (!Guid.TryParse(entry.id, out var id)) id = Guid.NewGuid();

                // A binding with this id already exists, e.g. it survived from this session, so it
                // is only adopted into the ledger, with its current path, if the ledger lacks it.
                if (IndexOfBinding(action, id) >= 0)
                {
                    if (IndexOfMapping(action, id) < 0) s_Mappings.Add(new RuntimeMapping { Action = action, BindingId = id, Path = action.bindings[IndexOfBinding(action, id)].path });
                    continue;
                }

                // A binding whose authored path is already on this control makes the saved mapping
                // redundant, so nothing is added and no problem is reported.
                bool already = false;
                foreach (var binding in action.bindings)
                    if (!binding.isComposite && string.Equals(ControlNameIn(binding.path), name, StringComparison.OrdinalIgnoreCase)) already = true;
                if (already) continue;

                var path = "<TouchRig>/" + name;
                // The saved id and groups are reused, so a later Export writes the same entry and
                // saved overrides keyed to this id find their binding.
                var runtime = new InputBinding { path = path, groups = string.IsNullOrEmpty(entry.groups) ? null : entry.groups, id = id };
                try { action.AddBinding(runtime); }
                catch (Exception exception) { report?.Invoke($"The Input System refused the saved mapping {entry.action} → {path}: {exception.Message}"); continue; }

                s_Mappings.Add(new RuntimeMapping { Action = action, BindingId = id, Path = path });
                // An added mapping is counted in the same total as the erased ones.
                removed++;
            }
            return removed;
        }

        // The rig entry of this name, when the active bridge has a device and its entries carry that control.
        static bool TryKindOnDevice(string name, out TouchRigLayout.Kind kind)
        {
            // Button only fills the out value on the false return; Map reads kind only on true.
            kind = TouchRigLayout.Kind.Button;
            var bridge = TouchInputBridge.Active;
            // A bridge with no device counts as no rig, even when it has entries.
            if (bridge == null || bridge.Device == null || bridge.Entries == null) return false;
            foreach (var entry in bridge.Entries)
            {
                // Names match case-insensitively, like the paths elsewhere here, and the first
                // match wins.
                if (string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)) { kind = entry.Kind; return true; }
            }
            return false;
        }

        // The bindingGroups to write the rig's bindings under — the group of an existing rig binding, or of a
        // scheme that requires the rig. Null when the asset has no such group or the action has no asset.
        static string TouchGroups(InputAction action)
        {
            var asset = action.actionMap != null ? action.actionMap.asset : null;
            if (asset == null) return null;

            // An existing rig binding's groups win over any scheme, e.g. a binding <TouchRig>/jump
            // in group Touch makes new mappings Touch too.
            foreach (var binding in asset.bindings)
                if (IsTouchPath(binding.path) && !string.IsNullOrEmpty(binding.groups)) return binding.groups;

            foreach (var scheme in asset.controlSchemes)
                foreach (var requirement in scheme.deviceRequirements)
                    if (!string.IsNullOrEmpty(requirement.controlPath) && requirement.controlPath.StartsWith("<TouchRig>", StringComparison.OrdinalIgnoreCase))
                        return scheme.bindingGroup;

            return null;
        }

        // The one rebinding algorithm behind both entry points: swap the path of the action's binding on
        // (effectively) `fromControlId` (null = its only rig binding) over to `toControlId`'s Name — or clear an
        // override that has arrived back at the asset's own path.
        static TouchRebindResult RebindWhere(InputAction action, string fromControlId, string toControlId)
        {
            if (action == null) return Finish(null, false, 0, Problems("No action to rebind."));

            string toName = TouchRigLayout.ControlName(toControlId);
            if (toName.Length == 0)
                return Finish(action, false, 0, Problems($"\"{toControlId}\" is not a control id."));

            // A null from-id stays null and selects the only rig binding; otherwise it is reduced
            // to its control name.
            string fromName = fromControlId != null ? TouchRigLayout.ControlName(fromControlId) : null;

            int target = -1;
            int found = 0;
            var bindings = action.bindings;
            // One pass counts every non-composite binding now reading the rig and picks the first
            // whose control matches. For example, bindings on jump and fire with from-id fire give
            // found 2 and target at fire's index.
            for (int i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].isComposite) continue;

                // The path the action reads now — the override ApplyBindingOverride layers onto the asset's own.
                string name = ControlNameIn(bindings[i].effectivePath);
                // Bindings whose effective path is off the rig are ignored, so a rig binding
                // overridden onto another device no longer counts.
                if (name == null) continue;

                found++;
                if (fromName != null && !string.Equals(name, fromName, StringComparison.OrdinalIgnoreCase)) continue;
                if (target < 0) target = i;
            }

            // Refusals come in order: nothing on the rig at all, nothing on the named
            // from-control, then no from-id with several rig bindings.
            if (found == 0)
                return Finish(action, false, 0, Problems($"'{action.name}' has no <TouchRig>/… binding to change; map it first (TouchRebinding.Map, or the Touch Rig's Mappings card)."));
            if (target < 0)
                return Finish(action, false, 0, Problems($"'{action.name}' has no binding to <TouchRig>/{fromName}."));
            if (fromName == null && found > 1)
                return Finish(action, false, 0, Problems($"'{action.name}' has {found} <TouchRig>/… bindings; name the control to move away from."));

            // A note, not a refusal, when the live rig does not carry the control yet.
            List<string> notes = null;
            var active = TouchInputBridge.Active;
            // Only checked when a live device exists; with no bridge or device the move goes ahead
            // without a note.
            if (active != null && active.Device != null && active.Device.TryGetChildControl(toName) == null)
                notes = Problems($"The Touch Rig device has no control '{toName}' yet; '{action.name}' will read it once a control with that id is under the rig.");

            var path = "<TouchRig>/" + toName;
            var bound = bindings[target];
            // bound.path is the authored path: moving back onto it removes the override rather
            // than layering one equal to the asset, so no override is left to be saved.
            if (string.Equals(bound.path, path, StringComparison.OrdinalIgnoreCase))
                action.RemoveBindingOverride(target);              // back at the asset's own binding
            else
                action.ApplyBindingOverride(target, path);

            // Changed is 1 whether an override was applied or removed.
            return Finish(action, true, 1, notes);
        }

        /// <returns>The Name segment of a <c>&lt;TouchRig&gt;/…</c> path; <c>null</c> for any other path.</returns>
        static string ControlNameIn(string path)
        {
            if (!IsTouchPath(path)) return null;

            int start = "<TouchRig>/".Length;     // skip `<TouchRig>/`
            int slash = path.IndexOf('/', start);
            // For example, <TouchRig>/jump gives jump, <TouchRig>/leftStick/x gives leftStick, and
            // <TouchRig>/ alone gives empty text.
            return slash < 0 ? path.Substring(start) : path.Substring(start, slash - start);
        }

        static bool IsTouchPath(string path)
        {
            // The prefix matches case-insensitively, so <touchrig>/jump is a rig path too.
            return !string.IsNullOrEmpty(path) && path.StartsWith("<TouchRig>/", StringComparison.OrdinalIgnoreCase);
        }

        // The single exit: the problems log as warnings under this class.
        static TouchRebindResult Finish(InputAction action, bool succeeded, int changed, List<string> problems)
        {
            // Every public result passes through here, so each problem or note is also a console
            // warning, naming the action when there is one.
            var result = new TouchRebindResult(succeeded, changed, problems);
            if (result.Problems.Length > 0)
                Debug.LogWarning($"{nameof(TouchRebinding)}{(action != null ? $" on '{action.name}'" : "")}: {result}");
            return result;
        }

        /// <summary>
        /// A one-item list, the shape Finish and the problem-collecting callers take.
        /// </summary>
        static List<string> Problems(string problem)
        {
            var list = new List<string>();
            list.Add(problem);
            return list;
        }

        // The asset's name as a file stem, invalid file-name characters replaced.
        static string SafeFileName(string name)
        {
            // The invalid set depends on the platform's file system; each invalid character
            // becomes one underscore, so the length is kept.
            var invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(name.Length);
            foreach (var ch in name)
                builder.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            return builder.ToString();
        }

        // `SaveBindingOverridesAsJson` writes a JsonUtility shape with a `bindings` list; reading it back needs a
        // type that mirrors it, plus the runtime mappings Export folds in.
        [Serializable]
        sealed class OverrideList
        {
            /// <summary>
            /// bindings mirrors the library's own key; touchMappings is an extra key that only
            /// Export writes and only ReplayMappings reads.
            /// </summary>
            public List<OverrideEntry> bindings;
            public List<MappingEntry> touchMappings;
        }

        // One runtime Map, named portably (action path + binding id + control path): JsonUtility cannot carry a
        // Guid, so the id is stored as text and parsed back on Apply.
        [Serializable]
        sealed class MappingEntry
        {
            public string action;
            public string id;
            public string path;
            public string groups;
        }

        /// <summary>
        /// One saved override as the library writes it; Apply reads only id and action and writes
        /// the kept entries back through the same fields.
        /// </summary>
        [Serializable]
        sealed class OverrideEntry
        {
            public string action;
            public string id;
            public string path;
            public string interactions;
            public string processors;
        }
    }
}
