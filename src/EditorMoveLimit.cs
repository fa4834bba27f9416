/*
 * Patches EditorLogic.onOffsetGizmoUpdate with a Harmony transpiler that rewrites two numeric
 * limits in its IL and leaves the rest of the method as it is. ReplaceFineLimit swaps the single
 * read of GameSettings.VAB_FINE_OFFSET_THRESHOLD for a call to ReadFineThreshold. ReleasePinLimit
 * routes the single value stored into EditorLogic's threshold field through ReadPinThreshold, and
 * ApplyLimits chains the two. Each rewrite throws unless it finds exactly one match, so the patch
 * fails as a whole rather than half-applied. Install runs once, and the readers check Enabled and
 * the current selection on every call, so toggling needs no re-patching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CraftSettings
{
    /// <summary>
    /// Keeps normal and fine Shift Move in their own native KSP branches while
    /// lifting only the length clamp.
    /// </summary>
    public static class EditorMoveLimit
    {
        /// <summary>
        /// Read on every gizmo update through ReadFineThreshold; Install forces it to false when
        /// patching fails.
        /// </summary>
        public static bool Enabled;
        /// <summary>
        /// Becomes true only after Patch returns without throwing.
        /// </summary>
        public static bool Available { get; private set; }
        /// <summary>
        /// Set before the first patch attempt, so a failed attempt is never retried.
        /// </summary>
        private static bool attempted;
        /// <summary>
        /// Returns 1e12, which is effectively no clamp, only when the lift is enabled and an editor
        /// scene is loaded; otherwise the game's value passes through, e.g. (0.5, false, true)
        /// returns 0.5.
        /// </summary>
        public static float EffectiveThreshold(float nativeThreshold, bool enabled, bool editor)
        {
            if (!enabled || !editor) return nativeThreshold;
            return 1.0e12f;
        }

        /// <summary>
        /// Stands in for the static field load in the patched IL: it takes no arguments and returns
        /// a float, so the evaluation stack stays exactly as before.
        /// </summary>
        private static float ReadFineThreshold()
        {
            return EffectiveThreshold(GameSettings.VAB_FINE_OFFSET_THRESHOLD, Enabled,
                HighLogic.LoadedSceneIsEditor);
        }

        public static float EffectivePinThreshold(float nativeThreshold,
            bool editor, bool marker)
        {
            if (!editor || !marker) return nativeThreshold;
            // Release the pin clamp entirely while a ruler marker is selected.
            return 1.0e12f;
        }

        /// <summary>
        /// Called from the patched IL with the value about to be stored and the EditorLogic
        /// instance. It prefers the instance's non-public selectedPart field and falls back to the
        /// static EditorLogic.SelectedPart if reflection found no such field. The clamp is lifted
        /// only while the selected part carries a ModuleCraftRulerMarker.
        /// </summary>
        private static float ReadPinThreshold(float nativeThreshold, EditorLogic editor)
        {
            if (!HighLogic.LoadedSceneIsEditor || editor == null) return nativeThreshold;
            Part selected = SelectedField == null ? EditorLogic.SelectedPart
                : SelectedField.GetValue(editor) as Part;
            return EffectivePinThreshold(nativeThreshold, true,
                selected != null && selected.FindModuleImplementing
                <ModuleCraftRulerMarker>() != null);
        }

        private static readonly FieldInfo SelectedField =
            typeof(EditorLogic).GetField("selectedPart", Flags);

        /// <summary>
        /// Harmony transpiler named in Install: the fine-limit rewrite runs first, and its output
        /// feeds the pin rewrite.
        /// </summary>
        private static IEnumerable<CodeInstruction> ApplyLimits(
            IEnumerable<CodeInstruction> instructions)
        {
            return ReleasePinLimit(ReplaceFineLimit(instructions));
        }

        /// <summary>Replaces EditorLogic's pin limit only.</summary>
        private static IEnumerable<CodeInstruction> ReleasePinLimit(
            IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo field = typeof(EditorLogic).GetField("threshold", Flags);
            MethodInfo method = typeof(EditorMoveLimit).GetMethod(
                "ReadPinThreshold", PrivateStaticFlags);
            int stores = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Before stfld the stack holds the target object and the new value. Inserting
                // ldarg.0 and the call consumes that value plus the instance and pushes the
                // adjusted float, so stfld still finds the object and then a value.
                if (instruction.opcode == OpCodes.Stfld &&
                    Equals(instruction.operand, field))
                {
                    // Labels and exception blocks move onto the first inserted instruction, so any
                    // jump that targeted the store also runs the adjustment.
                    CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
                    self.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    self.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    yield return self;
                    yield return new CodeInstruction(OpCodes.Call, method);
                    stores++;
                }
                yield return instruction;
            }
            // Checked only after every instruction has been yielded, so any other count aborts the
            // whole transpile.
            if (stores != 1)
                throw new InvalidOperationException(
                    "Expected one native offset threshold store, found " + stores);
        }

        private static IEnumerable<CodeInstruction> ReplaceFineLimit(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo field = typeof(GameSettings).GetField(
                "VAB_FINE_OFFSET_THRESHOLD", StaticFlags);
            MethodInfo method = typeof(EditorMoveLimit).GetMethod(
                "ReadFineThreshold", PrivateStaticFlags);
            int replacements = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only a direct ldsfld of the setting is rewritten, and it is changed in place, so
                // any labels or blocks on it stay where they are.
                if (instruction.opcode == OpCodes.Ldsfld &&
                    Equals(instruction.operand, field))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = method;
                    replacements++;
                }
                yield return instruction;
            }
            if (replacements != 1)
                throw new InvalidOperationException(
                    "Expected one native Shift Move clamp, found " + replacements);
        }

        /// <summary>
        /// Safe to call repeatedly. On failure the original game path remains.
        /// </summary>
        public static void Install()
        {
            if (attempted) return;
            attempted = true;
            try
            {
                var original = typeof(EditorLogic).GetMethod(
                    "onOffsetGizmoUpdate", Flags);
                if (original == null)
                    throw new MissingMethodException("EditorLogic.onOffsetGizmoUpdate");
                // Harmony enumerates the transpiler output while patching, so a count mismatch
                // thrown there reaches the catch below with Available still false.
                new Harmony("CraftHelper.EditorMoveLimit").Patch(original,
                    transpiler: new HarmonyMethod(typeof(EditorMoveLimit),
                        "ApplyLimits"));
                Available = true;
            }
            catch (Exception ex)
            {
                // Keeps Enabled false whenever the game method runs unpatched.
                Enabled = false;
                Debug.LogError("[CraftHelper] Shift Move limit: " + ex);
            }
        }

        /// <summary>
        /// Instance flags reach EditorLogic's non-public members; PrivateStaticFlags locates this
        /// class's private static readers.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance;
        private const BindingFlags StaticFlags = BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Static;
        private const BindingFlags PrivateStaticFlags = BindingFlags.NonPublic | BindingFlags.Static;
    }
}
