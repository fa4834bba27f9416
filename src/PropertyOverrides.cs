/*
 * Keeps per-module property overrides and enable flags in weak tables keyed by the live module,
 * writes them into a CRAFTSETTINGS_PROPERTIES child node whenever a module saves, and reapplies
 * them when a module loads and when its part finishes starting. The Harmony patches set up by
 * Install drive that save, load and start cycle, and also hook stageability updates and a float
 * slider. The editing helpers change live parts and record what they change in the same tables, so
 * the changes persist. Before an edit, CaptureEdit takes a snapshot of resources, module state,
 * transforms and attachments. TryRestore can roll the edit back only while the editor still holds
 * the same ship, root and part set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
namespace CraftSettings{public static class PropertyOverrides{
/// <summary>
/// The weak table lets an entry vanish with its module. Each State holds an optional enable
/// override and the field values written by SetField or loaded from a save, in the text form
/// produced by Format.
/// </summary>
private static readonly ConditionalWeakTable<PartModule,State> states=new ConditionalWeakTable<PartModule,State>();
/// <summary>
/// Reflection lookups of private fields can yield null, and RestoreEngineMode checks both before
/// switching modes.
/// </summary>
private static readonly FieldInfo primaryEngineField=typeof(MultiModeEngine).GetField("primaryEngine",BindingFlags.Instance|BindingFlags.NonPublic);
private static readonly FieldInfo secondaryEngineField=typeof(MultiModeEngine).GetField("secondaryEngine",BindingFlags.Instance|BindingFlags.NonPublic);
/// <summary>
/// Remembers capacity, amount and flow of each resource that SetResourcesDisabled zeroed, so that
/// re-enabling can put them back.
/// </summary>
private static readonly ConditionalWeakTable<PartResource,FuelState> fuelStates=new ConditionalWeakTable<PartResource,FuelState>();
/// <summary>
/// RefreshEngineStage runs as a postfix of UpdateStageability and also calls UpdateStageability
/// itself, so this per-thread flag stops it from re-entering. CaptureEdit must run before the edit
/// it should undo.
/// </summary>
[ThreadStatic]private static bool updatingStage;public static EditSnapshot CaptureEdit(ShipConstruct ship,IEnumerable<Part> targets,bool resourcesOnly=false){return new EditSnapshot(ship,targets,resourcesOnly);}
/// <summary>
/// Turns an exception into a "Type: message" entry, so one failed restore step does not stop the
/// steps after it.
/// </summary>
private static void Attempt(List<string> failures,Action action){try{action();}catch(Exception error){failures.Add(error.GetType().Name+": "+error.Message);}}
/// <summary>
/// A shallow array clone is enough because Capturable only admits arrays of value types or strings.
/// Without it, the snapshot would share the live array.
/// </summary>
private static object CopyValue(object value){var array=value as Array;return array==null?value:array.Clone();}
/// <summary>
/// Admits null, strings, value types and arrays of value types or strings. Other reference values
/// are skipped, because a snapshot could only hold a shared reference to them.
/// </summary>
private static bool Capturable(object value){if(value==null||value is string||value.GetType().IsValueType)return true;var array=value as Array;return array!=null&&(array.GetType().GetElementType().IsValueType||array.GetType().GetElementType()==typeof(string));}
/// <summary>
/// Copies the dictionary entries so that later edits to the live State do not reach the snapshot.
/// </summary>
private static State CopyState(State source){var copy=new State{Enabled=source.Enabled};foreach(var value in source.Values)copy.Values.Add(value.Key,value.Value);return copy;}
public sealed class EditSnapshot
{
    private readonly EditorLogic editor;private readonly ShipConstruct ship;private readonly Part root;private readonly HashSet<Part> originalParts;
    private readonly Part[] targets;private readonly PartEditState[] parts;private readonly TransformEditState[] transforms;private readonly PoseEditState[] poses;
    public EditSnapshot(ShipConstruct owner,IEnumerable<Part> selected,bool resourcesOnly)
    {
        // Editor, ship, root and part set are kept by reference so IsCurrent can later detect a
        // changed or rebuilt craft.
        editor=EditorLogic.fetch;ship=owner;root=EditorLogic.RootPart;originalParts=owner==null?new HashSet<Part>():new HashSet<Part>(owner.parts);
        // Distinct drops duplicates, such as a part listed both as the selection and as its own
        // counterpart. A null selection becomes empty and is rejected below.
        targets=(selected??Enumerable.Empty<Part>()).Distinct().ToArray();
        if(targets.Length==0||!IsCurrent)throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");
        parts=targets.Select(part=>new PartEditState(part,resourcesOnly)).ToArray();
        var transformSet=new HashSet<Transform>();var partSet=new HashSet<Part>();
        // Geometry is captured only for full edits. It covers every child transform and child
        // part, inactive ones included, plus the whole parent chain up to the root. The seen set
        // ends the walk if the parent chain ever loops.
        if(!resourcesOnly)foreach(var target in targets)
        {
            foreach(var transformValue in target.GetComponentsInChildren<Transform>(true))if(transformValue!=null)transformSet.Add(transformValue);
            foreach(var partValue in target.GetComponentsInChildren<Part>(true))if(partValue!=null)partSet.Add(partValue);
            var seen=new HashSet<Part>();
            for(var parent=target;parent!=null&&seen.Add(parent);parent=parent.parent){partSet.Add(parent);transformSet.Add(parent.transform);}
        }
        // Each transform and part gets one state, even when several targets share it.
        transforms=transformSet.Select(value=>new TransformEditState(value)).ToArray();poses=partSet.Select(value=>new PoseEditState(value)).ToArray();
    }
    public bool IsCurrent
    {
        get
        {
            // Every comparison is by reference, so a reloaded editor or a new root makes the
            // snapshot stale even if the craft looks the same.
            if(editor==null||!ReferenceEquals(EditorLogic.fetch,editor)||ship==null||!ReferenceEquals(editor.ship,ship)||!ReferenceEquals(EditorLogic.RootPart,root))return false;
            var present=new HashSet<Part>(ship.parts);
            // SetEquals means adding or removing any part after capture invalidates the snapshot.
            // A null entry in the part list does too.
            if(root==null||!present.Contains(root)||!present.SetEquals(originalParts)||!present.All(part=>part!=null))return false;
            return targets.All(part=>part!=null&&present.Contains(part));
        }
    }
    public bool TryRestore(out string error)
    {
        // A stale snapshot changes nothing and reports why.
        error="";if(!IsCurrent){error="편집 중인 기체가 바뀌어 이전 기체 복구를 건너뛰었습니다.";return false;}
        var failures=new List<string>();
        // Parts (modules and resources) go first, then attachments, then transforms. Refresh runs
        // last so the window and staging see the restored values. Only the first five failures
        // reach the error text.
        foreach(var state in parts)Attempt(failures,()=>state.Restore(failures));
        foreach(var pose in poses)Attempt(failures,pose.Restore);
        foreach(var shape in transforms)Attempt(failures,shape.Restore);
        foreach(var state in parts)Attempt(failures,()=>state.Refresh(failures));
        if(failures.Count==0)return true;
        error=string.Join("; ",failures.Take(5).ToArray());return false;
    }
}
private sealed class ResourceEditState
{
    /// <summary>
    /// Holds every field that Restore writes back, including the internal flow fields and a copy of
    /// any fuelStates record.
    /// </summary>
    private readonly PartResource resource;private readonly Part part;private readonly PartResourceDefinition info;private readonly string name;private readonly double amount,capacity;private readonly bool flow,tweakable,visible,hide,simulation;private readonly PartResource.FlowMode flowMode;private readonly FuelState fuel;
    public ResourceEditState(PartResource value)
    {
        resource=value;part=value.part;info=value.info;name=value.resourceName;
        // info.id becomes the dictionary key when the resource is restored, so a resource without
        // a definition cannot be captured.
        if(info==null)throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");
        amount=value.amount;capacity=value.maxAmount;flow=value._flowState;tweakable=value.isTweakable;visible=value.isVisible;hide=value.hideFlow;simulation=value.simulationResource;flowMode=value._flowMode;
        // The record is copied, so later changes to the live fuelStates entry do not alter the
        // snapshot.
        FuelState recorded;if(fuelStates.TryGetValue(value,out recorded))fuel=new FuelState{Maximum=recorded.Maximum,Amount=recorded.Amount,Flow=recorded.Flow};
    }
    public void Restore(PartResourceList list)
    {
        resource.part=part;resource.info=info;resource.resourceName=name;resource.amount=amount;resource.maxAmount=capacity;resource._flowState=flow;
        resource.isTweakable=tweakable;resource.isVisible=visible;resource.hideFlow=hide;resource.simulationResource=simulation;resource._flowMode=flowMode;
        // ConditionalWeakTable.Add throws on an existing key, hence Remove first. A resource that
        // had no record at capture ends up with none.
        fuelStates.Remove(resource);if(fuel!=null)fuelStates.Add(resource,new FuelState{Maximum=fuel.Maximum,Amount=fuel.Amount,Flow=fuel.Flow});
        // The same PartResource object is put back under its definition id. A false result from
        // the add is turned into an exception.
        if(!list.dict.Add(info.id,resource))throw new InvalidOperationException("자원 복구 실패: "+name);
    }
}
private sealed class ResourceListEditState
{
    private readonly ResourceEditState[] items;private readonly bool existed;
    /// <summary>
    /// existed records whether the list was null at capture, so Restore can tell a lost list from
    /// one that never existed.
    /// </summary>
    public ResourceListEditState(PartResourceList list){existed=list!=null;items=list==null?new ResourceEditState[0]:list.Select(value=>new ResourceEditState(value)).ToArray();}
    public void Restore(PartResourceList list,List<string> failures)
    {
        // Null then and null now is not a failure. A list that existed but is now null is reported
        // and skipped.
        if(list==null){if(existed)failures.Add("자원 목록 복구 실패");return;}
        // The list is cleared and refilled with the captured objects themselves, which keeps
        // resource identity. Each add is attempted separately.
        Attempt(failures,list.Clear);foreach(var item in items)Attempt(failures,()=>item.Restore(list));
    }
}
private sealed class FieldEditState
{
    private readonly FieldInfo field;private readonly object value;
    public FieldEditState(BaseField source,object value){field=source.FieldInfo;if(field==null)throw new InvalidOperationException("속성 변경 대상을 확인할 수 없습니다.");this.value=CopyValue(value);}
    /// <summary>
    /// object.Equals skips unchanged scalars. Arrays compare by reference, so they are always
    /// rewritten, again with a fresh copy so the snapshot stays private.
    /// </summary>
    public void Restore(PartModule module){if(object.Equals(field.GetValue(module),value))return;field.SetValue(module,CopyValue(value));}
}
private sealed class ActionEditState
{
    private readonly BaseAction action;private readonly bool active,editor,assignable;private readonly KSPActionGroup group;private readonly KSPActionGroup[] overrides;
    /// <summary>
    /// The override groups are cloned, so later changes to the live array do not alter the
    /// snapshot.
    /// </summary>
    public ActionEditState(BaseAction value){action=value;active=value.active;editor=value.activeEditor;assignable=value.noLongerAssignable;group=value.actionGroup;overrides=value.overrideGroups==null?null:(KSPActionGroup[])value.overrideGroups.Clone();}
    public void Restore(){action.active=active;action.activeEditor=editor;action.noLongerAssignable=assignable;action.actionGroup=group;action.overrideGroups=overrides==null?null:(KSPActionGroup[])overrides.Clone();}
}
private sealed class EventEditState
{
    private readonly BaseEvent item;private readonly bool active,flight,editor,uncommand,unfocused,assigned;
    public EventEditState(BaseEvent value){item=value;active=value.active;flight=value.guiActive;editor=value.guiActiveEditor;uncommand=value.guiActiveUncommand;unfocused=value.guiActiveUnfocused;assigned=value.assigned;}
    public void Restore(){item.active=active;item.guiActive=flight;item.guiActiveEditor=editor;item.guiActiveUncommand=uncommand;item.guiActiveUnfocused=unfocused;item.assigned=assigned;}
}
private sealed class ModuleEditState
{
    private readonly PartModule module;private readonly FieldEditState[] fields;private readonly ActionEditState[] actions;private readonly EventEditState[] events;
    private readonly State metadata;private readonly bool isEnabled,enabled,staging;private readonly bool? ignited;private readonly float throttle;
    private readonly ModuleReactionWheel.WheelState? wheel;
    public ModuleEditState(PartModule value)
    {
        module=value;var savedFields=new List<FieldEditState>();
        // Field values that Capturable rejects are left out and are not restored.
        foreach(BaseField item in value.Fields){var fieldValue=item.GetValue(value);if(Capturable(fieldValue))savedFields.Add(new FieldEditState(item,fieldValue));}
        fields=savedFields.ToArray();isEnabled=value.isEnabled;enabled=value.enabled;staging=value.stagingEnabled;
        actions=value.Actions==null?new ActionEditState[0]:value.Actions.Cast<BaseAction>().Select(item=>new ActionEditState(item)).ToArray();
        events=value.Events==null?new EventEditState[0]:value.Events.Cast<BaseEvent>().Select(item=>new EventEditState(item)).ToArray();
        // A copy of the module's override State, if it had one, is kept as metadata.
        State recorded;if(states.TryGetValue(value,out recorded))metadata=CopyState(recorded);
        // ignited stays null for non-engines, and Restore uses that as the marker for casting back
        // to ModuleEngines.
        var engine=value as ModuleEngines;if(engine!=null){ignited=engine.EngineIgnited;throttle=engine.currentThrottle;}
        var reaction=value as ModuleReactionWheel;if(reaction!=null)wheel=reaction.State;
    }
    public void Restore(List<string> failures)
    {
        if(module==null){failures.Add("모듈 복구 실패");return;}
        foreach(var field in fields)Attempt(failures,()=>field.Restore(module));
        // enabled is written only when it differs from the captured value. isEnabled and
        // stagingEnabled are always written.
        Attempt(failures,()=>{module.isEnabled=isEnabled;module.stagingEnabled=staging;if(module.enabled!=enabled)module.enabled=enabled;});
        foreach(var action in actions)Attempt(failures,action.Restore);
        foreach(var item in events)Attempt(failures,item.Restore);
        if(ignited!=null)Attempt(failures,()=>{var engine=(ModuleEngines)module;engine.EngineIgnited=ignited.Value;engine.currentThrottle=throttle;});
        if(wheel!=null)Attempt(failures,()=>{var item=(ModuleReactionWheel)module;item.State=wheel.Value;});
        // The live override entry is replaced with a copy of the captured one, or removed if the
        // module had none at capture.
        Attempt(failures,()=>{states.Remove(module);if(metadata!=null)states.Add(module,CopyState(metadata));});
    }
}
private sealed class PartEditState
{
    private readonly Part part;private readonly ResourceListEditState resources,simulation;private readonly ModuleEditState[] modules;
    private readonly bool staging;private readonly PartModule[] originalModules;private readonly bool resourcesOnly;
    public PartEditState(Part value,bool onlyResources)
    {
        part=value;resourcesOnly=onlyResources;resources=new ResourceListEditState(value.Resources);simulation=new ResourceListEditState(value.SimulationResources);staging=value.stagingOn;
        // Resource-only snapshots capture no modules, so module restore and the module-list check
        // are skipped.
        originalModules=onlyResources?new PartModule[0]:value.Modules.Cast<PartModule>().ToArray();
        modules=originalModules.Select(module=>new ModuleEditState(module)).ToArray();
    }
    public void Restore(List<string> failures)
    {
        // A changed module list is reported, but the captured modules are still restored.
        if(!resourcesOnly&&!new HashSet<PartModule>(part.Modules.Cast<PartModule>()).SetEquals(originalModules))failures.Add("모듈 목록 복구 실패");
        foreach(var item in modules)item.Restore(failures);
        resources.Restore(part.Resources,failures);simulation.Restore(part.SimulationResources,failures);if(!resourcesOnly)part.stagingOn=staging;
    }
    public void Refresh(List<string> failures)
    {
        Attempt(failures,()=>{if(part.PartActionWindow!=null)part.PartActionWindow.displayDirty=true;});
        // stagingOn is forced off before UpdateStageability runs, then the captured value is
        // written back. The same order appears in RefreshEngineStage when an icon is missing.
        if(!resourcesOnly)Attempt(failures,()=>{if(staging)part.stagingOn=false;part.UpdateStageability(false,true);part.stagingOn=staging;});
    }
}
private sealed class TransformEditState
{
    private readonly Transform transform,parent;private readonly Vector3 position,scale;private readonly Quaternion rotation;
    public TransformEditState(Transform value){transform=value;parent=value.parent;position=value.localPosition;rotation=value.localRotation;scale=value.localScale;}
    /// <summary>
    /// SetParent with false keeps the local values, which are then overwritten with the captured
    /// ones.
    /// </summary>
    public void Restore(){if(transform==null)throw new InvalidOperationException("부품 형상 복구 실패");transform.SetParent(parent,false);transform.localPosition=position;transform.localRotation=rotation;transform.localScale=scale;}
}
private sealed class PoseEditState
{
    private readonly Part part,parent,potential;private readonly Part[] children;private readonly AttachModes mode;
    private readonly Vector3 position,position0,orgPosition;private readonly Quaternion rotation,rotation0,orgRotation;
    private readonly AttachNode surface;private readonly AttachNode[] nodes;private readonly Part[] attached;private readonly uint[] ids;
    public PoseEditState(Part value)
    {
        part=value;parent=value.parent;potential=value.potentialParent;children=value.children.ToArray();mode=value.attachMode;
        position=value.attPos;position0=value.attPos0;rotation=value.attRotation;rotation0=value.attRotation0;orgPosition=value.orgPos;orgRotation=value.orgRot;
        // Stack nodes and the surface node are combined, with nulls dropped. attached and ids
        // below are index-aligned with this array.
        surface=value.srfAttachNode;nodes=(value.attachNodes??new List<AttachNode>()).Concat(surface==null?new AttachNode[0]:new[]{surface}).Where(node=>node!=null).ToArray();
        attached=nodes.Select(node=>node.attachedPart).ToArray();ids=nodes.Select(node=>node.attachedPartId).ToArray();
    }
    public void Restore()
    {
        if(part==null)throw new InvalidOperationException("부품 연결 복구 실패");
        // The children list is replaced wholesale with the captured order.
        part.parent=parent;part.potentialParent=potential;part.children.Clear();part.children.AddRange(children);
        part.attachMode=mode;part.attPos=position;part.attPos0=position0;part.attRotation=rotation;part.attRotation0=rotation0;part.orgPos=orgPosition;part.orgRot=orgRotation;part.srfAttachNode=surface;
        for(var index=0;index<nodes.Length;index++){nodes[index].attachedPart=attached[index];nodes[index].attachedPartId=ids[index];}
    }
}
#region 초기화
/// <summary>
/// Disabling saves each resource with capacity above 0 into fuelStates, then zeroes it with flow
/// off. For example, 400 capacity and 360 amount becomes a record {400, 360, flow} and 0/0. A
/// resource that is already zero keeps any older record.
/// </summary>
public static void SetResourcesDisabled(Part part,bool disabled)
{
    foreach(var resource in part.Resources)
    {
        if(disabled)
        {
            if(resource.maxAmount>0)
            {
                fuelStates.Remove(resource);
                fuelStates.Add(resource,new FuelState{Maximum=resource.maxAmount,Amount=resource.amount,Flow=resource.flowState});
            }
            resource.amount=0;resource.maxAmount=0;resource.flowState=false;continue;
        }
        // Enabling touches only resources whose capacity is exactly 0. One that has been given a
        // capacity since then is left as it is.
        if(resource.maxAmount!=0)continue;
        FuelState fuel;
        // The recorded values are used first, and the record stays in the table.
        if(fuelStates.TryGetValue(resource,out fuel))
        {
            resource.maxAmount=fuel.Maximum;resource.amount=fuel.Amount;resource.flowState=fuel.Flow;
            continue;
        }
        // Without a record, the prefab's resource of the same name supplies capacity and amount,
        // with flow on. If there is no match, the resource stays at zero.
        if(part.partInfo!=null&&part.partInfo.partPrefab!=null)
        {
            var original=part.partInfo.partPrefab.Resources.Cast<PartResource>().FirstOrDefault(r=>r.resourceName==resource.resourceName);
            if(original!=null){resource.maxAmount=original.maxAmount;resource.amount=original.amount;resource.flowState=true;}
        }
    }
}
public static void SetResourceAmounts(Part part,string name,double capacity,double amount)
{
    // The values are checked before anything is created. For example, capacity 100 with amount 150
    // throws and leaves the part unchanged.
    if(!ValidResourceAmount(capacity,amount))throw new ArgumentOutOfRangeException("amount");
    var resource=part.Resources.Cast<PartResource>().FirstOrDefault(r=>r.resourceName==name);
    // A missing resource is created from a RESOURCE node, and the values are then set again below.
    if(resource==null)
    {
        var definition=new ConfigNode("RESOURCE");
        definition.AddValue("name",name);
        definition.AddValue("maxAmount",capacity);
        definition.AddValue("amount",amount);
        definition.AddValue("flowState",true);
        resource=part.AddResource(definition);
        if(resource==null)throw new InvalidOperationException("자원을 추가하지 못했습니다.");
    }
    resource.maxAmount=capacity;
    // Goes through SetResourceAmount, which checks again against the capacity just written and
    // sets flow from the amount.
    SetResourceAmount(resource,amount);
}
public static Part[] EditTargets(Part selected,bool symmetry)
{
    // The selected part stays first, followed by its non-null symmetry counterparts with
    // duplicates removed.
    if(!symmetry)return new Part[]{selected};
    return new Part[]{selected}.Concat(selected.symmetryCounterparts.Where(p=>p!=null)).Distinct().ToArray();
}
public static void SetResourceAmount(PartResource resource,double amount)
{
    if(!ValidResourceAmount(resource.maxAmount,amount))throw new ArgumentOutOfRangeException("amount");
    resource.amount=amount;
    // Flow is on only while something is stored, so an amount of 0 turns flow off.
    resource.flowState=amount>0;
}
public static void RebuildResourceWindow(Part part)
{
    if(part==null||part.PartActionWindow==null)return;
    part.PartActionWindow.displayDirty=true;
}
public static void RemoveResource(Part part,string name)
{
    // ToArray takes a copy because the resource list is modified inside the loop. Each matching
    // resource loses its window control first.
    foreach(var resource in part.Resources.Cast<PartResource>().Where(r=>r.resourceName==name).ToArray())
    {
        if(part.PartActionWindow!=null)part.PartActionWindow.RemoveResourceControlEditor(resource);
        part.RemoveResource(resource);
        // If the part call left the resource in the list, it is removed directly.
        if(part.Resources.Cast<PartResource>().Contains(resource))part.Resources.Remove(resource);
    }
    if(part.SimulationResources!=null)part.SimulationResources.Remove(name);
    // Afterwards, any resource left with that name is an error.
    if(part.Resources.Cast<PartResource>().Any(r=>r.resourceName==name))throw new InvalidOperationException("자원 제거 실패: "+name);
    if(part.PartActionWindow!=null)part.PartActionWindow.displayDirty=true;
}
/// <summary>
/// Sets each supported or engine-related module back to its prefab values and rebuilds all
/// resources from the prefab. The reset values are recorded as overrides through SetField.
/// </summary>
public static void ResetPartProperties(Part part)
{
    var prefab=part.partInfo.partPrefab;var indexes=new Dictionary<string,int>();
    foreach(PartModule module in part.Modules)
    {
        if(!Supported(module)&&!EngineRelatedName(module.GetType().Name))continue;
        // Modules are paired with prefab modules by occurrence among those sharing a moduleName.
        // With two ModuleEngines, the first takes index 0 and the second index 1. A missing key
        // leaves index at 0.
        var name=module.moduleName;int index;indexes.TryGetValue(name,out index);indexes[name]=index+1;
        var source=prefab.Modules.Cast<PartModule>().Where(m=>m.moduleName==name).Skip(index).FirstOrDefault();
        if(source==null)continue;
        foreach(BaseField moduleField in module.Fields)
        {
            var field=source.Fields[moduleField.name];
            if(field==null)continue;
            var value=field.GetValue(source);if(value==null)continue;
            var type=value.GetType();
            // Only float, double, int, bool and Vector2 values are reset, plus editor-visible
            // string fields of ModulePartFirework.
            if(type!=typeof(float)&&type!=typeof(double)&&type!=typeof(int)&&type!=typeof(bool)&&type!=typeof(Vector2)&&!(module.GetType().Name=="ModulePartFirework"&&type==typeof(string)&&moduleField.guiActiveEditor))continue;
            // Fields hidden in the editor and not persisted are skipped, except gimbalRange with its
            // four axis ranges, and maxShots.
            if(!moduleField.guiActiveEditor&&!moduleField.isPersistant&&!moduleField.name.StartsWith("gimbalRange",StringComparison.Ordinal)&&moduleField.name!="maxShots")continue;
            if(moduleField.name=="stagingEnabled")continue;
            // fireworkShots is refilled from the prefab's maxShots field.
            if(module.GetType().Name=="ModulePartFirework"&&moduleField.name=="fireworkShots"){value=source.GetType().GetField("maxShots").GetValue(source);}
            SetField(module,moduleField,value);
        }
        var state=states.GetOrCreateValue(module);
        // Clearing Enabled means no enable override is saved. The field values recorded just above
        // remain.
        state.Enabled=null;
        // Engine-related modules and parachutes take the prefab's enable state directly.
        if(EngineRelatedName(module.GetType().Name))ApplyModuleEnabled(module,source.isEnabled);
        if(module is ModuleParachute){module.isEnabled=source.isEnabled;module.stagingEnabled=source.stagingEnabled;}
    }
    // Every resource is removed and re-created from the prefab's saved RESOURCE nodes.
    foreach(var r in part.Resources.Cast<PartResource>().ToArray())RemoveResource(part,r.resourceName);
    foreach(var source in prefab.Resources)
    {
        var node=new ConfigNode("RESOURCE");source.Save(node);part.AddResource(node);
    }
    part.UpdateStageability(false,true);
    if(part.PartActionWindow!=null)part.PartActionWindow.displayDirty=true;
}
/// <summary>
/// Ready turns true only after every patch in Install succeeds. Error holds the last failure.
/// </summary>
public static bool Ready{get;private set;}public static string Error{get;private set;}
public static bool EngineRelatedName(string name)
{
    // Exclusions are checked first. For example, a name containing "cargo" in any case is never
    // engine-related, while "ModuleEnginesFX" passes the prefix test.
    if(name=="FXModuleAnimateThrottle"||name.IndexOf("Cargo",StringComparison.OrdinalIgnoreCase)>=0)return false;
    return name.StartsWith("ModuleEngines",StringComparison.Ordinal)||name=="MultiModeEngine"||name=="ModuleGimbal"||name=="ModuleAlternator"||name=="ModuleSurfaceFX"||name=="ModuleAnimateHeat";
}
public static bool Supported(PartModule module)
{
    var name=module.GetType().Name;
    return module is ModuleParachute||module is ModuleDecouple||module is ModuleAnchoredDecoupler||module is ModuleReactionWheel||module is ModuleEngines||module is ModuleGimbal||name=="ModulePartFirework"||name.StartsWith("ModuleWheel",StringComparison.Ordinal)||name.StartsWith("ModuleRoboticServo",StringComparison.Ordinal)||name=="ModuleRoboticRotationServo";
}
public static void Install()
{
    // A successful install is not repeated. After a failure Ready stays false, so a later call
    // tries again.
    if(Ready)return;
    try
    {
        var harmony=new Harmony("CraftSettings.PartProperties");
        // The postfixes are private static methods found by name. Harmony fills __instance with
        // the patched object and __0 with the first argument.
        harmony.Patch(AccessTools.Method(typeof(PartModule),"Save",new[]{typeof(ConfigNode)}),postfix:new HarmonyMethod(typeof(PropertyOverrides),"AfterSave"));
        harmony.Patch(AccessTools.Method(typeof(PartModule),"Load",new[]{typeof(ConfigNode)}),postfix:new HarmonyMethod(typeof(PropertyOverrides),"AfterLoad"));
        harmony.Patch(AccessTools.Method(typeof(Part),"ModulesOnStartFinished"),postfix:new HarmonyMethod(typeof(PropertyOverrides),"AfterPartStart"));
        harmony.Patch(AccessTools.Method(typeof(Part),"UpdateStageability"),postfix:new HarmonyMethod(typeof(PropertyOverrides),"RefreshEngineStage"));
        harmony.Patch(AccessTools.Method(typeof(UIPartActionFloatRange),"SetSliderValue",new[]{typeof(float)}),prefix:new HarmonyMethod(typeof(PropertyOverrides),"PreserveSignedSliderValue"));
        Ready=true;
    }
    catch(Exception error){Error=error.GetType().FullName+": "+error.Message;try{UnityEngine.Debug.LogException(error);}catch{}}
}
#endregion
#region 값
/// <summary>
/// Uses invariant culture with no thousands separators, so "1.5" parses and "1,5" fails. NaN and
/// infinities are rejected.
/// </summary>
public static bool TryNumber(string text,out double number){return double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out number)&&!double.IsNaN(number)&&!double.IsInfinity(number);}
public static bool ValidResourceAmounts(double capacity,double amount){return ValidResourceAmount(capacity,amount);}
/// <summary>
/// Only finiteness and amount ≤ capacity are checked. For example, with capacity 10, amount 10
/// passes and 10.5 fails.
/// </summary>
public static bool ValidResourceAmount(double capacity,double amount){return!double.IsNaN(capacity)&&!double.IsInfinity(capacity)&&!double.IsNaN(amount)&&!double.IsInfinity(amount)&&amount<=capacity;}
/// <summary>
/// This prefix returns false to skip the original SetSliderValue. It does so only for a negative
/// value on thrustPercentage or authorityLimiter that is below the control's minimum. The slider is
/// then moved to its own minimum without notifying listeners. For example, -20 against a minimum of
/// 0 leaves the field alone and pins the slider.
/// </summary>
private static bool PreserveSignedSliderValue(UIPartActionFloatRange __instance,float __0)
{
    if(__0>=0||__instance.Field==null||__instance.slider==null)return true;
    var name=__instance.Field.name;
    if(name!="thrustPercentage"&&name!="authorityLimiter")return true;
    // The range comes from the editor control in the editor and from the flight control elsewhere.
    var range=(HighLogic.LoadedSceneIsEditor?__instance.Field.uiControlEditor:__instance.Field.uiControlFlight) as UI_FloatRange;
    if(range==null||__0>=range.minValue)return true;
    __instance.slider.SetValueWithoutNotify(__instance.slider.minValue);
    return false;
}
public static object ParseValue(string text,Type type)
{
    // bool.Parse throws on anything but "true" or "false" in any letter case, which ParseValue's
    // callers must handle.
    if(type==typeof(string))return text;if(type==typeof(bool))return bool.Parse(text);
    double number;
    if(type==typeof(Vector2))
    {
        // Vector2 text is "min,max". Invariant parsing uses '.' for decimals, so "-15,15" splits
        // cleanly into (-15, 15).
        var parts=text.Split(new[]{','});double y;
        if(parts.Length!=2||!TryNumber(parts[0],out number)||!TryNumber(parts[1],out y)||Math.Abs(number)>float.MaxValue||Math.Abs(y)>float.MaxValue)
            throw new FormatException("최소,최대 형식으로 숫자 두 개를 입력하세요.");
        return new Vector2((float)number,(float)y);
    }
    if(!TryNumber(text,out number))throw new FormatException("유한한 숫자를 입력하세요.");
    if(type==typeof(float)){if(Math.Abs(number)>float.MaxValue)throw new OverflowException("숫자가 너무 큽니다.");return (float)number;}
    if(type==typeof(double))return number;
    if(type==typeof(int))
    {
        // Whole values only: "3.0" becomes 3 and "3.5" is rejected, as are values beyond the int
        // range.
        if(number%1!=0||number<int.MinValue||number>int.MaxValue)throw new FormatException("정수 범위를 확인하세요.");
        return (int)number;
    }
    throw new InvalidOperationException("지원하지 않는 속성 형식입니다.");
}
public static string Format(object value)
{
    // "R" gives round-trip float text in the "x,y" shape that ParseValue reads back.
    if(value is Vector2){var vector=(Vector2)value;return vector.x.ToString("R",CultureInfo.InvariantCulture)+","+vector.y.ToString("R",CultureInfo.InvariantCulture);}
    return Convert.ToString(value,CultureInfo.InvariantCulture);
}
public static void SetField(PartModule module,BaseField field,object value)
{
    // The old value is read first so it can be passed to the change callback. A rejected set
    // throws before anything is recorded.
    var previous=field.GetValue(module);if(!field.SetValue(value,module))throw new InvalidOperationException("속성을 변경하지 못했습니다.");
    // The formatted value becomes an override that AfterSave will persist and Apply will reapply.
    states.GetOrCreateValue(module).Values[field.name]=Format(value);
    // Calling the editor callback with the previous value lets UI reactions run as if the user had
    // changed the field.
    if(field.uiControlEditor!=null&&field.uiControlEditor.onFieldChanged!=null)field.uiControlEditor.onFieldChanged(field,previous);
}
#endregion
#region 엔진
public static void SetEngineEnabled(ModuleEngines engine,bool enabled)
{
    // Every engine-related module on the part, such as a gimbal or an alternator, gets the same
    // recorded flag and state as the engine.
    foreach(PartModule module in engine.part.Modules)if(EngineRelatedName(module.GetType().Name)){states.GetOrCreateValue(module).Enabled=enabled;ApplyModuleEnabled(module,enabled);}
    // Enabling also re-applies the current mode of multi-mode engines.
    if(enabled)RestoreEngineMode(engine.part);
    // RefreshEngineStage is also called directly, on top of its run as a postfix of
    // UpdateStageability.
    engine.part.UpdateStageability(false,true);RefreshEngineStage(engine.part);
}
public static void SetParachuteEnabled(ModuleParachute parachute,bool enabled)
{
    states.GetOrCreateValue(parachute).Enabled=enabled;parachute.isEnabled=enabled;parachute.stagingEnabled=enabled;parachute.part.UpdateStageability(false,true);
}
/// <summary>
/// If any engine has a recorded flag, the result is the OR of the recorded flags alone. Otherwise
/// it is whether any engine is live-enabled. For example, one engine recorded false plus one
/// unrecorded enabled engine gives false.
/// </summary>
public static bool IsEngineEnabled(Part part)
{
    if(part==null)return false;
    bool recorded=false,value=false;
    foreach(var engine in part.Modules.OfType<ModuleEngines>())
    {
        State state;
        if(states.TryGetValue(engine,out state)&&state.Enabled!=null){recorded=true;value|=state.Enabled.Value;}
    }
    if(!recorded)return part.Modules.OfType<ModuleEngines>().Any(e=>e.isEnabled);
    return value;
}
private static void RestoreEngineMode(Part part)
{
    foreach(var multi in part.Modules.OfType<MultiModeEngine>())
    {
        State state;
        // Only modules whose recorded flag is true, and which are currently enabled, are touched.
        if(!states.TryGetValue(multi,out state)||state.Enabled!=true||!multi.isEnabled)continue;
        if(primaryEngineField==null||secondaryEngineField==null||primaryEngineField.GetValue(multi)==null||secondaryEngineField.GetValue(multi)==null)continue;
        // Re-selects whichever mode is running now, so the pair of engines matches that mode.
        if(multi.runningPrimary)multi.SetPrimary(false);else multi.SetSecondary(false);
    }
}
private static void ApplyModuleEnabled(PartModule module,bool enabled)
{
    module.isEnabled=enabled;module.enabled=enabled;module.stagingEnabled=enabled;
    // Actions become active and assignable, or inactive and unassignable, together with the
    // module.
    if(module.Actions!=null)foreach(BaseAction action in module.Actions){action.active=enabled;action.activeEditor=enabled;action.noLongerAssignable=!enabled;}
    if(module.Events!=null)foreach(BaseEvent item in module.Events)item.active=enabled;
    // Engines also pass through ApplyEngine, which additionally cuts ignition and throttle when
    // disabling.
    var engine=module as ModuleEngines;if(engine!=null)ApplyEngine(engine,enabled);
}
public static void RefreshEngineStage(Part __instance)
{
    if(updatingStage||__instance==null)return;
    var engines=__instance.Modules.OfType<ModuleEngines>().ToList();
    // Parts with no engine carrying a recorded flag are left to the game's own staging.
    if(engines.Count==0||!engines.Any(e=>{State s;return states.TryGetValue(e,out s)&&s.Enabled!=null;}))return;
    updatingStage=true;
    try
    {
        bool anyEnabled=engines.Any(e=>e.isEnabled);
        // With every engine disabled, the part leaves staging and its stack icon is removed.
        if(!anyEnabled){__instance.stagingOn=false;if(__instance.stackIcon!=null)__instance.stackIcon.RemoveIcon(true);return;}
        bool enabledStaging=engines.Any(e=>e.isEnabled&&e.stagingEnabled);
        bool iconMissing=__instance.stackIcon!=null&&__instance.stackIcon.StageIcon==null;
        // Staging is rebuilt only when an enabled engine wants to stage and the part is unstaged
        // or has a stack icon without a stage icon. The flag set above keeps the postfix from
        // running again, and finally clears it even after the early return.
        if(enabledStaging&&(!__instance.stagingOn||iconMissing)){if(iconMissing)__instance.stagingOn=false;__instance.UpdateStageability(false,true);}
    }
    finally{updatingStage=false;}
}
private static void ApplyEngine(ModuleEngines engine,bool enabled)
{
    engine.isEnabled=enabled;engine.enabled=enabled;engine.stagingEnabled=enabled;
    if(!enabled){engine.EngineIgnited=false;engine.currentThrottle=0;}
    if(engine.Actions!=null)foreach(BaseAction action in engine.Actions){action.active=enabled;action.activeEditor=enabled;action.noLongerAssignable=!enabled;}
    if(engine.Events!=null)foreach(BaseEvent item in engine.Events)item.active=enabled;
}
#endregion
#region 저장
private static void AfterSave(PartModule __instance,ConfigNode __0)
{
    // Modules without an override entry save unchanged.
    State state;if(!states.TryGetValue(__instance,out state))return;
    if(state.Enabled!=null&&(EngineRelatedName(__instance.GetType().Name)||__instance is ModuleParachute))
    {
        // The live enable values overwrite the module's own saved keys, creating them if they are
        // missing.
        __0.SetValue("isEnabled",__instance.isEnabled,true);__0.SetValue("stagingEnabled",__instance.stagingEnabled,true);
    }
    // Removing old nodes first keeps repeated saves from stacking duplicate blocks.
    __0.RemoveNodes("CRAFTSETTINGS_PROPERTIES");
    var node=__0.AddNode("CRAFTSETTINGS_PROPERTIES");
    // Parachutes use the key moduleEnabled, while every other module uses engineEnabled, and
    // AfterLoad reads the same split.
    if(state.Enabled!=null)node.AddValue(__instance is ModuleParachute?"moduleEnabled":"engineEnabled",state.Enabled.Value);
    foreach(var pair in state.Values){var field=node.AddNode("FIELD");field.AddValue("name",pair.Key);field.AddValue("value",pair.Value);}
}
private static void AfterLoad(PartModule __instance,ConfigNode __0)
{
    var node=__0.GetNode("CRAFTSETTINGS_PROPERTIES");
    // A loaded module without the block drops any entry it had, so stale overrides do not survive
    // a reload.
    if(node==null){states.Remove(__instance);return;}
    var state=states.GetOrCreateValue(__instance);state.Values.Clear();
    // A missing or unreadable flag becomes null, meaning no enable override.
    bool enabled;state.Enabled=bool.TryParse(node.GetValue(__instance is ModuleParachute?"moduleEnabled":"engineEnabled"),out enabled)?(bool?)enabled:null;
    foreach(var field in node.GetNodes("FIELD"))if(field.HasValue("name")&&field.HasValue("value"))state.Values[field.GetValue("name")]=field.GetValue("value");
    Apply(__instance);
}
private static void AfterStart(PartModule __instance){Apply(__instance);}
/// <summary>
/// Runs once the part's modules have started. It reapplies every module's overrides and the
/// multi-mode state.
/// </summary>
private static void AfterPartStart(Part __instance)
{
    foreach(PartModule module in __instance.Modules)Apply(module);RestoreEngineMode(__instance);
    // UpdateStageability runs only when an engine or parachute has a recorded flag.
    // RefreshEngineStage, which shares that line after the if, runs every time.
    if(__instance.Modules.Cast<PartModule>().Any(e=>{if(e is ModuleEngines||e is ModuleParachute){State s;return states.TryGetValue(e,out s)&&s.Enabled!=null;}return false;}))__instance.UpdateStageability(false,true);RefreshEngineStage(__instance);
}
private static void Apply(PartModule module)
{
    State state;if(!states.TryGetValue(module,out state))return;
    foreach(var pair in state.Values)
    {
        try
        {
            var field=module.Fields[pair.Key];
            // Each stored string is parsed to the type of the field's current value. A null
            // current value, bad text or an unsupported type throws, and the entry is logged and
            // skipped.
            if(field!=null)field.SetValue(ParseValue(pair.Value,field.GetValue(module).GetType()),module);
        }
        catch(Exception e){UnityEngine.Debug.LogWarning("[CraftSettings] Property "+pair.Key+": "+e.Message);}
    }
    // The recorded flag is pushed onto engine-related modules in full, but parachutes get only
    // isEnabled and stagingEnabled.
    if(state.Enabled!=null&&EngineRelatedName(module.GetType().Name))ApplyModuleEnabled(module,state.Enabled.Value);
    if(state.Enabled!=null&&module is ModuleParachute){module.isEnabled=state.Enabled.Value;module.stagingEnabled=state.Enabled.Value;}
}
private sealed class State
{
    /// <summary>
    /// null means no enable override. A value means SetEngineEnabled, SetParachuteEnabled or a
    /// loaded save set one.
    /// </summary>
    public bool? Enabled;
    /// <summary>
    /// Maps field names to Format text. One entry per field, where a later write replaces the
    /// earlier one.
    /// </summary>
    public readonly Dictionary<string,string> Values=new Dictionary<string,string>();
}
/// <summary>
/// A resource's capacity, amount and flow, saved before SetResourcesDisabled zeroed it.
/// </summary>
private sealed class FuelState
{
    public double Maximum;
    public double Amount;
    public bool Flow;
}
#endregion
}}
