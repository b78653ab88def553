/*
 * Keeps at most one interaction prompt for each guest slot (indices 1 to 7; slot 0 is skipped). A
 * prompt is created through a backend when the guest is eligible and an interactable is selected,
 * and it is released as soon as the guest, hero, source or view no longer matches. Tick walks the
 * slots each frame. The updating flag, the clearing counter and version stop a tick from
 * continuing after a nested call, such as Clear, tears entries down. NativeBackend spawns a pooled
 * prompt marker under the primary player's context. NativeView links the marker to an
 * InteractionPromptTag token so that a recycled or disabled marker reads as no longer owned.
 */
using UnityEngine;using PA=Cyrorix.Silksong.Core.PartyMath;

namespace Cyrorix.Silksong.Native;sealed class PartyInteractionPrompts{readonly LocalSession s;readonly InteractionPromptBackend backend;bool updating;int clearing;long version;readonly Entry[] entries=new Entry[8];readonly float[] retryAt=new float[8];
internal string LastError="";
internal PartyInteractionPrompts(LocalSession s):this(s,new NativeBackend(s)){}
internal PartyInteractionPrompts(LocalSession s,InteractionPromptBackend backend){this.s=s;this.backend=backend;}
/// <summary>
/// Counts only guest entries that are not ending, still match their player, and whose view reports
/// current.
/// </summary>
internal int Count{get{int n=0;for(int i=1;i<8;i++){var e=entries[i];if(e is not null&&!e.Ending&&Current(e)&&(e.View?.Current??false))n++;}return n;}}
bool Current(Entry e)=>e.Handle==e.Player.Handle&&ReferenceEquals(e.Hero,e.Player.Hero)&&s.IsCurrent(e.Player);
bool Registered(Entry e)=>!e.Ending&&ReferenceEquals(entries[e.Player.Index],e)&&Current(e);
bool Eligible(PlayerSlot p)=>p.Index>0&&s.InteractionRouting.Available(p)&&!s.InteractionRouting.Busy&&!s.Rescue.IsGhost(p)&&s.Transports?.Has(p)!=true;
/// <summary>
/// State can change during each backend call, so registration and eligibility are checked again
/// after Allowed and again after Select.
/// </summary>
bool Selected(Entry e)=>Registered(e)&&Eligible(e.Player)&&backend.Allowed(e.Player)&&Registered(e)&&Eligible(e.Player)&&ReferenceEquals(backend.Select(e.Player),e.Source)&&Registered(e)&&Eligible(e.Player);

internal void Tick(){Tick(s.GameplayAllowed&&s.Settings.GuestInteractionPrompts.Value,UnityEngine.Time.unscaledTime);}
/// <summary>
/// A Clear during a backend call bumps version, which ends the loop or returns at once. A slot is
/// skipped while now is not finite or is earlier than its retry time. An old entry is dropped when
/// it no longer matches the selected source or its view; a new entry is built only when none
/// remains.
/// </summary>
internal void Tick(bool allowed,float now){if(updating||clearing>0)return;updating=true;var v=version;try{for(int i=1;i<8&&version==v;i++){var p=s.Slots[i];try{if(!allowed||!Eligible(p)){Retire(p);continue;}if(!PA.Finite(now)||now<retryAt[i])continue;bool any=backend.Allowed(p);if(version!=v)return;var src=any?backend.Select(p):null;if(version!=v)return;if(!Eligible(p)){Retire(p);continue;}var old=entries[i];if(old is not null&&(!Registered(old)||!ReferenceEquals(old.Source,src)||old.View?.Current!=true)){Release(old);old=null;}
// While Stepping is set, Release only unregisters the entry, and the finally block completes any
// release that was requested meanwhile. A null view retries one second later, so a failure at now
// = 10 waits until 11.
if(src is null||old is not null)continue;var e=new Entry{Player=p,Handle=p.Handle,Hero=p.Hero,Source=src};entries[i]=e;e.Stepping=true;try{e.View=backend.Create(p,src);if(e.View is null){Release(e);retryAt[i]=now+1;continue;}if(!Selected(e)){Release(e);continue;}var view=e.View;view.Show();if(!Selected(e)||!view.Current)Release(e);}finally{e.Stepping=false;if(e.Ending)Release(e);}
}catch(System.Exception x){LastError=x.ToString();retryAt[i]=PA.Finite(now)?now+3:0;try{Retire(p);}catch(System.Exception y){LastError+="\nCleanup: "+y;}}}}finally{updating=false;}}
/// <summary>
/// Nulls View before releasing it, so a second call releases nothing twice.
/// </summary>
void Release(Entry e){e.Ending=true;if(ReferenceEquals(entries[e.Player.Index],e))entries[e.Player.Index]=null;if(e.Stepping)return;var v=e.View;e.View=null;if(v is not null)v.Release();}
internal void Retire(PlayerSlot p){var e=entries[p.Index];if(e is not null)Release(e);}
/// <summary>
/// The clearing counter turns Tick into a no-op during the clear, and every retry delay is reset
/// afterwards.
/// </summary>
internal void Clear(){clearing++;version++;try{foreach(var p in s.Slots){try{Retire(p);}catch(System.Exception x){LastError=x.ToString();}}}finally{System.Array.Clear(retryAt,0,8);clearing--;}}
internal object Snapshot()=>new{visible=Count,error=LastError};

sealed class Entry{internal PlayerSlot Player;internal Cyrorix.Silksong.Core.ActorHandle Handle;internal HeroController Hero;internal InteractableBase Source;internal InteractionPromptView View;internal bool Ending,Stepping;}
sealed class NativeBackend:InteractionPromptBackend{readonly LocalSession s;internal NativeBackend(LocalSession s){this.s=s;}
static readonly FieldAccess.InstanceField<InteractManager,PromptMarker>Prefab=FieldAccess.Instance<InteractManager,PromptMarker>("interactPromptPrefab");
internal override bool Allowed(PlayerSlot p){if(!p.Alive)return false;using(s.Context.Enter(p))return InteractManager.CanInteract&&p.Hero.CanInteract();}
internal override InteractableBase Select(PlayerSlot p){using(s.Context.Enter(p))return s.Interactions.Select(p);}
/// <summary>
/// Returns null when the manager, prefab or spawned marker is missing. If setup throws, it releases
/// or recycles the marker, then rethrows the error or wraps both errors together.
/// </summary>
internal override InteractionPromptView Create(PlayerSlot player,InteractableBase src){var manager=ManagerSingleton<InteractManager>.UnsafeInstance;if(!manager)return null;var prefab=Prefab.Get(manager);if(!prefab)return null;using(s.Context.Enter(s.Primary,true)){var marker=ObjectPoolExtensions.Spawn(prefab);if(!marker)return null;NativeView v=null;try{var tag=marker.gameObject.GetComponent<InteractionPromptTag>()??marker.gameObject.AddComponent<InteractionPromptTag>();v=new NativeView(s,marker,tag);tag.Token=v;marker.SetLabel(src.InteractLabelDisplay);marker.SetOwner(player.Hero.gameObject);marker.SetFollowing(player.Hero.transform,Vector3.up*2);return v;}catch(System.Exception x){try{if(v is not null)v.Release();else ObjectPoolExtensions.Recycle(marker.gameObject);}catch(System.Exception y){throw new System.AggregateException("Guest interaction prompt creation cleanup",x,y);}throw;}}}}
sealed class NativeView:InteractionPromptView{readonly LocalSession s;readonly PromptMarker marker;readonly InteractionPromptTag tag;bool shown;internal NativeView(LocalSession s,PromptMarker marker,InteractionPromptTag tag){this.s=s;this.marker=marker;this.tag=tag;}
/// <summary>
/// Becomes false once the marker or tag is destroyed, the token points elsewhere, or a shown marker
/// turns invisible.
/// </summary>
internal override bool Current=>marker&&tag&&ReferenceEquals(tag.Token,this)&&(!shown||marker.IsVisible);
internal override void Show(){if(!Current)return;using(s.Context.Enter(s.Primary,true)){marker.Show();shown=true;}}
/// <summary>
/// Only the token owner proceeds, and it clears the token first. A marker that was never shown is
/// recycled. A visible marker is hidden, with recycling as the fallback if hiding fails.
/// </summary>
internal override void Release(){if(!marker||!tag||!ReferenceEquals(tag.Token,this))return;tag.Token=null;using(s.Context.Enter(s.Primary,true)){if(!shown){ObjectPoolExtensions.Recycle(marker.gameObject);return;}if(marker.IsVisible){try{marker.Hide();return;}catch(System.Exception x){try{ObjectPoolExtensions.Recycle(marker.gameObject);}catch(System.Exception y){throw new System.AggregateException("Guest interaction prompt release cleanup",x,y);}throw;}}}}}}
/// <summary>
/// Clearing the token on disable invalidates a view whose pooled marker was deactivated.
/// </summary>
sealed class InteractionPromptTag:MonoBehaviour{internal object Token;void OnDisable()=>Token=null;}
