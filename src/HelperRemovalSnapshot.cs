/*
 * Records the editor craft's part graph (parent, child and symmetry lists, attach-node links,
 * attach data, transform parent, pose and active flag) so that helper parts carrying
 * ModuleCraftRulerMarker or ModuleCraftReferenceImage can be detached and put back later. The
 * constructor captures every ship part plus any extra parts and checks the capture at once. Detach
 * validates the targets, strips links to them, and returns a second snapshot of the detached
 * state. TryRestore writes the recorded values back and verifies the result. Any change to the
 * editor, ship, root, selected part or recorded links makes the checks throw
 * InvalidOperationException.
 */
using System;using System.Collections.Generic;using System.Linq;using UnityEngine;
namespace CraftSettings {
 sealed class HelperRemovalSnapshot {
  public static bool Busy;
  readonly EditorLogic editor;
  readonly ShipConstruct ship;
  readonly Part root;
  readonly Part selected;
  readonly Part[] members;
  readonly State[] states;
  /// <summary>
  /// Remembers the part and id that one attach node pointed at, so later code can compare that link
  /// or put it back.
  /// </summary>
  sealed class Node {
   readonly AttachNode node;
   readonly Part part;
   readonly uint id;
   public Node(AttachNode value) { node=value;part=value.attachedPart;id=value.attachedPartId; }
   public bool Matches() { return node.attachedPart==part&&node.attachedPartId==id; }
   public void Restore() { node.attachedPart=part;node.attachedPartId=id; }
  }
  sealed class State {
   /// <summary>
   /// transformParent and active are mutable so ExpectParent and ExpectActive can move the expected
   /// values ahead of a deliberate change.
   /// </summary>
   public readonly Part part;readonly Part parent;readonly Part potential;readonly Part compoundTarget;readonly Part[] children;readonly Part[] symmetry;readonly AttachNode[] attachNodes;readonly AttachNode surface;readonly Node[] nodes;readonly AttachModes mode;readonly Vector3 attachment;readonly Quaternion attRotation;readonly Quaternion attRotation0;public Transform transformParent;public readonly Vector3 position;public readonly Quaternion rotation;public bool active;
   public State(Part value) {
    // A part can list its surface node among attachNodes as well, so Distinct keeps one Node per
    // attach node.
    if (value==null)throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");part=value;parent=value.parent;potential=value.potentialParent;children=value.children.ToArray();symmetry=value.symmetryCounterparts.ToArray();attachNodes=value.attachNodes.ToArray();surface=value.srfAttachNode;nodes=attachNodes.Where(n=>n!=null).Concat(surface==null?new AttachNode[0]:new[]{surface}).Distinct().Select(n=>new Node(n)).ToArray();mode=value.attachMode;attachment=value.attPos0;attRotation=value.attRotation;attRotation0=value.attRotation0;transformParent=value.transform.parent;position=value.transform.position;rotation=value.transform.rotation;active=value.gameObject.activeSelf;var c=value as CompoundPart;compoundTarget=c==null?null:c.target;
   }
   public bool Matches(bool ignoreVisual=false) {
    // When ignoreVisual is true, transform parent, position, rotation and the active flag are
    // skipped, but every link and attach field must still match.
    var compound=part as CompoundPart;return part!=null&&part.parent==parent&&part.potentialParent==potential&&part.children.SequenceEqual(children)&&part.symmetryCounterparts.SequenceEqual(symmetry)&&part.attachNodes.SequenceEqual(attachNodes)&&part.srfAttachNode==surface&&nodes.All(n=>n.Matches())&&part.attachMode==mode&&part.attPos0.Equals(attachment)&&part.attRotation.Equals(attRotation)&&part.attRotation0.Equals(attRotation0)&&(ignoreVisual||(part.transform.parent==transformParent&&Near(part.transform.position,position)&&Near(part.transform.rotation,rotation)&&part.gameObject.activeSelf==active))&&(compound==null||compound.target==compoundTarget);
   }
   /// <summary>
   /// Each axis may differ by at most 0.0001, so positions (1, 2, 3) and (1.00005, 2, 3) still
   /// match.
   /// </summary>
   static bool Near(Vector3 a,Vector3 b) { return Math.Abs(a.x-b.x)<=0.0001f&&Math.Abs(a.y-b.y)<=0.0001f&&Math.Abs(a.z-b.z)<=0.0001f; }
   static bool Near(Quaternion a,Quaternion b) { return Math.Abs(a.x-b.x)<=0.00001f&&Math.Abs(a.y-b.y)<=0.00001f&&Math.Abs(a.z-b.z)<=0.00001f&&Math.Abs(a.w-b.w)<=0.00001f; }
   public void RestoreMetadata() {
    // Transforms and active flags are left alone here; TryRestore applies them only after the
    // parts list and links are rebuilt.
    part.parent=parent;part.potentialParent=potential;part.children.Clear();part.children.AddRange(children);part.symmetryCounterparts.Clear();part.symmetryCounterparts.AddRange(symmetry);part.attachNodes.Clear();part.attachNodes.AddRange(attachNodes);part.srfAttachNode=surface;foreach(var node in nodes)node.Restore();part.attachMode=mode;part.attPos0=attachment;part.attRotation=attRotation;part.attRotation0=attRotation0;var compound=part as CompoundPart;if(compound!=null)compound.target=compoundTarget;
   }
  }
  /// <summary>
  /// members keeps the ship's current part order, while states also covers the extra parts that are
  /// no longer in the ship.
  /// </summary>
  public HelperRemovalSnapshot(EditorLogic owner,IEnumerable<Part> extra=null) { editor=owner;ship=owner.ship;root=EditorLogic.RootPart;selected=EditorLogic.SelectedPart;members=ship.parts.ToArray();states=members.Concat(extra??Enumerable.Empty<Part>()).Distinct().Select(p=>new State(p)).ToArray();RequireCurrent(); }
  /// <summary>
  /// Compares by reference, so a reloaded editor or ship counts as a different context even if it
  /// holds the same parts.
  /// </summary>
  public bool OwnsContext { get { return HighLogic.LoadedSceneIsEditor&&editor!=null&&object.ReferenceEquals(editor,EditorLogic.fetch)&&object.ReferenceEquals(ship,editor.ship)&&EditorLogic.RootPart==root&&EditorLogic.SelectedPart==selected; } }
  public void RequireOwner() { if(!OwnsContext)throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다."); }
  public void RequireCurrent() { RequireCurrentExceptVisual(null); }
  /// <summary>
  /// A ship part list that differs from members in order or content fails, and so does any recorded
  /// part whose state no longer matches.
  /// </summary>
  public void RequireCurrentExceptVisual(Part changing) { RequireOwner();if(!ship.parts.SequenceEqual(members)||states.Any(s=>!s.Matches(s.part==changing)))throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다."); }
  /// <summary>
  /// First throws if the part was not recorded, so only parts covered by this snapshot can have
  /// their expectations changed.
  /// </summary>
  public void ExpectParent(Part part,Transform parent) { states.First(s=>s.part==part).transformParent=parent; }
  public void ExpectActive(Part part,bool active) { states.First(s=>s.part==part).active=active; }
  public HelperRemovalSnapshot Detach(IEnumerable<Part> targets,bool keepHiddenLinks) {
   // The root is never removable, and every target must be a current member that has one of the
   // two helper modules.
   RequireCurrent();var removed=new HashSet<Part>(targets);if(removed.Contains(root)||removed.Any(p=>p==null||!members.Contains(p)||(p.FindModuleImplementing<ModuleCraftRulerMarker>()==null&&p.FindModuleImplementing<ModuleCraftReferenceImage>()==null)))throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");
   foreach(var p in members){ var c=p as CompoundPart;if(!removed.Contains(p)&&(removed.Contains(p.parent)||(c!=null&&removed.Contains(c.target))))throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다."); }
   // GetComponentsInChildren includes inactive objects and the part itself, so any non-target Part
   // nested under a target aborts the detach.
   foreach(Part p in members)if(removed.Contains(p)){Part[] parts=p.GetComponentsInChildren<Part>(true);if(parts.Any(v=>v!=null&&!removed.Contains(v)))throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");}
   // Remaining parts always drop child, symmetry and node references to removed parts; removed
   // parts keep their own links only when keepHiddenLinks is true.
   foreach(Part p in members){bool gone=removed.Contains(p);if(!gone||!keepHiddenLinks){p.children.RemoveAll(new Predicate<Part>(removed.Contains));p.symmetryCounterparts.RemoveAll(new Predicate<Part>(removed.Contains));foreach(AttachNode n in Nodes(p))if(gone||removed.Contains(n.attachedPart)){n.attachedPart=null;n.attachedPartId=0;}}
    // A potentialParent that points at a removed part falls back to the actual parent.
    if(gone){ship.Remove(p);p.parent=null;p.potentialParent=null;if(!keepHiddenLinks){p.children.Clear();p.symmetryCounterparts.Clear();}}else if(removed.Contains(p.potentialParent))p.potentialParent=p.parent;}
   // The new snapshot is taken after ship.Remove, so its members exclude the targets while its
   // states still include them. Each expectation is updated before its change, and the check that
   // follows confirms nothing else moved.
   var snapshot=new HelperRemovalSnapshot(editor,removed);foreach(Part p in removed){snapshot.ExpectParent(p,null);p.transform.SetParent(null,true);snapshot.RequireCurrent();snapshot.ExpectActive(p,false);p.gameObject.SetActive(false);snapshot.RequireCurrent();}return snapshot;
  }
  static IEnumerable<AttachNode> Nodes(Part part) { return part.attachNodes.Where(n=>n!=null).Concat(part.srfAttachNode==null?new AttachNode[0]:new[]{part.srfAttachNode}); }
  public bool TryRestore() {
   // Returns false before changing anything if the context is lost or a part was destroyed; added
   // holds parts that joined the ship since the capture.
   if(!OwnsContext||states.Any(s=>s.part==null)||ship.parts.Any(p=>p==null)) return false;Part[] added=ship.parts.Where(p=>!states.Any(s=>s.part==p)).Distinct().ToArray();
   // Recorded members go back in their original order and added parts follow them.
   foreach(State state in states)state.RestoreMetadata();ship.parts.Clear();ship.parts.AddRange(members);ship.parts.AddRange(added);
   // Metadata has already been rewritten at this point, so an added part is linked back into its
   // parent's restored child list, or the method returns false.
   foreach(Part part in added){ if(part.parent==null||!ship.parts.Contains(part.parent))return false; if(!part.parent.children.Contains(part))part.parent.children.Add(part); }
   // Ownership is rechecked before each transform or activation change, so a context switch
   // partway through throws instead of continuing.
   foreach(State state in states){ RequireOwner();state.part.transform.SetParent(state.transformParent,true);RequireOwner();state.part.transform.SetPositionAndRotation(state.position,state.rotation);RequireOwner();state.part.gameObject.SetActive(state.active); }
   // With added parts, ship.parts no longer equals members, so a fresh snapshot over the recorded
   // parts does the final check instead.
   if(added.Length==0)RequireCurrent();else new HelperRemovalSnapshot(editor,states.Select(s=>s.part)).RequireCurrent();return true;
  }
 }
}
