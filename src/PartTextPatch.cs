/*
 * Applies a text edit of one part to the listed parts of the craft that CreateCopy returns, and
 * later checks a reloaded craft against that result. Parse turns the text into a PART node. Merge
 * diffs it against the selected part's current node and replays only the changed values onto each
 * target part, so values a target holds differently survive wherever the edit left them alone. The
 * MergePartNodes, MergeModule and MergeBindingNodes walks match child nodes by position,
 * MergeTypedFields and ValidateResource reject protected or ill-typed values, and MergeFields
 * writes. VerifyReload uses the pre-merge craft as baseline, so only edited values must survive
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CraftSettings
{
    /// <summary>Applies textual part edits while preserving every value omitted by the editable projection.</summary>
    internal static class PartTextPatch
    {
        /// <summary>
        /// Part-level keys whose values may differ between the selected part and its edited text;
        /// any other top-level change is rejected by MergeFields as a protected field.
        /// </summary>
        private static readonly HashSet<string> EditablePartValues = new HashSet<string>(StringComparer.Ordinal)
        {
            "partName", "autostrutMode", "rigidAttachment", "resPri", "sameVesselCollision"
        };
        /// <summary>
        /// Resource keys that may be edited; ValidateResource allows only these plus name, and
        /// VerifyValues compares only these plus name when checking resources.
        /// </summary>
        private static readonly HashSet<string> ResourceFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "amount", "maxAmount", "flowState", "isTweakable", "isVisible", "hideFlow", "flowMode"
        };

        /// <summary>
        /// Matches on the part value with ordinal string equality; returns null when no part
        /// matches, and SingleOrDefault throws when two parts share the id.
        /// </summary>
        internal static ConfigNode Find(ConfigNode craft, string id)
        {
            return craft.GetNodes("PART").SingleOrDefault(part => part.GetValue("part") == id);
        }

        /// <summary>
        /// CheckSyntax runs before ConfigNode.Parse, then the root must hold nothing but a single
        /// PART child, so loose top-level values or a second block fail with FormatException.
        /// </summary>
        internal static ConfigNode Parse(string text)
        {
            CraftTextValidator.CheckSyntax(text);
            ConfigNode node = ConfigNode.Parse(text);
            if (node == null || node.values.Count != 0 || node.nodes.Count != 1 || node.nodes[0].name != "PART")
                throw new FormatException("Expected one PART block.");

            return node.nodes[0];
        }

        /// <summary>
        /// selectedId names the part whose current node is the baseline the edit was made from;
        /// targetIds must include it and lists every part to receive the changes. moduleFieldType
        /// gets the target part id, module name, occurrence index of that module name and field
        /// name, and returns the field's type or null when it may not be edited.
        /// </summary>
        internal static ConfigNode Merge(ConfigNode craft, string selectedId, ConfigNode edited, IEnumerable<string> targetIds,
            Func<string, bool> resourceExists, Func<string, string, int, string, Type> moduleFieldType)
        {
            ConfigNode selected = Find(craft, selectedId);
            if (selected == null)
                throw new InvalidOperationException("The selected part no longer exists.");

            // Ordinal set of targets still to patch; Remove both selects a part and ensures a
            // repeated id in the craft is patched only once.
            HashSet<string> remaining = new HashSet<string>(targetIds, StringComparer.Ordinal);
            if (!remaining.Contains(selectedId))
                throw new InvalidOperationException("The selected part is missing from the edit.");
            // Targets are looked up in newCraft, so writes land on its nodes while selected, read
            // from craft, stays the baseline for every target.
            ConfigNode newCraft = craft.CreateCopy();
            foreach (ConfigNode target in newCraft.GetNodes("PART"))
            {
                string id = target.GetValue("part");
                if (remaining.Remove(id))
                {
                    // The diff is between selected and edited, not between target and edited, so a
                    // counterpart only receives keys the edit actually changed.
                    MergeFields(selected, edited, target, EditablePartValues.Contains);
                    // id is declared inside the foreach, so each lambda sees its own part id.
                    MergePartNodes(selected, edited, target, resourceExists, (module, index, field) => moduleFieldType(id, module, index, field));
                }
            }
            // Any id left over was not found among the parts, for example a counterpart removed
            // since the text was produced.
            if (remaining.Count != 0)
                throw new InvalidOperationException("A symmetry counterpart no longer exists.");
            return newCraft;
        }

        /// <summary>
        /// Non-resource children are matched by position: baseline and edited need equal counts and
        /// pairwise identities, and only changed MODULE nodes are merged, into the destination node
        /// at the same index. Resources are matched by name instead, so a resource added, removed
        /// or changed in the edit is mirrored on the destination even when its resource order
        /// differs.
        /// </summary>
        private static void MergePartNodes(ConfigNode baseline, ConfigNode edited, ConfigNode destination, Func<string, bool> resourceExists, Func<string, int, string, Type> fieldType)
        {
            ConfigNode[] baseNodes = baseline.nodes.Cast<ConfigNode>().Where(node => node.name != "RESOURCE").ToArray();
            ConfigNode[] editedNodes = edited.nodes.Cast<ConfigNode>().Where(node => node.name != "RESOURCE").ToArray();
            ConfigNode[] destinationNodes = destination.nodes.Cast<ConfigNode>().Where(node => node.name != "RESOURCE").ToArray();
            if (baseNodes.Length != editedNodes.Length)
                throw new FormatException("The part's existing node structure must be preserved.");

            // Counts MODULE nodes per name so the type callback can tell the second of two
            // same-named modules (index 1) from the first (index 0); non-module nodes keep index 0
            // and are never merged.
            Dictionary<string, int> moduleOccurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < baseNodes.Length; i++)
            {
                if (!SameIdentity(baseNodes[i], editedNodes[i]))
                    throw new FormatException("A part node changed identity.");
                string module = baseNodes[i].GetValue("name") ?? "";
                int moduleIndex = 0;
                if (baseNodes[i].name == "MODULE")
                {
                    moduleOccurrences.TryGetValue(module, out moduleIndex);
                    moduleOccurrences[module] = moduleIndex + 1;
                }
                // An unchanged node is skipped even if the destination's node there differs, which
                // keeps counterpart-specific module state.
                if (!SameData(baseNodes[i], editedNodes[i]))
                {
                    // A change inside any non-MODULE node, or a destination with fewer nodes or a
                    // different module at this position, aborts the whole merge.
                    if (baseNodes[i].name != "MODULE" || i >= destinationNodes.Length || !SameIdentity(baseNodes[i], destinationNodes[i]))
                        throw new FormatException("A corresponding editable module could not be found.");
                    int currentIndex = moduleIndex;
                    MergeModule(baseNodes[i], editedNodes[i], destinationNodes[i], field => fieldType(module, currentIndex, field));
                }
            }

            ConfigNode[] baseResources = baseline.GetNodes("RESOURCE");
            ConfigNode[] editedResources = edited.GetNodes("RESOURCE");
            // Same count with each resource identical in order means nothing to do; otherwise the
            // name-keyed comparison below runs, which also rejects unnamed or duplicate resources.
            if (baseResources.Length == editedResources.Length && !baseResources.Where((node, index) => !SameData(node, editedResources[index])).Any())
                return;

            Dictionary<string, ConfigNode> before = Resources(baseResources);
            Dictionary<string, ConfigNode> after = Resources(editedResources);
            Dictionary<string, ConfigNode> target = Resources(destination.GetNodes("RESOURCE"));
            // First pass covers resources the baseline had: dropped from the edit means removed
            // from the destination, changed means merged, or added as the edited node when the
            // destination lacks it.
            foreach (KeyValuePair<string, ConfigNode> item in before)
            {
                ConfigNode editedResource;
                ConfigNode targetResource;
                bool existing = target.TryGetValue(item.Key, out targetResource);
                if (!after.TryGetValue(item.Key, out editedResource))
                {
                    if (existing) destination.RemoveNode(targetResource);
                }
                else if (!Same(item.Value, editedResource))
                {
                    // capacityOnly holds when amount stayed the same but maxAmount changed, e.g.
                    // maxAmount 200 to 50 with amount 100, letting ValidateResource clamp amount
                    // to 50 instead of failing.
                    bool capacityOnly = item.Value.GetValues("amount").SequenceEqual(editedResource.GetValues("amount"), StringComparer.Ordinal) &&
                        (!item.Value.GetValues("maxAmount").SequenceEqual(editedResource.GetValues("maxAmount"), StringComparer.Ordinal));
                    if (existing)
                    {
                        MergeFields(item.Value, editedResource, targetResource, ResourceFields.Contains);
                        ValidateResource(targetResource, resourceExists, capacityOnly, ResourceQuantityChanged(item.Value, editedResource));
                    }
                    else
                    {
                        ConfigNode added = editedResource.CreateCopy();
                        ValidateResource(added, resourceExists, capacityOnly, true);
                        destination.AddNode(added);
                    }
                }
            }
            // Second pass covers resources new in the edit. When the destination already has one
            // of that name, merging from a copy of itself makes every differing field take the
            // edited value and drops fields the edit lacks, while a differing non-resource field
            // throws.
            foreach (KeyValuePair<string, ConfigNode> item in after)
            {
                if (!before.ContainsKey(item.Key))
                {
                    ConfigNode existing;
                    if (target.TryGetValue(item.Key, out existing))
                    {
                        MergeFields(existing.CreateCopy(), item.Value, existing, ResourceFields.Contains);
                        ValidateResource(existing, resourceExists, false, true);
                    }
                    else
                    {
                        ConfigNode added = item.Value.CreateCopy();
                        ValidateResource(added, resourceExists, false, true);
                        destination.AddNode(added);
                    }
                }
            }
        }

        /// <summary>
        /// isEnabled and stagingEnabled are typed as bool regardless of the callback; other fields
        /// get their type from it. Child nodes must keep their count and identities, and only
        /// changed ones go to MergeBindingNodes together with the destination child at the same
        /// index.
        /// </summary>
        private static void MergeModule(ConfigNode before, ConfigNode after, ConfigNode target, Func<string, Type> fieldType)
        {
            MergeTypedFields(before, after, target, field => field == "isEnabled" || field == "stagingEnabled" ? typeof(bool) : fieldType(field));
            ConfigNode[] baseNodes = before.nodes.Cast<ConfigNode>().ToArray();
            ConfigNode[] editedNodes = after.nodes.Cast<ConfigNode>().ToArray();
            ConfigNode[] destinationNodes = target.nodes.Cast<ConfigNode>().ToArray();
            CheckNodeStructure(baseNodes, editedNodes);
            for (int i = 0; i < baseNodes.Length; i++)
            {
                ConfigNode node = baseNodes[i];
                if (SameData(node, editedNodes[i])) continue;
                if (i >= destinationNodes.Length || !SameIdentity(node, destinationNodes[i])) throw new FormatException("A corresponding symmetry node could not be found.");
                MergeBindingNodes(node, editedNodes[i], destinationNodes[i]);
            }
        }

        /// <summary>
        /// Positional check: equal lengths and, at each index, the same node name and name value.
        /// </summary>
        private static void CheckNodeStructure(ConfigNode[] before, ConfigNode[] after)
        {
            if (before.Length != after.Length || before.Where((node, index) => !SameIdentity(node, after[index])).Any())
                throw new FormatException("The module's existing node structure must be preserved.");
        }

        /// <summary>
        /// Only ACTIONS, EVENTS and AXISGROUPS blocks may change inside a module. Their own values
        /// are typed null, so any change to them throws; each changed child must be a leaf with a
        /// matching destination child, and its fields are checked against BindingType.
        /// </summary>
        private static void MergeBindingNodes(ConfigNode before, ConfigNode after, ConfigNode target)
        {
            switch (before.name)
            {
                case "ACTIONS":
                case "EVENTS":
                case "AXISGROUPS":
                    break;
                default:
                    throw new FormatException("This nested block is maintained by its module: " + before.name);
            }

            MergeTypedFields(before, after, target, field => null);
            ConfigNode[] baseNodes = before.nodes.Cast<ConfigNode>().ToArray();
            ConfigNode[] editedNodes = after.nodes.Cast<ConfigNode>().ToArray();
            ConfigNode[] destinationNodes = target.nodes.Cast<ConfigNode>().ToArray();
            CheckNodeStructure(baseNodes, editedNodes);
            for (int i = 0; i < baseNodes.Length; i++)
            {
                if (SameData(baseNodes[i], editedNodes[i])) continue;
                if (i >= destinationNodes.Length || !SameIdentity(baseNodes[i], destinationNodes[i]) || baseNodes[i].nodes.Count != 0 || editedNodes[i].nodes.Count != 0)
                    throw new FormatException("A corresponding editable binding could not be found.");
                MergeTypedFields(baseNodes[i], editedNodes[i], destinationNodes[i], field => BindingType(before.name, field));
            }
        }

        /// <summary>
        /// Returns the type a binding field must parse as, or null for any field not listed, which
        /// MergeTypedFields treats as not editable. In AXISGROUPS every key starting with
        /// overrideIncremental is typed KSPAxisGroup.
        /// </summary>
        private static Type BindingType(string kind, string field)
        {
            if (kind == "ACTIONS")
            {
                if (field == "actionGroup" || field == "overrideGroup") return typeof(KSPActionGroup);
                if (field == "active" || field == "wasActiveBeforePartWasAdjusted") return typeof(bool);
            }
            if (kind == "EVENTS")
            {
                if (field == "unfocusedRange") return typeof(float);
                if (field == "guiIcon" || field == "guiName" || field == "category") return typeof(string);
                if (new[] { "active", "guiActive", "guiActiveEditor", "requireFullControl", "guiActiveUncommand", "advancedTweakable", "guiActiveUnfocused", "externalToEVAOnly", "wasActiveBeforePartWasAdjusted" }.Contains(field)) return typeof(bool);
            }
            if (kind == "AXISGROUPS")
            {
                if (field == "axisSpeedMultiplier") return typeof(float);
                if (field == "axisGroup" || field == "axisIncremental" || field == "axisInverted" || field.StartsWith("overrideIncremental", StringComparison.Ordinal)) return typeof(KSPAxisGroup);
            }

            return null;
        }

        /// <summary>
        /// Every changed key is validated before MergeFields writes anything, so a rejected key
        /// leaves the target untouched. A change needs an editable key, a non-null type, the same
        /// value count, valid values and, for MODULE nodes, exactly one value; giving a bool field
        /// "yes" or adding a second value to a module field throws.
        /// </summary>
        private static void MergeTypedFields(ConfigNode before, ConfigNode after, ConfigNode target, Func<string, Type> fieldType)
        {
            foreach (string key in before.values.Cast<ConfigNode.Value>().Select(value => value.name).Concat(after.values.Cast<ConfigNode.Value>().Select(value => value.name)).Distinct(StringComparer.Ordinal))
            {
                string[] beforeValues = before.GetValues(key), afterValues = after.GetValues(key);
                if (beforeValues.SequenceEqual(afterValues, StringComparer.Ordinal)) continue;
                // Protected keys get no type, which sends them to the exception.
                Type type = EditableModuleValue(key) ? fieldType(key) : null;
                if (type == null || beforeValues.Length != afterValues.Length || (before.name == "MODULE" && beforeValues.Length != 1) || !afterValues.All(value => ValidTypedValue(type, value)))
                    throw new FormatException("Invalid or protected module field: " + key);
            }
            MergeFields(before, after, target, EditableModuleValue);
        }

        /// <summary>
        /// Enums accept member names, comma-separated only for [Flags] enums, or an integer whose
        /// converted value is a defined member; vectors, quaternions and colors need the exact
        /// component count with each component float-valid; integral types from SByte through
        /// UInt64 must convert under the invariant culture without overflow. Any other type returns
        /// false.
        /// </summary>
        internal static bool ValidTypedValue(Type type, string value)
        {
            if (type == typeof(string)) return true;
            if (type == typeof(bool)) { bool ignored; return bool.TryParse(value, out ignored); }
            if (type == typeof(char)) return value.Length == 1;
            // float is checked by magnitude after a double parse, so a number that parses but
            // exceeds float.MaxValue passes for double and fails for float.
            if (type == typeof(float) || type == typeof(double)) { double parsed; return PropertyOverrides.TryNumber(value, out parsed) && (type == typeof(double) || Math.Abs(parsed) <= float.MaxValue); }
            if (type.IsEnum)
            {
                string[] allowed = Enum.GetNames(type);
                // Names compare case-sensitively after trimming, so "A, B" is valid only when the
                // enum has [Flags] and members A and B.
                if (value.Split(',').All(name => allowed.Contains(name.Trim()))) return value.IndexOf(',') < 0 || type.IsDefined(typeof(System.FlagsAttribute), false);

                long raw;
                if (!long.TryParse(value, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out raw)) return false;
                // The integer is narrowed to the underlying type first; a value outside it, such
                // as 300 for a byte-backed enum, throws OverflowException and returns false.
                try { return Enum.IsDefined(type, Enum.ToObject(type, Convert.ChangeType(raw, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture))); }
                catch (OverflowException) { return false; }
            }
            int components = type == typeof(UnityEngine.Vector2) ? 2 : type == typeof(UnityEngine.Vector3) ? 3 : type == typeof(UnityEngine.Vector4) || type == typeof(UnityEngine.Quaternion) || type == typeof(UnityEngine.Color) ? 4 : 0;
            if (components > 0)
            {
                // Surrounding whitespace and parentheses are stripped, so "(1,2,3)" and "1,2,3"
                // both give three components for Vector3.
                string[] parts = value.Trim().Trim('(', ')').Split(',');
                return parts.Length == components && parts.All(component => ValidTypedValue(typeof(float), component));
            }
            TypeCode code = Type.GetTypeCode(type);
            // Outside the integral type codes there is no parser here, so the value is rejected.
            if (code < TypeCode.SByte || code > TypeCode.UInt64) return false;
            try { Convert.ChangeType(value, type, CultureInfo.InvariantCulture); return true; }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }

        /// <summary>
        /// True when amount or maxAmount differs in any value or in count; this decides whether a
        /// negative amount turns flow off.
        /// </summary>
        private static bool ResourceQuantityChanged(ConfigNode before, ConfigNode after)
        {
            return !before.GetValues("amount").SequenceEqual(after.GetValues("amount"), StringComparer.Ordinal) ||
                !before.GetValues("maxAmount").SequenceEqual(after.GetValues("maxAmount"), StringComparer.Ordinal);
        }

        /// <summary>
        /// Identity is the node name plus its name value; two nodes whose name values are both null
        /// match.
        /// </summary>
        private static bool SameIdentity(ConfigNode left, ConfigNode right)
        {
            return left.name == right.name && left.GetValue("name") == right.GetValue("name");
        }

        /// <summary>
        /// Keys naming the node, or containing partId, persistentId, craftId, moduleId, vesselId or
        /// targetPart in any case, are protected, e.g. "PersistentId" or "dockedVesselId".
        /// </summary>
        private static bool EditableModuleValue(string key)
        {
            return key != "name" && key.IndexOf("partId", StringComparison.OrdinalIgnoreCase) < 0 &&
                key.IndexOf("persistentId", StringComparison.OrdinalIgnoreCase) < 0 &&
                key.IndexOf("craftId", StringComparison.OrdinalIgnoreCase) < 0 &&
                key.IndexOf("moduleId", StringComparison.OrdinalIgnoreCase) < 0 &&
                key.IndexOf("vesselId", StringComparison.OrdinalIgnoreCase) < 0 &&
                key.IndexOf("targetPart", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Three-way merge of one node's values: each key whose values differ between before and
        /// after is replayed on target. A target with the baseline's count gets only the changed
        /// positions, so base ["a","b"], edited ["a","c"], target ["x","y"] yields ["x","c"]; a
        /// changed count or a target without the key replaces its values wholesale, and a key
        /// absent from after is removed.
        /// </summary>
        private static void MergeFields(ConfigNode before, ConfigNode after, ConfigNode target, Func<string, bool> editable)
        {
            foreach (string key in before.values.Cast<ConfigNode.Value>().Select(value => value.name).Concat(after.values.Cast<ConfigNode.Value>().Select(value => value.name)).Distinct(StringComparer.Ordinal))
            {
                string[] baseValues = before.GetValues(key);
                string[] editedValues = after.GetValues(key);
                if (baseValues.SequenceEqual(editedValues, StringComparer.Ordinal)) continue;
                if (!editable(key)) throw new FormatException("Protected part field: " + key);
                string[] currentValues = target.GetValues(key);
                // A target holding a different number of values than the baseline cannot be
                // aligned by position, so the merge aborts.
                if (currentValues.Length != baseValues.Length && currentValues.Length != 0)
                    throw new FormatException("A corresponding symmetry field changed shape: " + key);
                if (baseValues.Length != editedValues.Length || currentValues.Length == 0)
                {
                    target.RemoveValues(key);
                    foreach (string value in editedValues) target.AddValue(key, value);
                }
                else for (int i = 0; i < editedValues.Length; i++)
                    if (baseValues[i] != editedValues[i]) target.SetValue(key, editedValues[i], i, false);
            }
        }

        /// <summary>
        /// Keys resources by name with ordinal comparison; a missing, empty or repeated name
        /// throws, which also guards the lookups in Merge and VerifyReload.
        /// </summary>
        private static Dictionary<string, ConfigNode> Resources(ConfigNode[] nodes)
        {
            Dictionary<string, ConfigNode> result = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);
            foreach (ConfigNode node in nodes)
            {
                string name = node.GetValue("name");
                if (string.IsNullOrEmpty(name) || result.ContainsKey(name))
                    throw new FormatException("Invalid or duplicate part resource: " + name);
                result.Add(name, node);
            }
            return result;
        }
        /// <summary>
        /// Checks a merged or added resource node and may modify it. Only name and resource fields
        /// are allowed, each exactly once, with no child nodes, a name that resourceExists accepts,
        /// and numeric amount and maxAmount.
        /// </summary>
        private static void ValidateResource(ConfigNode resource, Func<string, bool> resourceExists, bool capacityOnly, bool quantityChanged)
        {
            string name = resource.GetValue("name");
            if (resource.values.Cast<ConfigNode.Value>().Any(value => value.name != "name" && !ResourceFields.Contains(value.name)) ||
                resource.values.Cast<ConfigNode.Value>().GroupBy(value => value.name).Any(group => group.Count() != 1) || resource.nodes.Count != 0 ||
                !resourceExists(name) ||
                !PropertyOverrides.TryNumber(resource.GetValue("amount"), out double amount) ||
                !PropertyOverrides.TryNumber(resource.GetValue("maxAmount"), out double capacity))
                throw new FormatException("Invalid part resource: " + name);
            // The round-trip format makes the stored amount equal the capacity exactly.
            if (capacityOnly && amount > capacity) { amount = capacity; resource.SetValue("amount", capacity.ToString("R", CultureInfo.InvariantCulture), false); }
            if (!PropertyOverrides.ValidResourceAmounts(capacity, amount))
                throw new FormatException("Part resource amount exceeds capacity: " + name);
            // A changed quantity that leaves amount negative forces flowState to False, creating
            // the value if absent.
            if (quantityChanged && amount < 0d) resource.SetValue("flowState", "False", true);
            string[] booleanFields = { "flowState", "isTweakable", "isVisible", "hideFlow" };
            foreach (string field in booleanFields)
                if (resource.HasValue(field) && !bool.TryParse(resource.GetValue(field), out bool ignored))
                    throw new FormatException("Invalid part resource field: " + field);
            // Enum.TryParse here is case-sensitive and also accepts numeric strings, so the
            // IsDefined check rejects numbers that name no member.
            if (resource.HasValue("flowMode"))
                if (!Enum.TryParse(resource.GetValue("flowMode"), out PartResource.FlowMode flowMode) || !Enum.IsDefined(typeof(PartResource.FlowMode), flowMode))
                    throw new FormatException("Invalid part resource flow mode.");
        }

        private static bool Same(ConfigNode left, ConfigNode right)
        {
            return SameData(left, right);
        }

        /// <summary>
        /// Compares a reloaded craft with the merged craft part by part in the same order, using
        /// the pre-merge craft as baseline. Attachment keys must match exactly and resource names
        /// must form the same set; resource values are compared for name and resource fields, other
        /// values only where the merge changed them.
        /// </summary>
        internal static void VerifyReload(ConfigNode expected, ConfigNode actual, ConfigNode before)
        {
            ConfigNode[] baseParts = before.GetNodes("PART"), loadedParts = actual.GetNodes("PART"), expectedParts = expected.GetNodes("PART");
            if (loadedParts.Length != expectedParts.Length || baseParts.Length != expectedParts.Length)
                throw new InvalidOperationException("The part count changed while loading.");
            for (int i = 0; i < expectedParts.Length; i++)
            {
                ConfigNode expectedPart = expectedParts[i], loaded = loadedParts[i];
                // These keys must be identical string sequences; no numeric or bool tolerance
                // applies.
                string[] structural = { "part", "link", "sym", "attN", "srfN", "attm" };
                foreach (string key in structural)
                    if (!expectedPart.GetValues(key).SequenceEqual(loaded.GetValues(key), StringComparer.Ordinal))
                        throw new InvalidOperationException("The part identity or attachment changed: " + expectedPart.GetValue("part"));
                Dictionary<string, ConfigNode> expectedResources = Resources(expectedPart.GetNodes("RESOURCE")),
                    loadedResources = Resources(loaded.GetNodes("RESOURCE"));
                if (expectedResources.Count != loadedResources.Count || expectedResources.Any(item => !loadedResources.ContainsKey(item.Key)))
                    throw new InvalidOperationException("The part resource list changed: " + expectedPart.GetValue("part"));
                foreach (KeyValuePair<string, ConfigNode> expectedResource in expectedResources)
                    VerifyValues(null, expectedResource.Value, loadedResources[expectedResource.Key]);
                VerifyEditedValues(baseParts[i], expectedPart, loaded);
            }
        }

        /// <summary>
        /// Recurses through non-resource children by position, verifying only those that differ
        /// from the baseline; expected children past the baseline's count are skipped. Children of
        /// an ACTIONS or AXISGROUPS node are compared with that kind's binding types, others with
        /// none.
        /// </summary>
        private static void VerifyEditedValues(ConfigNode before, ConfigNode expected, ConfigNode actual, string bindingKind = null)
        {
            VerifyValues(before, expected, actual, bindingKind);
            ConfigNode[] baseNodes = before.nodes.Cast<ConfigNode>().Where(node => node.name != "RESOURCE").ToArray();
            ConfigNode[] expectedNodes = expected.nodes.Cast<ConfigNode>().Where(node => node.name != "RESOURCE").ToArray();
            ConfigNode[] actualNodes = actual.nodes.Cast<ConfigNode>().Where(node => node.name != "RESOURCE").ToArray();
            for (int i = 0; i < expectedNodes.Length; i++)
            {
                if (i >= baseNodes.Length || SameData(baseNodes[i], expectedNodes[i])) continue;
                if (i >= actualNodes.Length || !SameIdentity(expectedNodes[i], actualNodes[i])) throw new InvalidOperationException("An edited module or binding is missing.");
                string childBindingKind = expected.name == "ACTIONS" || expected.name == "AXISGROUPS" ? expected.name : null;
                VerifyEditedValues(baseNodes[i], expectedNodes[i], actualNodes[i], childBindingKind);
            }
        }

        /// <summary>
        /// With before null, only name and resource fields are compared; otherwise keys unchanged
        /// from the baseline are skipped. Loaded values must have the same count and each be
        /// equivalent.
        /// </summary>
        private static void VerifyValues(ConfigNode before, ConfigNode expected, ConfigNode actual, string bindingKind = null)
        {
            foreach (string key in expected.values.Cast<ConfigNode.Value>().Select(value => value.name).Distinct(StringComparer.Ordinal))
            {
                if (before == null && key != "name" && !ResourceFields.Contains(key)) continue;
                string[] values = expected.GetValues(key);
                if (before != null && values.SequenceEqual(before.GetValues(key), StringComparer.Ordinal)) continue;
                string[] loaded = actual.GetValues(key);
                Type binding = bindingKind == null ? null : BindingType(bindingKind, key);
                if (values.Length != loaded.Length || values.Where((value, index) => !EquivalentValue(key, value, loaded[index], binding)).Any())
                    throw new InvalidOperationException("KSP did not retain the value of " + key + ".");
            }
        }

        /// <summary>
        /// Equivalent when equal as text, as the same member of an enum binding, as the same bool
        /// ignoring case ("True" and "true"), or as the same double. Outside amount and maxAmount,
        /// numbers below 16777216 in magnitude also match when equal after rounding to float, e.g.
        /// "0.1" and "0.100000001490116".
        /// </summary>
        private static bool EquivalentValue(string key, string expected, string actual, Type binding)
        {
            if (expected == actual) return true;
            if (binding != null && binding.IsEnum)
                return ValidTypedValue(binding, expected) && ValidTypedValue(binding, actual) && Enum.Parse(binding, expected).Equals(Enum.Parse(binding, actual));
            bool expectedBool, actualBool;
            if (bool.TryParse(expected, out expectedBool) && bool.TryParse(actual, out actualBool)) return expectedBool == actualBool;
            double expectedNumber, actualNumber;
            return PropertyOverrides.TryNumber(expected, out expectedNumber) && PropertyOverrides.TryNumber(actual, out actualNumber) &&
                (expectedNumber == actualNumber || (key != "amount" && key != "maxAmount" && Math.Abs(expectedNumber) < 16777216d && Math.Abs(actualNumber) < 16777216d && (float)expectedNumber == (float)actualNumber));
        }

        /// <summary>
        /// Strict ordered comparison: names, values and children must match in the same order and
        /// case, so swapping two values counts as a change. A null on either side returns false,
        /// even when both are null.
        /// </summary>
        internal static bool SameData(ConfigNode left, ConfigNode right)
        {
            if (left == null || right == null || left.name != right.name || left.values.Count != right.values.Count || left.nodes.Count != right.nodes.Count)
                return false;
            for (int i = 0; i < left.values.Count; i++)
                if (left.values[i].name != right.values[i].name || left.values[i].value != right.values[i].value) return false;
            for (int i = 0; i < left.nodes.Count; i++)
                if (!SameData(left.nodes[i], right.nodes[i])) return false;
            return true;
        }
    }
}
