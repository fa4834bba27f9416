/*
 * Shows an editor window with three rendered views of the craft, its size and mass, the DLCs and
 * mods its parts come from, and a field that sets total vessel mass by adding or removing
 * XenonGas. Button clicks in OnGUI only set flags or queue a mass action, and Update runs them on
 * a later frame after checking that the same editor, ship and root part are still current. Each
 * mass change or reset saves a craft backup, then runs under a MassEdit snapshot that
 * CheckMassEdit validates between steps. If a step fails, FailMassEdit rolls the resources and
 * window state back. massOriginals holds each touched part's first XenonGas state and is tied to
 * adjustmentRoot. Previews are rebuilt when onEditorShipModified marks them dirty, at most once
 * every 0.6 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CraftSettings
{
    public sealed class VesselPropertiesWindow : MonoBehaviour
    {
        /// <summary>
        /// dirty starts true so the first visible Update builds previews. The three views are
        /// indexed in the same order as the labels in DrawPreviews. LockId names the single input
        /// lock that OnGUI, Draw and OnDestroy add and remove.
        /// </summary>
        private bool dirty=true; private Rect window=new Rect(180,100,930,660); private string targetMass=""; private string message=""; private RenderTexture[] views=new RenderTexture[3]; private const string LockId="CraftSettings.VesselProperties";
        /// <summary>
        /// The XenonGas state a part had before its first mass adjustment. When existed is false,
        /// the part had no XenonGas, so a reset removes the resource instead of refilling it.
        /// </summary>
        private sealed class MassOriginal { public bool existed; public double amount,capacity; }
        /// <summary>
        /// Context captured when a mass operation starts. generation is compared with the owner's
        /// counter so an older operation cannot restore over a newer one. originals, input,
        /// adjustment and displayRoot are copies of window state that a failure puts back. touched
        /// marks that resources may have been changed.
        /// </summary>
        private sealed class MassEdit { public VesselPropertiesWindow owner; public long generation; public EditorLogic editor; public ShipConstruct ship; public Part root,adjustment,displayRoot; public Part[] targets; public int partCount; public PropertyOverrides.EditSnapshot resources; public Dictionary<Part,MassOriginal> originals; public string input; public bool touched; }
        /// <summary>
        /// Throws unless the editor holds this ship and a root part exists. Nulls and duplicates
        /// are dropped from the targets before CaptureEdit snapshots their resources. Incrementing
        /// massEditGeneration makes any earlier transaction stale. massOriginals is copied entry by
        /// entry, so later edits to the live dictionary leave the copy intact.
        /// </summary>
        private long massEditGeneration; private bool visible,exportRequested,backupFolderRequested,imperial; private readonly Dictionary<Part,MassOriginal> massOriginals=new Dictionary<Part,MassOriginal>(); private Vector2 informationScroll; private MassEdit BeginMassEdit(ShipConstruct ship,IEnumerable<Part> targets){
            var editor=EditorLogic.fetch;
            if(editor==null||ship==null||editor.ship!=ship||EditorLogic.RootPart==null) throw new InvalidOperationException("먼저 기체를 불러오세요.");
            var target=targets.Where(p=>p!=null).Distinct().ToArray();
            var snapshot=PropertyOverrides.CaptureEdit(ship,target,true);
            return new MassEdit{owner=this,generation=++massEditGeneration,editor=editor,ship=ship,root=EditorLogic.RootPart,partCount=ship.parts.Count,targets=target,adjustment=adjustmentRoot,displayRoot=massRoot,input=targetMass,originals=massOriginals.ToDictionary(item=>item.Key,item=>new MassOriginal{existed=item.Value.existed,amount=item.Value.amount,capacity=item.Value.capacity}),resources=snapshot};
        }
        /// <summary>
        /// Runs between steps of a mass edit. It throws if a newer edit started, the editor
        /// instance or ship was replaced, the root changed or the part count changed. With full it
        /// also requires the resource snapshot to still be current; the callers use that form
        /// around backups and event firing.
        /// </summary>
        private static void CheckMassEdit(MassEdit transaction,bool full=false){
            if(transaction==null||transaction.owner.massEditGeneration!=transaction.generation||!ReferenceEquals(EditorLogic.fetch,transaction.editor)||transaction.editor.ship!=transaction.ship||EditorLogic.RootPart!=transaction.root||transaction.ship.parts.Count!=transaction.partCount) throw new InvalidOperationException("기체 구성이 변경되어 무게 변경을 중단했습니다.");
            if(full&&!transaction.resources.IsCurrent) throw new InvalidOperationException("기체 구성이 변경되어 무게 변경을 중단했습니다.");
        }
        /// <summary>
        /// The error message is always shown. When touched is still false, no resource was changed,
        /// so nothing is rolled back.
        /// </summary>
        private void FailMassEdit(MassEdit transaction,Exception error){
            message=error.Message;
            if(transaction==null||!transaction.touched) return;
            // A newer edit has started, and restoring this snapshot would overwrite that edit's
            // changes, so only a note is added.
            if(transaction.owner.massEditGeneration!=transaction.generation){ message+="\n"+L10n.Text("새 무게 작업을 보호하기 위해 이전 변경 복구를 건너뛰었습니다."); return; }
            // detail is appended to the message only when the restore was incomplete.
            string detail; bool restored=transaction.resources.TryRestore(out detail);
            // If the craft is unchanged, the copied originals, adjustment root, display root and
            // typed value come back. Otherwise the originals belong to another craft and are
            // dropped.
            if(ReferenceEquals(EditorLogic.fetch,transaction.editor)&&transaction.editor.ship==transaction.ship&&EditorLogic.RootPart==transaction.root){ massOriginals.Clear(); foreach(var item in transaction.originals) massOriginals.Add(item.Key,item.Value); adjustmentRoot=transaction.adjustment; massRoot=transaction.displayRoot; targetMass=transaction.input; } else { massOriginals.Clear(); adjustmentRoot=null; }
            message+="\n"+L10n.Text(restored?"무게 변경을 되돌렸습니다.":"무게 변경 복구가 완전하지 않습니다. 적용 전 백업을 확인하세요."); if(!restored&&!String.IsNullOrEmpty(detail)) message+=" "+detail;
        }
        /// <summary>
        /// Runs when the editor's unit preference flips. The typed value is read in the old unit
        /// (the current imperial flag) and rewritten in the new one before the flag updates. Text
        /// that does not parse is left as typed. G12 with the invariant culture keeps the value
        /// parseable by TryNumber.
        /// </summary>
        private string MassUnit{get{return imperial?"lb":"t";}}private string LengthUnit{get{return imperial?"ft":"m";}}private void SyncUnits(){if(imperial==EditorPreferences.ActiveImperial)return;double value;if(PropertyOverrides.TryNumber(targetMass,out value))targetMass=VesselUnits.Mass(VesselUnits.Tonnes(value,imperial),!imperial).ToString("G12",CultureInfo.InvariantCulture);imperial=EditorPreferences.ActiveImperial;}
        /// <summary>
        /// Refuses while a part is held. Originals recorded under a different root are discarded,
        /// and only parts still on the ship are snapshotted. The craft backup is saved, and touched
        /// is set, before any resource changes.
        /// </summary>
        private void ResetMass(){if(EditorLogic.SelectedPart!=null){message="들고 있는 파츠를 내려놓으세요.";return;} if(adjustmentRoot!=EditorLogic.RootPart) massOriginals.Clear(); if(massOriginals.Count==0){message="초기화할 무게 변경이 없습니다.";return;} MassEdit transaction=null;try{var ship=EditorLogic.fetch.ship; var present=new HashSet<Part>(ship.parts); transaction=BeginMassEdit(ship,massOriginals.Keys.Where(p=>p!=null&&present.Contains(p))); CraftBackup.Save(ship,"BeforeMassReset"); CheckMassEdit(transaction,true); transaction.editor.SetBackup(); CheckMassEdit(transaction,true);transaction.touched=true;
 // For each recorded part, XenonGas that did not exist before is removed. Otherwise the resource
 // is recreated empty if it is missing, then set back to its recorded amount and capacity. After
 // the loop, the originals are cleared and the modification event is fired, which also marks the
 // previews dirty. An editor backup follows, and the mass field is refilled.
 foreach(var pair in massOriginals){CheckMassEdit(transaction);var part=pair.Key;if(part==null||!present.Contains(part))continue;var xenon=part.Resources.Cast<PartResource>().FirstOrDefault(r=>r.resourceName=="XenonGas");if(!pair.Value.existed){if(xenon!=null)PropertyOverrides.RemoveResource(part,"XenonGas");}else{if(xenon==null){var cn=new ConfigNode("RESOURCE");cn.AddValue("name","XenonGas");cn.AddValue("amount",0);cn.AddValue("maxAmount",pair.Value.capacity);xenon=part.AddResource(cn);CheckMassEdit(transaction);} if(xenon==null)throw new InvalidOperationException("XenonGas 복구 실패");xenon.amount=pair.Value.amount;xenon.maxAmount=pair.Value.capacity;}part.ResetSimulationResources();if(part.PartActionWindow!=null)part.PartActionWindow.displayDirty=true;} CheckMassEdit(transaction,true);massOriginals.Clear();GameEvents.onEditorShipModified.Fire(ship);CheckMassEdit(transaction,true);transaction.editor.SetBackup();CheckMassEdit(transaction,true);FillCurrentMass();message="무게 조정으로 변경한 XenonGas만 초기화했습니다.";}catch(Exception ex){FailMassEdit(transaction,ex);UnityEngine.Debug.LogWarning("[CraftSettings] Mass reset: "+ex.Message);}}
        /// <summary>
        /// FillCurrentMass records massRoot so Update can refill the field when the root part
        /// changes. PointerOverWindow flips the mouse y because GUI rectangles measure from the top
        /// of the screen and Input from the bottom. Helper parts are excluded from the part count
        /// and from mass targets.
        /// </summary>
        private void Start(){GameEvents.onEditorShipModified.Add(ShipChanged);} private void ShipChanged(ShipConstruct s){dirty=true;} public void Open(){SyncUnits();visible=true;dirty=true;FillCurrentMass();} private void FillCurrentMass(){massRoot=EditorLogic.RootPart;if(EditorLogic.fetch!=null&&massRoot!=null){float d,f;targetMass=VesselUnits.Mass(EditorLogic.fetch.ship.GetShipMass(out d,out f),imperial).ToString("G12",CultureInfo.InvariantCulture);}} public bool PointerOverWindow(){return visible&&window.Contains(new Vector2(Input.mousePosition.x,Screen.height-Input.mousePosition.y));} private static bool ToolPart(Part p){return PartOriginRules.IsCraftHelperPart(p);} private Vector3 size; float lastRefresh; Part massRoot; Part adjustmentRoot;
        /// <summary>
        /// pendingMassAction is 0 when idle, 1 to apply and 2 to reset. The other fields hold the
        /// editor context captured at the moment of the click.
        /// </summary>
        private int pendingMassAction; private ShipConstruct pendingMassShip; private EditorLogic pendingMassEditor; private Part pendingMassRoot;
        /// <summary>
        /// A queued mass action runs first, before the previews are rebuilt. dirty is cleared
        /// before BuildViews, so a failed render is not retried every frame until the ship changes
        /// again. The throttle uses unscaled time, so it still advances when game time is paused.
        /// </summary>
        private void Update(){SyncUnits();ApplyQueuedMassAction();if(backupFolderRequested){backupFolderRequested=false;try{CraftBackup.EnsureFolders();Process.Start(new ProcessStartInfo{FileName=CraftBackup.BackupFolder,UseShellExecute=true});}catch(Exception ex){message=L10n.Text("백업 폴더 열기 실패: ")+ex.Message;}} if(exportRequested){exportRequested=false;ExportPreviews();} if(!visible||EditorLogic.fetch==null||EditorLogic.RootPart==null)return;if(massRoot!=EditorLogic.RootPart)FillCurrentMass();if(dirty&&Time.unscaledTime-lastRefresh>.6f){lastRefresh=Time.unscaledTime;dirty=false;try{BuildViews();}catch(Exception ex){message="미리보기 생성 실패: "+ex.Message;UnityEngine.Debug.LogException(ex);}}}
        /// <summary>
        /// While the editor UI is hidden, the lock is released so the invisible window does not
        /// block editor input.
        /// </summary>
        private void OnGUI()
        { if(EditorUiVisibility.Hidden){InputLockManager.RemoveControlLock(LockId);return;} if(!visible)return;GUI.skin=HighLogic.Skin;
            // The width stays between 360 and 930 and fits the screen where possible; for example,
            // an 800 px screen gives 776 and a 300 px screen gives 360. The position is clamped so
            // the window stays on screen.
            window.width=Mathf.Min(930,Mathf.Max(360,Screen.width-24)); window.height=Mathf.Min(620,Mathf.Max(260,Screen.height-40)); window.x=Mathf.Clamp(window.x,0,Mathf.Max(0,Screen.width-window.width));window.y=Mathf.Clamp(window.y,0,Mathf.Max(0,Screen.height-window.height));
            // The lock is held only while the pointer is over the window, so clicks there do not
            // reach the editor.
            window=Ui.FixedWindow(GetInstanceID(),window,Draw,"기체 속성"); if(PointerOverWindow())InputLockManager.SetControlLock((ControlTypes)57040923788288L,LockId);else InputLockManager.RemoveControlLock(LockId);
        }
        /// <summary>
        /// Closing removes the lock at once, since OnGUI stops managing it when visible is false.
        /// Draw relies on a PartRemovalController on the same object.
        /// </summary>
        void Draw(int id){DarkTheme.DrawWindowBody(window.width,window.height,false);if(Ui.CloseButton(window.width)){visible=false;InputLockManager.RemoveControlLock(LockId);return;} var removal=GetComponent<PartRemovalController>();
            // With no root part, the full layout is still drawn when the removal controller has a
            // craft or a restore to show.
            if(EditorLogic.fetch==null||EditorLogic.fetch.ship==null){DrawEmptyVessel();return;} ShipConstruct ship=EditorLogic.fetch.ship; bool hasCraft=EditorLogic.RootPart!=null; if(!hasCraft && !removal.HasCraftOrRestore){DrawEmptyVessel();return;}
            // The left column gets 53% of the width after 40 px of padding. At 930 px that is
            // 471.7 px, leaving 418.3 px for the right column, and each column is at least 140 px.
            float left=Mathf.Max(140,(window.width-40)*.53f), right=Mathf.Max(140,window.width-left-40);
            GUILayout.BeginArea(new Rect(12,44,window.width-24,window.height-56));GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(left)); DrawPreviews(left,hasCraft); GUILayout.EndVertical();GUILayout.Space(12); informationScroll=GUILayout.BeginScrollView(informationScroll,GUILayout.Width(right),GUILayout.Height(window.height-56));
            // The title is drawn at 1.5 times the label font size. If that size is 0, it falls
            // back to the skin font size, then to 14.
            var titleStyle=new GUIStyle(GUI.skin.label){wordWrap=true};titleStyle.fontSize=Mathf.RoundToInt((titleStyle.fontSize>0?titleStyle.fontSize:GUI.skin.font!=null&&GUI.skin.font.fontSize>0?GUI.skin.font.fontSize:14)*1.5f);GUILayout.Label(ship.shipName,titleStyle);
            GUILayout.Space(8);BeginInfoCard("세부사항");DrawOrigins(ship.parts);DrawInfoRow("버전:","1.12.5");EndInfoCard();
            BeginInfoCard("크기");DrawInfoRow("높이: ",(VesselUnits.Length(hasCraft?size.y:0,imperial)).ToString("F3")+" "+LengthUnit);DrawInfoRow("너비: ",(VesselUnits.Length(hasCraft?size.x:0,imperial)).ToString("F3")+" "+LengthUnit);DrawInfoRow("길이: ",(VesselUnits.Length(hasCraft?size.z:0,imperial)).ToString("F3")+" "+LengthUnit);EndInfoCard();
            // GetShipMass returns the total and sets the dry and resource masses through its out
            // parameters. All three read 0 when there is no root part.
            float empty=0,resources=0; double mass=hasCraft?ship.GetShipMass(out empty,out resources):0;BeginInfoCard("기체정보");DrawInfoRow("전체질량:",(VesselUnits.Mass(mass,imperial)).ToString("N3")+" "+MassUnit);DrawInfoRow("공허질량:",(VesselUnits.Mass(empty,imperial)).ToString("N3")+" "+MassUnit);DrawInfoRow("자원질량:",(VesselUnits.Mass(resources,imperial)).ToString("N3")+" "+MassUnit);DrawInfoRow("부품 수: ",ship.parts.Count(p=>p!=null&&!ToolPart(p)).ToString("N0"));EndInfoCard();
            // The apply and reset buttons only queue an action, so the resources are changed in
            // Update rather than during GUI events. GUI.enabled is restored after each disabled
            // section.
            bool enabled=GUI.enabled;GUI.enabled=enabled&&hasCraft;BeginInfoCard(L10n.Text("전체무게 수정")+" ("+MassUnit+")");GUILayout.BeginHorizontal();targetMass=GUILayout.TextField(targetMass,GUILayout.MinWidth(50),GUILayout.ExpandWidth(true));if(DarkTheme.IconButton("apply_key",L10n.Text("적용")))QueueMassAction(1);if(DarkTheme.IconButton("refresh",L10n.Text("초기화")))QueueMassAction(2);GUILayout.EndHorizontal();Ui.Label("전체무게를 0보다 큰 값으로 입력하면 XenonGas 양으로 조절합니다.",new GUIStyle(GUI.skin.label){wordWrap=true});EndInfoCard();GUI.enabled=enabled;GUI.enabled=enabled&&hasCraft;GetComponent<CraftSettingsAddon>().DrawFlattenControl();GUI.enabled=enabled;removal.DrawResult();if(!string.IsNullOrEmpty(message))Ui.Label(message,new GUIStyle(GUI.skin.label){wordWrap=true});GUILayout.EndScrollView();GUILayout.EndHorizontal();GUILayout.EndArea();
            GUI.DragWindow(new Rect(0,0,window.width-42,32));
        }

        private void DrawEmptyVessel()
        {
            GUILayout.BeginArea(new Rect(14,48,window.width-28,window.height-60)); Ui.Label("기체를 불러오세요.");GUILayout.EndArea(); GUI.DragWindow(new Rect(0,0,window.width-42,32));
        }

        private void DrawPreviews(float width,bool hasCraft)
        {
            // Each preview gets a third of the window height minus 90 px of chrome and 22 px for
            // its label, and is at least 36 px tall. At a height of 620 that is 154.7 px. A
            // placeholder box is drawn until the texture exists.
            string[] names={"정면","측면","위"};float height=Mathf.Max(36,(window.height-90)/3-22);for(int i=0;i<3;i++){Ui.Label(names[i]);Rect r=GUILayoutUtility.GetRect(width,height,GUILayout.Width(width),GUILayout.Height(height));if(hasCraft&&views[i]!=null)GUI.DrawTexture(r,views[i],ScaleMode.ScaleToFit,false);else GUI.Box(r,L10n.Text("미리보기 준비 중"));}
            // The export and folder buttons set flags that Update handles. The folder button stays
            // enabled even without a craft.
            GUILayout.BeginHorizontal();bool enabled=GUI.enabled;GUI.enabled=enabled&&hasCraft;if(DarkTheme.IconButton("save",L10n.Text("PNG 내보내기")))exportRequested=true;if(DarkTheme.IconButton("refresh",L10n.Text("미리보기 새로고침")))dirty=true;GUI.enabled=enabled;if(DarkTheme.IconButton("folder",L10n.Text("백업 폴더 열기")))backupFolderRequested=true;GUILayout.EndHorizontal();
        }

        private void QueueMassAction(int action)
        {
            // Clicks are ignored while an action is already pending, so a second click cannot
            // replace it.
            if(pendingMassAction!=0 || EditorLogic.fetch==null || EditorLogic.RootPart==null) return;
            pendingMassAction=action;pendingMassEditor=EditorLogic.fetch;pendingMassShip=pendingMassEditor.ship;pendingMassRoot=EditorLogic.RootPart;
        }

        private void ApplyQueuedMassAction()
        {
            // The pending action is cleared before it runs, so each click executes at most once.
            if(pendingMassAction==0) return;int action=pendingMassAction;pendingMassAction=0;
            // The action runs only if the scene is still the editor and the editor instance, ship
            // and root part are the ones captured at the click.
            if(HighLogic.LoadedSceneIsEditor && ReferenceEquals(EditorLogic.fetch,pendingMassEditor) && pendingMassEditor!=null && ReferenceEquals(pendingMassEditor.ship,pendingMassShip) && EditorLogic.RootPart==pendingMassRoot){if(action==1)ApplyMass();else ResetMass();}
            else message="기체가 변경되어 작업을 취소했습니다.";
            // The captured references are cleared so they do not keep an old editor or ship alive.
            pendingMassEditor=null;pendingMassShip=null;pendingMassRoot=null;
        }

        private static void BeginInfoCard(string title)
        {
            GUILayout.BeginVertical(DarkTheme.ListStyle);
            var heading=new GUIStyle(GUI.skin.label){fontStyle=FontStyle.Normal};
            heading.normal.textColor=new Color(.78f,.81f,.85f,1);
            Ui.Label(title,heading);
            GUILayout.Space(3);
        }

        private static void EndInfoCard()
        {
            GUILayout.EndVertical();GUILayout.Space(8);
        }

        /// <summary>
        /// A flexible space pushes the value to the right edge. The value wraps when it is long.
        /// </summary>
        private static void DrawInfoRow(string label,string value)
        {
            GUILayout.BeginHorizontal();var labelStyle=new GUIStyle(GUI.skin.label);labelStyle.normal.textColor=new Color(.69f,.72f,.77f,1);Ui.Label(label,labelStyle);GUILayout.FlexibleSpace();GUILayout.Label(value,new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleRight,wordWrap=true});GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The shared label width keeps the DLC and mod values aligned. The icon shown depends on
        /// modCategory.
        /// </summary>
        private void DrawOriginRow(string label,string value,float labelWidth,bool modCategory)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label,GUILayout.Width(labelWidth));
            GUILayout.Label(value,new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleLeft,wordWrap=true},GUILayout.ExpandWidth(true));
            GetComponent<PartRemovalController>().DrawCategoryIcon(modCategory);
            GUILayout.EndHorizontal();
        }

        private void DrawOrigins(List<Part> parts)
        {
            var modNames=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);var dlcNames=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Helper parts count as the CraftHelper mod. The part path comes from partUrl, or else
            // the config file. It is cut after "/GameData/" (10 characters) or a leading
            // "GameData/" (9 characters). For example, "C:/KSP/GameData/SomeMod/Parts/a.cfg"
            // becomes "SomeMod/Parts/a.cfg", and the mod is SomeMod. DLC parts use the second
            // segment, mapped to display names. The sorted sets drop duplicates without regard to
            // case.
            foreach(var part in parts){if(part==null)continue;if(PartOriginRules.IsCraftHelperPart(part)){modNames.Add("CraftHelper");continue;}if(part.partInfo==null)continue;string url=String.IsNullOrEmpty(part.partInfo.partUrl)?part.partInfo.configFileFullName:part.partInfo.partUrl;if(String.IsNullOrEmpty(url))continue;var origin=PartOriginRules.Classify(url);string relative=url.Replace('\\','/').Trim('/');int index=relative.IndexOf("/GameData/",StringComparison.OrdinalIgnoreCase);if(index>=0)relative=relative.Substring(index+10);else if(relative.StartsWith("GameData/",StringComparison.OrdinalIgnoreCase))relative=relative.Substring(9);var segments=relative.Split('/');if(origin==PartOrigin.Mod)modNames.Add(segments[0]);if(origin==PartOrigin.Dlc){string dlc=segments.Length>1?segments[1]:"SquadExpansion";dlcNames.Add(dlc.Equals("Serenity",StringComparison.OrdinalIgnoreCase)?"Breaking Ground":dlc.Equals("MakingHistory",StringComparison.OrdinalIgnoreCase)?"Making History":dlc);}}
            // The label column is as wide as the wider of the two labels, plus 8 px.
            string dlcLabel=L10n.Text("DLC:"),modLabel=L10n.Text("모드:");float labelWidth=Mathf.Max(GUI.skin.label.CalcSize(new GUIContent(dlcLabel)).x,GUI.skin.label.CalcSize(new GUIContent(modLabel)).x)+8;DrawOriginRow(dlcLabel,dlcNames.Count==0?L10n.Text("없음"):String.Join(", ",dlcNames.ToArray()),labelWidth,false);DrawOriginRow(modLabel,modNames.Count==0?L10n.Text("없음"):String.Join(", ",modNames.ToArray()),labelWidth,true);
        }
        private void ApplyMass()
        {
            MassEdit transaction=null;
            // The input must parse to a value above zero; it is converted to tonnes. A held part
            // aborts. A ship with only helper parts returns without a message. RequiredUnits turns
            // the measured and requested masses, the XenonGas density and the XenonGas present
            // into the signed number of units to add.
            try{ double requested; if(!PropertyOverrides.TryNumber(targetMass,out requested)||requested<=0)throw new ArgumentException("전체무게는 0보다 큰 숫자로 입력하세요.");requested=VesselUnits.Tonnes(requested,imperial); if(EditorLogic.SelectedPart!=null)throw new InvalidOperationException("들고 있는 파츠를 내려놓으세요.");var ship=EditorLogic.fetch.ship; var parts=ship.parts.Where(p=>!ToolPart(p)).ToList();if(parts.Count==0)return;var xenonDefinition=PartResourceLibrary.Instance.GetDefinition("XenonGas");if(xenonDefinition==null)throw new InvalidOperationException("XenonGas 정의를 찾지 못했습니다.");var xenon=parts.SelectMany(p=>p.Resources.Cast<PartResource>()).Where(r=>r.resourceName=="XenonGas").ToList();double availableXenon=xenon.Sum(r=>r.amount);float empty,resources;double measured=ship.GetShipMass(out empty,out resources);double delta=VesselMassMath.RequiredUnits(measured,requested,xenonDefinition.density,availableXenon);
                // Each part's share of the delta is proportional to its dry plus resource mass, so
                // heavier parts take more gas. With a delta of 3 units and weights 1 t and 2 t,
                // the parts get 1 and 2 units. If every weight is zero, the delta is split
                // equally. A part's original XenonGas state is recorded only the first time it
                // changes, so a reset returns it to how it was before any adjustment. Capacity
                // only grows, to at least the new amount. Recorded originals are discarded when
                // the root part has changed. A removal is split by the XenonGas each part holds
                // instead, so no part is left with less than none.
                transaction=BeginMassEdit(ship,parts);CraftBackup.Save(ship,"BeforeMassChange");CheckMassEdit(transaction,true);transaction.editor.SetBackup();CheckMassEdit(transaction,true);transaction.touched=true;if(adjustmentRoot!=EditorLogic.RootPart){massOriginals.Clear();adjustmentRoot=EditorLogic.RootPart;} var weights=parts.Select(p=>delta<0?p.Resources.Cast<PartResource>().Where(x=>x.resourceName=="XenonGas").Sum(x=>Math.Max(0d,x.amount)):Math.Max(0d,p.mass+p.GetResourceMass())).ToArray();double total=weights.Sum();for(int i=0;i<parts.Count;i++){CheckMassEdit(transaction);var part=parts[i];double add=delta*(total>0?weights[i]/total:1.0/parts.Count);var r=part.Resources.Cast<PartResource>().FirstOrDefault(x=>x.resourceName=="XenonGas");if(add!=0){if(!massOriginals.ContainsKey(part))massOriginals[part]=new MassOriginal{existed=r!=null,amount=r==null?0:r.amount,capacity=r==null?0:r.maxAmount};if(r==null){var node=new ConfigNode("RESOURCE");node.AddValue("name","XenonGas");node.AddValue("amount",0);node.AddValue("maxAmount",Math.Max(0,add));node.AddValue("flowState",true);r=part.AddResource(node);CheckMassEdit(transaction);if(r==null)throw new InvalidOperationException("XenonGas 추가 실패");}r.amount+=add;r.maxAmount=Math.Max(r.maxAmount,Math.Max(0,r.amount));}}
                // Each part's simulation resources and open action window are refreshed, including
                // parts that were not changed.
                foreach(var part in parts){CheckMassEdit(transaction);part.ResetSimulationResources();if(part.PartActionWindow!=null)part.PartActionWindow.displayDirty=true;}
                // The ship is measured again after the change, and that result replaces the typed
                // value. The message reports it and asks the user to save the craft.
                CheckMassEdit(transaction,true);GameEvents.onEditorShipModified.Fire(ship);CheckMassEdit(transaction,true);transaction.editor.SetBackup();CheckMassEdit(transaction,true);double finalMass=ship.GetShipMass(out empty,out resources);targetMass=VesselUnits.Mass(finalMass,imperial).ToString("G12",CultureInfo.InvariantCulture);message=L10n.Text("XenonGas 조절 완료: ")+(VesselUnits.Mass(finalMass,imperial)).ToString("N3")+" "+MassUnit+". "+L10n.Text("기체를 저장하세요.");
            }catch(Exception ex){FailMassEdit(transaction,ex);UnityEngine.Debug.LogWarning("[CraftSettings] Mass: "+ex.Message);}
        }
        /// <summary>
        /// Export renders its own textures rather than reusing the displayed ones, and releases
        /// them in finally whether or not the export succeeds.
        /// </summary>
        private void ExportPreviews()
        {
            VesselPreviewSet rendered=null;
            // After rendering, the editor, ship, root and exact set of parts are checked again,
            // and the export is cancelled if any of them changed while the images were built.
            try{EditorLogic editor=EditorLogic.fetch;Part root=EditorLogic.RootPart;if(editor==null||editor.ship==null||root==null)throw new InvalidOperationException("기체를 불러오세요.");ShipConstruct ship=editor.ship;Part[] refreshTargets=ship.parts.ToArray();rendered=VesselPreviewRenderer.Build(refreshTargets,root.transform.position);if(!HighLogic.LoadedSceneIsEditor||EditorLogic.fetch!=editor||!ReferenceEquals(editor.ship,ship)||EditorLogic.RootPart!=root||!new HashSet<Part>(refreshTargets).SetEquals(ship.parts))throw new InvalidOperationException("기체가 변경되어 작업을 취소했습니다.");VesselPreviewPng.Export(rendered.Textures,ship.shipName);message=L10n.Text("PNG 저장 완료: ")+CraftBackup.ImageFolder;}catch(Exception ex){message=L10n.Text("PNG 내보내기 실패: ")+L10n.Text(ex.Message);UnityEngine.Debug.LogException(ex);}finally{if(rendered!=null)VesselPreviewRenderer.Release(rendered.Textures);}
        }
        /// <summary>
        /// The new textures are assigned before the old ones are released, so views never holds
        /// released textures. size comes from the same render.
        /// </summary>
        private void BuildViews()
        {var previews=VesselPreviewRenderer.Build(EditorLogic.fetch.ship.parts,EditorLogic.RootPart.transform.position);var old=views;views=previews.Textures;size=previews.Size;VesselPreviewRenderer.Release(old);}
        /// <summary>
        /// Unsubscribes from the event, drops the input lock, and releases and destroys whichever
        /// preview textures exist.
        /// </summary>
        private void OnDestroy(){GameEvents.onEditorShipModified.Remove(ShipChanged);InputLockManager.RemoveControlLock(LockId);foreach(var t in views)if(t!=null){t.Release();UnityEngine.Object.Destroy(t);}}
    }
}
