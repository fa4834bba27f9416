/*
 * Patches the stock part-action resource editor with Harmony, so building or refreshing an editor
 * item cannot leave a changed amount on its resource, and symmetry copies of amount and flow state
 * go only to counterparts holding that resource. The Setup and UpdateItem prefixes snapshot the
 * resource amount and raise a per-thread depth counter. Their finalizers write the snapshot back
 * and lower the counter, even when the original throws. OnFieldInput raises a second counter;
 * while it is up and no setup is running, UpdateItem skips the snapshot. Install must run before
 * any of this takes effect; on failure it records Error and leaves Ready false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftSettings
{
    public static class ResourceEditorSafety
    {
        /// <summary>
        /// Per-thread nesting counts; each increment made in a prefix is matched by a decrement in
        /// the corresponding finalizer.
        /// </summary>
        [ThreadStatic] static int setupDepth;
        [ThreadStatic] static int numericInputDepth;
        public static bool IsSettingUp { get { return setupDepth > 0; } }
        public static bool Ready { get; private set; }
        public static string Error { get; private set; }

        /// <summary>
        /// Snapshot passed from a prefix to its finalizer through Harmony's __state.
        /// </summary>
        sealed class RefreshState
        {
            public PartResource Resource;
            public double Amount;
        }

        public static void Install()
        {
            // Only a fully successful install sets Ready, so after a failure Install can be called
            // again.
            if (Ready)
                return;
            try
            {
                Harmony harmony = new Harmony("CraftSettings.ResourceEditorSafety");
                // All five methods are looked up before any patch is applied, so a missing method
                // stops Install with nothing patched.
                MethodInfo setup = Required(typeof(UIPartActionResourceEditor), "Setup",
                    typeof(UIPartActionWindow), typeof(Part), typeof(UI_Scene),
                    typeof(UI_Control), typeof(PartResource));
                MethodInfo amount = Required(typeof(UIPartActionResourceItem),
                    "SetSymCounterpartsAmount", typeof(double));
                MethodInfo flow = Required(typeof(UIPartActionResourceItem),
                    "SetSymCounterpartsFlowState", typeof(bool));
                MethodInfo update = Required(typeof(UIPartActionResourceEditor), "UpdateItem");
                MethodInfo input = Required(typeof(UIPartActionResourceEditor),
                    "OnFieldInput", typeof(string));
                harmony.Patch(setup,
                    prefix: new HarmonyMethod(typeof(ResourceEditorSafety), "BeginSetup"),
                    finalizer: new HarmonyMethod(typeof(ResourceEditorSafety), "EndRefresh"));
                harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(ResourceEditorSafety), "BeginRefresh"),
                    finalizer: new HarmonyMethod(typeof(ResourceEditorSafety), "EndRefresh"));
                harmony.Patch(input,
                    prefix: new HarmonyMethod(typeof(ResourceEditorSafety), "BeginNumericInput"),
                    finalizer: new HarmonyMethod(typeof(ResourceEditorSafety), "EndNumericInput"));
                harmony.Patch(amount,
                    prefix: new HarmonyMethod(typeof(ResourceEditorSafety), "AmountPrefix"));
                harmony.Patch(flow,
                    prefix: new HarmonyMethod(typeof(ResourceEditorSafety), "FlowPrefix"));
                Ready = true;
            }
            catch (Exception exception)
            {
                Error = exception.GetType().FullName + ": " + exception.Message;
                // The logging call is itself guarded, so Install never throws.
                try { Debug.LogException(exception); } catch { }
            }
        }

        /// <summary>
        /// Turns a failed lookup into an exception so that Install aborts before patching.
        /// </summary>
        static MethodInfo Required(Type type, string name, params Type[] parameters)
        {
            MethodInfo method = AccessTools.Method(type, name, parameters);
            if (method == null)
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        static RefreshState StartRefresh(PartResource resource)
        {
            // Raised here and lowered only in EndRefresh, which skips the decrement for a null
            // state.
            ++setupDepth;
            return new RefreshState {
                Resource = resource,
                Amount = resource == null ? 0d : resource.amount
            };
        }

        /// <summary>
        /// __4 is Harmony's name for Setup's fifth argument, the PartResource.
        /// </summary>
        static void BeginSetup(PartResource __4, out RefreshState __state)
        {
            __state = StartRefresh(__4);
        }

        static void BeginRefresh(UIPartActionResourceEditor __instance, out RefreshState __state)
        {
            // While typed input is being applied outside setup, no snapshot is taken and the depth
            // is not raised, so UpdateItem keeps the typed amount; the null state tells EndRefresh
            // to do nothing.
            __state = numericInputDepth > 0 && !IsSettingUp ? null :
                StartRefresh(__instance.Resource);
        }

        static Exception EndRefresh(Exception __exception, RefreshState __state)
        {
            if (__state != null)
            {
                // Restores the amount read in the prefix, undoing any change the original made to
                // this resource.
                if (__state.Resource != null)
                    __state.Resource.amount = __state.Amount;
                --setupDepth;
            }
            // Returning the caught exception rethrows it unchanged; the value is null when the
            // original succeeded.
            return __exception;
        }

        static void BeginNumericInput(out bool __state)
        {
            // The flag lets the finalizer lower the counter only when this prefix actually ran.
            __state = true;
            ++numericInputDepth;
        }

        static Exception EndNumericInput(Exception __exception, bool __state)
        {
            if (__state)
                --numericInputDepth;
            return __exception;
        }

        /// <summary>
        /// Skips null counterparts and counterparts for which resolve returns null, and returns how
        /// many were changed. For example, three counterparts where one is null and one lacks the
        /// resource give 1. A null sequence gives 0.
        /// </summary>
        public static int ApplyExisting<TPart, TResource>(
            IEnumerable<TPart> counterparts, Func<TPart, TResource> resolve,
            Action<TResource> apply)
            where TPart : class where TResource : class
        {
            if (counterparts == null)
                return 0;
            int applied = 0;
            foreach (TPart counterpart in counterparts)
            {
                if (ReferenceEquals(counterpart, null))
                    continue;
                TResource resource = resolve(counterpart);
                if (ReferenceEquals(resource, null))
                    continue;
                apply(resource);
                ++applied;
            }
            return applied;
        }

        static PartResource FindResource(Part counterpart, string name)
        {
            // Looks the resource up by name; a null part, or a part without a resource list,
            // yields null.
            return counterpart == null || counterpart.Resources == null ?
                null : counterpart.Resources.Get(name);
        }

        /// <summary>
        /// Always returns false, so the original never runs. Outside setup, the amount goes to
        /// every symmetry counterpart holding a resource of the same name, each within its own
        /// capacity; during setup nothing is copied.
        /// </summary>
        static bool AmountPrefix(UIPartActionResourceItem __instance, double __0)
        {
            if (IsSettingUp)
                return false;
            Part part = __instance.Part;
            PartResource resource = __instance.Resource;
            if (part == null || resource == null || resource.info == null)
                return false;
            string name = resource.info.name;
            // Each counterpart is capped at its own maxAmount: a request for 500 with a capacity
            // of 200 stores 200.
            ApplyExisting(part.symmetryCounterparts,
                counterpart => FindResource(counterpart, name),
                counterpart => counterpart.amount = Math.Min(__0, counterpart.maxAmount));
            return false;
        }

        static bool FlowPrefix(UIPartActionResourceItem __instance, bool __0)
        {
            // Same pattern as AmountPrefix: the original never runs, nothing changes during setup,
            // and otherwise each counterpart holding the named resource gets the new flow state.
            if (IsSettingUp)
                return false;
            Part part = __instance.Part;
            PartResource resource = __instance.Resource;
            if (part == null || resource == null || resource.info == null)
                return false;
            string name = resource.info.name;
            ApplyExisting(part.symmetryCounterparts,
                counterpart => FindResource(counterpart, name),
                counterpart => counterpart.flowState = __0);
            return false;
        }
    }
}
