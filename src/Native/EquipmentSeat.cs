/*
 * Keeps one player's equipment menu state and turns the game's crest and tool data into rows for
 * it. Refresh rebuilds the rows for one of three views: the current loadout, the crest list, or
 * the tools for one slot. Unless forced or the crest changed, it rebuilds at most once per unit of
 * the caller's clock. Selection, First and Details form a cursor and scroll window that Select,
 * Move, Reveal and ReplaceRows keep inside the row array. Activate either switches view or applies
 * one change and then saves, and Flush retries a save that failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrorix.Silksong.Core;
namespace Cyrorix.Silksong.Native;
/// <summary>
/// All mutable state belongs to one Actor and one PlayerData object. Refresh calls Reset whenever
/// either changes, so slot indexes and ids never carry over to another player. With inventory set,
/// the Rest and Ready rows are left out and Back never toggles Ready. TargetSlot gives the Loadout
/// index of the row the picker was opened from, or -1 when not picking.
/// </summary>
internal sealed class EquipmentSeat{internal ActorHandle Actor{get;private set;}internal EquipmentView View{get;private set;}internal int Selection{get;private set;}internal readonly EquipmentPanelInput Input=new EquipmentPanelInput();internal bool Ready,Details;internal float DetailScroll;internal int First{get;private set;}internal EquipmentRow[] Rows{get;private set;}=Array.Empty<EquipmentRow>();internal EquipmentRow[] Loadout{get;private set;}=Array.Empty<EquipmentRow>();private PlayerData data;private int target=-1,lastMutationFrame=-1;private string targetId="",crestId="",returnId="";private bool extra;private PlayerEquipment.ExtraSlot[] extras=Array.Empty<PlayerEquipment.ExtraSlot>();private double nextRefresh;internal string Message="";internal bool PendingSave{get;private set;}internal bool CanChange{get;private set;}internal string Restriction="";private ToolCrest crest;internal bool Picking=>View!=EquipmentView.Slots;internal int TargetSlot=>Picking?Array.FindIndex(Loadout,row=>row.Id==returnId):-1;internal EquipmentRow Current=>Selection>=0&&Selection<Rows.Length?Rows[Selection]:null;private readonly bool inventory;internal EquipmentSeat(bool inventory=false){this.inventory=inventory;}internal void Reset(){Input.Reset();Actor=default;data=null;View=EquipmentView.Slots;Selection=First=0;Ready=Details=extra=false;DetailScroll=0f;Rows=Loadout=Array.Empty<EquipmentRow>();Message=Restriction=targetId=crestId=returnId="";CanChange=PendingSave=false;target=-1;crest=null;extras=Array.Empty<PlayerEquipment.ExtraSlot>();nextRefresh=0;lastMutationFrame=-1;}
/// <summary>
/// Data is compared by reference, so a reloaded PlayerData for the same handle also resets the seat
/// and forces a rebuild.
/// </summary>
internal void Refresh(LocalSession s,PlayerSlot p,double now,InventoryFloatingToolSlots[] layouts,bool force=false){if(Actor!=p.Handle||!ReferenceEquals(data,p.Data)){Reset();Actor=p.Handle;data=p.Data;force=true;}
// A player who is not fully joined gets no rows; Restriction shows that player's own error if
// there is one, otherwise a fixed hint.
if(!p.Requested||!p.Ready||p.Data==null||!s.IsCurrent(p)){Loadout=Rows=Array.Empty<EquipmentRow>();CanChange=false;Ready=false;Restriction=p.Error.Length>0?p.Error:"Cierra F8 para que esta Hornet se incorpore.";return;}
// The lease is held for the rest of the method, so the game reads below use this player's data.
// Without force, a rebuild happens only once nextRefresh has passed or the equipped crest changed.
using var lease=s.Context.Enter(p);CanChange=PlayerEquipment.CanChange(s,p);Restriction=PlayerEquipment.Unavailable(s,p);if(!p.Connected)Ready=false;if(!force&&now<nextRefresh&&crestId==p.Data.CurrentCrestID)return;
// The selected row's id is kept; with no current row in the loadout view, the row the last picker
// returned to is used instead. Example: at now 10 the next unforced rebuild waits until now
// reaches 11.
string?keep=Current?.Id??(View==EquipmentView.Slots?returnId:"");nextRefresh=now+1;
// An outside crest change invalidates every slot index, so the view drops back to the loadout with
// the crest row selected and readiness cleared.
if(crestId!=p.Data.CurrentCrestID){View=EquipmentView.Slots;Details=false;First=0;keep="crest";Ready=false;crestId=p.Data.CurrentCrestID;}
crest=ToolItemManager.GetCrestByName(crestId);extras=PlayerEquipment.Extras(layouts);
// A picker whose slot no longer exists falls back to the loadout and reselects the row it came
// from. That covers an extra id gone from the layouts or an index outside the crest's slots.
if(View==EquipmentView.Tools&&(crest==null||(extra?!Array.Exists(extras,x=>x.Id==targetId):(target<0||target>=crest.Slots.Length)))){View=EquipmentView.Slots;Details=false;keep=returnId;}
Loadout=BuildLoadout(p);var rows=new List<EquipmentRow>();
// Locked crests are still listed but flagged, and Activate rejects them.
if(View==EquipmentView.Crests)foreach(var item in PlayerEquipment.Crests())rows.Add(new EquipmentRow("crest:"+item.name,PlayerEquipment.Name(item),!item.IsUnlocked?"Bloqueado":item.name==crestId?"Equipado":"Blasón",item.Description.ToString(),EquipmentRowKind.Crest,-1,item,
    null,!item.IsUnlocked,item.name==crestId,null));
else if(View==EquipmentView.Tools&&crest!=null){var kind=extra?Array.Find(extras,x=>x.Id==targetId).Type:crest.Slots[target].Type;
    // Crest slots that EquipmentEdit.Required reports as mandatory get no empty row, so they
    // cannot be cleared here; extra slots always can be.
    if(extra||!EquipmentEdit.Required(crest.Slots[target]))rows.Add(new EquipmentRow("empty","Ranura vacía","Retirar la herramienta","Deja libre esta ranura sin cambiar las demás.",EquipmentRowKind.Empty,-1,null,null,false,false));
// Only tools of the slot's type are listed; each subtitle names where the tool is already
// equipped, or its type when it is not.
foreach(var item in PlayerEquipment.Tools().Where(t=>t.Type==kind)){var location=Location(p,item.name);rows.Add(new EquipmentRow("tool:"+item.name,PlayerEquipment.Name(item),location.Length>0?location:PlayerEquipment.Kind(kind),item.Description.ToString(),EquipmentRowKind.Tool,-1,null,item,
    false,location.Length>0,item.Type));}}else{rows.AddRange(Loadout);if(!inventory){rows.Add(new EquipmentRow("rest","Descansar y reponer","En el banco","Recupera vida y repone las herramientas de este jugador con las reglas del juego.",EquipmentRowKind.Rest,-1,null,null,false,false));
    rows.Add(new EquipmentRow("ready",Ready?"Preparado":"Marcar como preparado","Cada jugador decide cuándo termina","Puedes seguir cambiando tu equipo; el grupo continúa al cerrar F8.",EquipmentRowKind.Ready,-1,null,null,false,false));}}
// Presentation is captured for loadout rows on every rebuild, and for picker rows only while a
// picker is open.
foreach(var row in Loadout)row.CapturePresentation(p);if(Picking)foreach(var row in rows)row.CapturePresentation(p);
ReplaceRows(rows.ToArray(),keep);}
/// <summary>
/// Returns the crest row, one row per crest slot and one per extra slot, or only a crest-choice row
/// when crestId resolves to no crest.
/// </summary>
private EquipmentRow[] BuildLoadout(PlayerSlot p){var rows=new List<EquipmentRow>();
    if(crest!=null){rows.Add(new EquipmentRow("crest",PlayerEquipment.Name(crest),"Cambiar blasón",crest.Description.ToString(),EquipmentRowKind.CrestMenu,-1,crest,null,false,false));
        var slots=((SerializableNamedList<ToolCrestsData.Data,ToolCrestsData.NamedData>)p.Data.ToolEquips).GetData(crestId).Slots;
        // Saved slot data may be missing or shorter than the crest's slot list; those slots, and
        // ones holding an empty name, show as empty.
        for(int i=0;i<crest.Slots.Length;i++){var item=(slots!=null&&i<slots.Count?slots[i].EquippedTool??"":"")is var equipped&&!string.IsNullOrEmpty(equipped)?ToolItemManager.GetToolByName(equipped):null;var locked=!PlayerEquipment.SlotUnlocked(p,crest,i);
            rows.Add(new EquipmentRow("slot:"+i,item!=null?PlayerEquipment.Name(item):locked?"Ranura bloqueada":"Ranura vacía",SlotLabel(crest,i),item!=null?item.Description.ToString():locked?"Desbloquea esta ranura durante la campaña.":"Elige una herramienta de este tipo.",EquipmentRowKind.Slot,i,null,item,locked,
                false,crest.Slots[i].Type));}
    // Index holds the position in extras, which Activate turns back into the extra slot id.
    for(int i=0;i<extras.Length;i++){var extra=extras[i];var equipped=((SerializableNamedList<ToolCrestsData.SlotData,FloatingCrestSlotsData.NamedData>)p.Data.ExtraToolEquips).GetData(extra.Id).EquippedTool;var item=string.IsNullOrEmpty(equipped)?null:ToolItemManager.GetToolByName(equipped);
        rows.Add(new EquipmentRow("extra:"+extra.Id,item!=null?PlayerEquipment.Name(item):"Ranura vacía","Vestiblasón · "+PlayerEquipment.Kind(extra.Type),item!=null?item.Description.ToString():"Esta herramienta se conserva al cambiar de blasón.",EquipmentRowKind.Extra,i,null,item,
            false,false,extra.Type));}
}else rows.Add(new EquipmentRow("crest","Elegir blasón","Blasones de la campaña","Consulta los blasones disponibles.",EquipmentRowKind.CrestMenu,-1,null,null,false,false));
return rows.ToArray();}
/// <summary>
/// The direction suffix is added only for Red and Skill slots. Example: index 0 of a Red slot bound
/// Up gives "Ranura 1 · " plus the kind plus " · arriba".
/// </summary>
internal static string SlotLabel(ToolCrest item,int index){var slot=item.Slots[index];var binding=slot.Type is ToolItemType.Red or ToolItemType.Skill?slot.AttackBinding switch{AttackToolBinding.Up=>" · arriba",AttackToolBinding.Down=>" · abajo",_=>""}:"";return "Ranura "+(index+1)+" · "+PlayerEquipment.Kind(slot.Type)+binding;}
/// <summary>
/// Crest slots are checked before extra slots and the first match wins. An empty string means the
/// tool is not equipped.
/// </summary>
private string Location(PlayerSlot p,string id){if(crest!=null){var slots=((SerializableNamedList<ToolCrestsData.Data,ToolCrestsData.NamedData>)p.Data.ToolEquips).GetData(crestId).Slots;for(int i=0;slots!=null&&i<slots.Count&&i<crest.Slots.Length;i++)if(slots[i].EquippedTool==id)return SlotLabel(crest,i);}
    foreach(var slot in extras)if(((SerializableNamedList<ToolCrestsData.SlotData,FloatingCrestSlotsData.NamedData>)p.Data.ExtraToolEquips).GetData(slot.Id).EquippedTool==id)return "Vestiblasón · "+PlayerEquipment.Kind(slot.Type);return "";}
/// <summary>
/// Clamps to the row range, so an empty list gives 0. Details, scroll and message are cleared only
/// when the index actually changes.
/// </summary>
internal void Select(int index){int next=Math.Max(0,Math.Min(Math.Max(0,Rows.Length-1),index));if(next!=Selection){Selection=next;Details=false;DetailScroll=0f;Message="";}}
// Deliberately does not touch First: the caller either reveals it or the
// keyboard movement has already done so. This keeps mouse hover stable.
internal void SelectId(string id){var index=Array.FindIndex(Rows,r=>r.Id==id);Select(index>=0?index:Selection);}
/// <summary>
/// The preferred id wins; otherwise the old index is clamped, so selection 7 with 5 new rows
/// becomes 4. Details and message survive only if the selected id stays the same. First is clamped
/// but not revealed.
/// </summary>
internal void ReplaceRows(EquipmentRow[] rows,string? preferred){var selected=Current?.Id??"";var index=Array.FindIndex(rows,r=>r.Id==preferred);int next=index>=0?index:Math.Max(0,Math.Min(Math.Max(0,rows.Length-1),Selection));Rows=rows;Selection=next;if(Current?.Id!=selected){Details=false;DetailScroll=0f;Message="";}First=Math.Min(First,Math.Max(0,Rows.Length-1));}
/// <summary>
/// Movement stops at either end instead of wrapping.
/// </summary>
internal void Move(int delta,int capacity){if(Rows.Length<=0)return;Select(Math.Max(0,Math.Min(Rows.Length-1,Selection+delta)));Reveal(capacity);}
/// <summary>
/// Scrolls the fewest rows needed to show Selection, then keeps the window inside the list.
/// Example: capacity 5, First 0, Selection 6 gives First 2; with 4 rows, First is forced to 0.
/// </summary>
internal void Reveal(int capacity){capacity=Math.Max(1,capacity);if(Selection<First)First=Selection;else if(Selection>=First+capacity)First=Selection-capacity+1;First=Math.Max(0,Math.Min(Math.Max(0,Rows.Length-capacity),First));}
/// <summary>
/// Unwinds one level: closes details, then leaves a picker, and only in the loadout view toggles
/// Ready. Leaving empties Rows and zeroes nextRefresh, so the next Refresh rebuilds and reselects
/// returnId.
/// </summary>
internal void Back(){if(Details){Details=false;DetailScroll=0f;return;}if(View!=EquipmentView.Slots){View=EquipmentView.Slots;Rows=Array.Empty<EquipmentRow>();Selection=First=0;nextRefresh=0;return;}if(!inventory)Ready=!Ready;nextRefresh=0;}
/// <summary>
/// Acting again while the crest list is open works as Back. returnId "crest" makes leaving land on
/// the crest row. Nothing happens before the first rebuild has produced rows.
/// </summary>
internal void ShowCrests(LocalSession s,PlayerSlot p,InventoryFloatingToolSlots[] layouts,double now){if(!p.Ready||!s.IsCurrent(p)||!p.Connected||Rows.Length==0)return;if(View==EquipmentView.Crests){Back();Refresh(s,p,now,layouts,true);return;}View=EquipmentView.Crests;returnId="crest";Details=false;DetailScroll=0f;Selection=First=0;Rows=Array.Empty<EquipmentRow>();Refresh(s,p,now,layouts,true);
    SelectId("crest:"+crestId);}
/// <summary>
/// Navigation rows are handled first and need no lease or save. lastMutationFrame allows at most
/// one change per frame. The actor and data are captured to detect a swap during the change.
/// </summary>
internal void Activate(LocalSession s,PlayerSlot p,int frame,InventoryFloatingToolSlots[] layouts,double now){if(Actor!=p.Handle||!ReferenceEquals(data,p.Data)||!p.Ready||!p.Requested||!s.IsCurrent(p))return;var row=Current;if(row==null)return;if(row.Kind==EquipmentRowKind.Ready){Ready=!Ready;Refresh(s,p,now,layouts,true);return;}if(row.Kind==EquipmentRowKind.CrestMenu){ShowCrests(s,p,layouts,now);return;}if(row.Kind==EquipmentRowKind.Slot||row.Kind==EquipmentRowKind.Extra){if(row.Locked){Message="Esta ranura está bloqueada por la campaña.";return;}target=row.Index;extra=row.Kind==EquipmentRowKind.Extra;targetId=extra&&target<extras.Length?extras[target].Id:"";returnId=row.Id;View=EquipmentView.Tools;Selection=First=0;Rows=Array.Empty<EquipmentRow>();Refresh(s,p,now,layouts,true);if(row.Tool!=null)SelectId("tool:"+row.Tool.name);return;}if(lastMutationFrame==frame)return;var expectedActor=p.Handle;var expectedData=p.Data;using var lease=s.Context.Enter(p);
    // The frame is marked only after every check passes, so a rejected attempt does not block
    // another in the same frame. A crest change while picking aborts, because target would index
    // the wrong crest.
    if(!PlayerEquipment.CanChange(s,p)){Message=PlayerEquipment.Unavailable(s,p);return;}if(row.Locked){Message="Este blasón aún no está desbloqueado.";return;}if(View==EquipmentView.Tools&&p.Data!=null&&p.Data.CurrentCrestID!=crestId){Message="El blasón cambió. Vuelve a elegir la ranura.";nextRefresh=0;return;}lastMutationFrame=frame;
    if(row.Kind==EquipmentRowKind.Rest)s.Benches.Rest(p,false);
    else if(row.Kind==EquipmentRowKind.Crest){
        if(row.Crest==null)throw new InvalidOperationException("El blasón ya no está disponible.");if(row.Crest.name==p.Data.CurrentCrestID){Message="Este blasón ya está equipado.";return;}PlayerEquipment.Crest(s,p,row.Crest);}
    else if(row.Kind==EquipmentRowKind.Empty||row.Kind==EquipmentRowKind.Tool){if(row.Kind==EquipmentRowKind.Tool&&row.Tool==null)throw new InvalidOperationException("La herramienta ya no está disponible.");var refreshedCrest=ToolItemManager.GetCrestByName(crestId);if(refreshedCrest==null)throw new InvalidOperationException("Blasón no disponible.");if(extra){var slots=PlayerEquipment.Extras(layouts);int index=Array.FindIndex(slots,e=>e.Id==targetId);if(index<0)throw new InvalidOperationException("Esta ranura del vestiblasón ya no está disponible.");PlayerEquipment.Extra(s,p,slots[index],row.Tool);}else PlayerEquipment.Slot(s,p,refreshedCrest,target,row.Tool);}
    // If the player was replaced or is no longer current, the seat is left as it was. Only players
    // other than Index 0 are saved here, and a failed save leaves PendingSave set for Flush. The
    // trace gets the 1-based player number.
    if(p.Handle!=expectedActor||!ReferenceEquals(p.Data,expectedData)||!s.IsCurrent(p))return;Ready=false;PendingSave=p.Index!=0&&!s.TrySave(p);s.Trace?.Record("equipment",row.Kind+" "+row.Id,p.Index+1);View=EquipmentView.Slots;Rows=Array.Empty<EquipmentRow>();Details=false;Selection=First=0;Refresh(s,p,now,layouts,true);SelectId(returnId);Message=PendingSave?"Equipo aplicado; no se pudo guardar el perfil. Se reintentará al cerrar.":"Equipo aplicado.";}
/// <summary>
/// Retries only for the same player and data as the failed save; success clears PendingSave.
/// </summary>
internal void Flush(LocalSession s,PlayerSlot p){if(PendingSave&&Actor==p.Handle&&ReferenceEquals(data,p.Data)&&s.IsCurrent(p))PendingSave=!s.TrySave(p);}
}
