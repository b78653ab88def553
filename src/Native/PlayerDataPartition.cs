/*
 * Tracks per-player state for several heroes sharing one game. PersonalCheckpoints is ticked per
 * player and keeps a ring of recent grounded footholds. Each accepted foothold is written to the
 * hero's hazard respawn inside that player's session context, and the ring can later be searched
 * for a foothold that is still supported. PlayerDataPartition builds per-player PlayerData copies
 * and moves shared world fields between copies. PlayerEquipment checks and applies crest and tool
 * changes under the same per-player context, and restores the tool runtime if a commit throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Cyrorix.Silksong.Native {
    internal sealed class PersonalCheckpoints {
        /// <summary>
        /// Per-player ring of up to Capacity footholds. Next is the slot the next new point takes
        /// and Count is how many slots are filled. Point reads the slot just before Next, so after
        /// 32 writes Next is 0 and Point reads index 31.
        /// </summary>
        private sealed class Sample {
            internal ActorPreparation Identity;
            internal int Count, Next, Written, Rejected;
            internal UnityEngine.Vector3 Point => Points[(Next + Capacity - 1) % Capacity];
            internal readonly UnityEngine.Vector3[] Points = new UnityEngine.Vector3[Capacity];
            internal string Result = "no grounded step";
        }

        /// <summary>
        /// Default backend. It reads live hero state and asks the session's Landing helper for
        /// ground; any backend passed to the constructor replaces it.
        /// </summary>
        private sealed class NativeBackend : CheckpointBackend {
            private readonly LocalSession s;
            internal NativeBackend(LocalSession s) { this.s = s; }
            internal override bool Available(PlayerSlot p) => s.GameplayAllowed && p.Alive && p.Hero.Body && p.Hero.Body.simulated && p.Hero.cState.onGround && !p.Hero.cState.transitioning && !p.Hero.cState.hazardDeath && !p.Hero.cState.hazardRespawning && !p.Hero.cState.isInCutsceneMovement && !p.Hero.controlReqlinquished && !p.Data.atBench && !HazardRespawnTrigger.IsSuppressed && !s.Sequences.Cinematic && !s.Transports.Has(p) && !s.Rescue.IsGhost(p);
            internal override bool Find(PlayerSlot p, out UnityEngine.Vector3 point) => s.Landing.Checkpoint(p, out point);
            internal override bool Supports(PlayerSlot p, UnityEngine.Vector3 point) => s.Landing.Standing(point, p);
            /// <summary>
            /// The actor preparation is required on both sides of the game's hazard-respawn setter,
            /// so the native write is bracketed by the same per-player check.
            /// </summary>
            internal override void Write(PlayerSlot p, UnityEngine.Vector3 point) {
                ActorPreparation identity=new ActorPreparation(s,p);
                identity.Require();
                p.Hero.SetHazardRespawn(point,p.Hero.cState.facingRight);
                identity.Require();
            }
        }

        private readonly LocalSession s;
        private readonly CheckpointBackend backend;
        internal const int Capacity=32;
        /// <summary>
        /// Both arrays have 8 entries indexed by PlayerSlot.Index. A revision is bumped by Forget
        /// or Clear, so a Tick that captured the old value treats everything after that point as
        /// stale.
        /// </summary>
        private readonly PersonalCheckpoints.Sample[] samples=new PersonalCheckpoints.Sample[8];
        private readonly uint[] revisions=new uint[8];

        /// <summary>
        /// A null backend falls back to NativeBackend over the same session.
        /// </summary>
        internal PersonalCheckpoints(global::Cyrorix.Silksong.Native.LocalSession s,CheckpointBackend backend=null){this.s=s;this.backend=backend??new NativeBackend(s);}
        private bool Eligible(PlayerSlot p) { return p.Requested&&p.Ready&&!p.Down&&!p.Suspended&&!p.WaitingForExit&&p.Connected&&s.IsCurrent(p)&&backend.Available(p); }
        internal void Tick(PlayerSlot p,float now) {
            // Non-finite times and calls before the scheduled time return at once. The next check
            // is scheduled even if the later steps fail, so now=10 blocks probes until 10.25.
            if(!Core.PartyMath.Finite(now)||now<p.LastSafeCheck||!Eligible(p)) return;
            p.LastSafeCheck=now+.25f;
            ActorPreparation identity=new ActorPreparation(s,p);
            uint revision=revisions[p.Index];
            // Current is true while the actor identity captured here still holds and no Forget or
            // Clear has run since this Tick began.
            bool Current() { return identity.Current&&revisions[p.Index]==revision; }
            Vector3 point;
            // Find and Eligible call into game code, so staleness is checked again after each of
            // them before anything is written.
            if(!backend.Find(p,out point)||!Current()||!Eligible(p)||!Current()){
                // A failed probe is counted on the existing sample only while this Tick is still
                // current, so a forgotten player's counters are not touched.
                if(Current()){PersonalCheckpoints.Sample rejected=samples[p.Index];if(rejected!=null){rejected.Rejected++;rejected.Result="ground probe rejected";}}
                return;
            }
            // The backend write and the recording both run inside this player's session context,
            // which is disposed when the block ends.
            using(var proof=s.Context.Enter(p,false)){
                if(!Current()) return;
                backend.Write(p,point);
                // If Write left the player stale or ineligible, the hazard respawn has already
                // been set but SafePoint and the ring stay unchanged.
                if(!Current()||!Eligible(p)||!Current()) return;
                p.SafePoint=point;p.HasSafePoint=true;
                PersonalCheckpoints.Sample sample=samples[p.Index]??(samples[p.Index]=new PersonalCheckpoints.Sample());
                // A sample whose stored identity no longer reports current has its counters reset,
                // and it adopts the identity captured by this Tick.
                if(!sample.Identity.Current){sample.Count=sample.Next=sample.Written=sample.Rejected=0;sample.Identity=identity;}
                // A point within 0.1 units of the newest (squared distance under 0.01) overwrites
                // it instead of taking a new slot, so standing still does not flush older
                // footholds. Otherwise the point is appended and Count caps at Capacity.
                if(sample.Count>0&&(sample.Point-point).sqrMagnitude<.01f)sample.Points[(sample.Next+Capacity-1)%Capacity]=point;
                else{sample.Points[sample.Next]=point;sample.Next=(sample.Next+1)%Capacity;sample.Count=Math.Min(Capacity,sample.Count+1);}
                sample.Written++;sample.Result="grounded step recorded";
            }
        }
        /// <summary>
        /// Returns the newest foothold. It succeeds only if the player has a safe point and the
        /// sample's identity is still current. The point may be filled even when the result is
        /// false.
        /// </summary>
        internal bool Try(PlayerSlot p,out UnityEngine.Vector3 point){PersonalCheckpoints.Sample sample=samples[p.Index];point=sample?.Point??default;return p.HasSafePoint&&sample!=null&&sample.Identity.Current;}
        internal bool TrySupported(PlayerSlot p,out UnityEngine.Vector3 point,System.Predicate<UnityEngine.Vector3> accept=null){
            point=default;PersonalCheckpoints.Sample sample=samples[p.Index];
            if(sample==null||!p.HasSafePoint||!p.Requested||!p.Ready||!sample.Identity.Current)return false;
            // Walks from newest to oldest. With Next=5, age 0 reads index 4 and age 5 wraps to
            // index 31.
            for(int age=0;age<sample.Count;age++){
                Vector3 candidate=sample.Points[(sample.Next+Capacity-1-age)%Capacity];
                bool shaped=accept==null||accept(candidate);
                // The caller's predicate and Supports may run arbitrary code, so the search stops
                // if the player or sample changed during either call.
                if(!p.Requested||!p.Ready||!sample.Identity.Current||samples[p.Index]!=sample)return false;
                if(!shaped)continue;
                bool supported=backend.Supports(p,candidate);
                if(!p.Requested||!p.Ready||!sample.Identity.Current||samples[p.Index]!=sample)return false;
                if(supported){point=candidate;sample.Result="verified personal step age="+age;return true;}
            }
            sample.Result="no retained step is still supported";
            return false;
        }
        internal string Describe(PlayerSlot p){PersonalCheckpoints.Sample sample=samples[p.Index];return sample==null?"no personal footstep captured":"steps="+sample.Count+" writes="+sample.Written+" rejected="+sample.Rejected+" identity="+sample.Identity.Current+" latest="+sample.Point+" result="+sample.Result;}
        /// <summary>
        /// Bumping the revision invalidates any Tick in flight for this player. Zeroing
        /// LastSafeCheck lets the next Tick probe at once for any non-negative time.
        /// </summary>
        internal void Forget(PlayerSlot p){revisions[p.Index]++;samples[p.Index]=null;p.LastSafeCheck=0;}
        /// <summary>
        /// Invalidates all players' in-flight ticks and drops every sample. Each player's
        /// LastSafeCheck is left as it is.
        /// </summary>
        internal void Clear(){for(int i=0;i<revisions.Length;i++)revisions[i]++;Array.Clear(samples,0,samples.Length);}
    }

    internal static class PlayerDataPartition {
        /// <summary>
        /// Fields each player keeps separately. Every other writable instance field of PlayerData
        /// counts as shared world state for CopyWorld.
        /// </summary>
        internal static readonly HashSet<string> LocalFields=new HashSet<string>(StringComparer.Ordinal){"health","maxHealth","healthBlue","damagedBlue","damagedPurple","prevHealth","silk","silkParts","ShellShards","TempShellShardStore","atBench","hazardRespawnLocation","hazardRespawnFacing","isInvincible","disablePause","isInventoryOpen","CurrentCrestID","PreviousCrestID","IsCurrentCrestTemp","ToolEquips","ExtraToolEquips","Tools","ToolLiquids","ToolLiquidsOverride","toolAmountsOverride","LightningToolToggle","MaggotCharmHits","tempRespawnScene","tempRespawnMarker","tempRespawnType","nonLethalRespawnScene","nonLethalRespawnMarker","nonLethalRespawnType","PreMemoryState","HasStoredMemoryState"};
        /// <summary>
        /// MemberwiseClone is protected, so a dynamic method with visibility checks skipped calls
        /// it. The result is a shallow copy in which reference fields still point at the source's
        /// objects.
        /// </summary>
        private static readonly Func<PlayerData,PlayerData> Clone=BuildClone();
        internal static readonly Action<PlayerData,PlayerData> CopyWorld=BuildCopy();
        private static readonly System.Reflection.FieldInfo Amounts=FieldAccess.Field(typeof(PlayerData),"toolAmountsOverride");
        private static Func<PlayerData,PlayerData> BuildClone(){
            var method=new System.Reflection.Emit.DynamicMethod("Cyrorix_PDClone",typeof(PlayerData),new[]{typeof(PlayerData)},typeof(PlayerDataPartition),true);
            var il=method.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);il.Emit(System.Reflection.Emit.OpCodes.Call,typeof(object).GetMethod("MemberwiseClone",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic));
            il.Emit(System.Reflection.Emit.OpCodes.Castclass,typeof(PlayerData));il.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Func<PlayerData,PlayerData>)method.CreateDelegate(typeof(Func<PlayerData,PlayerData>));
        }
        /// <summary>
        /// Emits one load-and-store pair per field, so CopyWorld(source, target) copies every
        /// non-readonly field outside LocalFields from the first argument into the second. The
        /// field list is fixed when the delegate is built.
        /// </summary>
        private static Action<PlayerData,PlayerData> BuildCopy(){
            var method=new System.Reflection.Emit.DynamicMethod("Cyrorix_PDWorld",null,new[]{typeof(PlayerData),typeof(PlayerData)},typeof(PlayerDataPartition),true);
            var il=method.GetILGenerator();
            const System.Reflection.BindingFlags flags=System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance;
            foreach(var field in typeof(PlayerData).GetFields(flags)){if(field.IsInitOnly||LocalFields.Contains(field.Name))continue;il.Emit(System.Reflection.Emit.OpCodes.Ldarg_1);il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);il.Emit(System.Reflection.Emit.OpCodes.Ldfld,field);il.Emit(System.Reflection.Emit.OpCodes.Stfld,field);}
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Action<PlayerData,PlayerData>)method.CreateDelegate(typeof(Action<PlayerData,PlayerData>));
        }
        /// <summary>
        /// Builds a per-player copy. It starts from a shallow clone, then gives the copy its own
        /// tool containers, crest slot lists, amount-override dictionary and byte arrays, so later
        /// edits to one player's data do not reach the source.
        /// </summary>
        internal static PlayerData Create(PlayerData source) {
            PlayerData result=Clone(source);
            result.ToolEquips=new ToolCrestsData();result.ExtraToolEquips=new FloatingCrestSlotsData();result.Tools=new ToolItemsData();result.ToolLiquids=new ToolItemLiquidsData();
            // Each crest entry keeps its data but gets a new slot list; a missing list becomes an
            // empty one.
            if(source.ToolEquips!=null)foreach(var kv in source.ToolEquips.Enumerate()){var copy=kv.Value;copy.Slots=copy.Slots==null?new List<ToolCrestsData.SlotData>():new List<ToolCrestsData.SlotData>(copy.Slots);result.ToolEquips.SetData(kv.Key,copy);}
            if(source.ExtraToolEquips!=null)foreach(var kv in source.ExtraToolEquips.Enumerate())result.ExtraToolEquips.SetData(kv.Key,kv.Value);
            if(source.Tools!=null)foreach(var kv in source.Tools.Enumerate())result.Tools.SetData(kv.Key,kv.Value);
            if(source.ToolLiquids!=null)foreach(var kv in source.ToolLiquids.Enumerate())result.ToolLiquids.SetData(kv.Key,kv.Value);
            if(source.ToolLiquidsOverride!=null){result.ToolLiquidsOverride=new ToolItemLiquidsData();foreach(var kv in source.ToolLiquidsOverride.Enumerate())result.ToolLiquidsOverride.SetData(kv.Key,kv.Value);}
            // toolAmountsOverride is reached through reflection and copied into a new dictionary
            // when present.
            var amounts=Amounts.GetValue(source) as Dictionary<string,int>;if(amounts!=null)Amounts.SetValue(result,new Dictionary<string,int>(amounts));
            var corpse=source.HeroCorpseMarkerGuid;if(corpse!=null)result.HeroCorpseMarkerGuid=(byte[])corpse.Clone();
            // Any local field holding a byte array gets its own clone. Non-array local fields keep
            // the values from the shallow clone.
            foreach(var field in typeof(PlayerData).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)){if(!LocalFields.Contains(field.Name))continue;var value=field.GetValue(source) as byte[];if(value!=null)field.SetValue(result,value.Clone());}
            // The copy starts away from the bench, with pause allowed and the inventory closed,
            // whatever the source's state.
            result.atBench=false;result.disablePause=false;result.isInventoryOpen=false;return result;
        }
        internal static void ClearAmounts(PlayerData data){Amounts.SetValue(data,null);}
        /// <summary>
        /// Copies silk capacity, spool state and the cocoon/corpse fields from world data to one
        /// player. The marker array is assigned directly here, not cloned.
        /// </summary>
        internal static void CopySilkProgression(PlayerData world,PlayerData actor){actor.silkMax=world.silkMax;actor.silkSpoolParts=world.silkSpoolParts;actor.silkRegenMax=world.silkRegenMax;actor.IsSilkSpoolBroken=world.IsSilkSpoolBroken;actor.HeroCorpseScene=world.HeroCorpseScene;actor.HeroDeathScenePos=world.HeroDeathScenePos;actor.HeroDeathSceneSize=world.HeroDeathSceneSize;actor.HeroCorpseMarkerGuid=world.HeroCorpseMarkerGuid;actor.HeroCorpseType=world.HeroCorpseType;actor.HeroCorpseMoneyPool=world.HeroCorpseMoneyPool;}
        internal static bool HasCocoon(PlayerData world){return !string.IsNullOrEmpty(world.HeroCorpseScene);}
        internal static bool SharedSpoolBroken(PlayerData world){return world.IsSilkSpoolBroken&&HasCocoon(world);}
        /// <summary>
        /// A broken spool with no cocoon scene is cleared. The method returns true only when it
        /// changed the flag.
        /// </summary>
        internal static bool RepairOrphanedSpool(PlayerData world){if(!world.IsSilkSpoolBroken||HasCocoon(world))return false;world.IsSilkSpoolBroken=false;return true;}
        /// <summary>
        /// Health is clamped for the saved copy. With maximum 5, health 0 becomes 5 and health 7
        /// becomes 5; a maximum of 0 is raised to 1.
        /// </summary>
        internal static PlayerData RecoverySaveCopy(PlayerData source,int maximum){PlayerData copy=Clone(source);maximum=Math.Max(1,maximum);copy.health=source.health<=0?maximum:Math.Min(source.health,maximum);return copy;}
        internal static PlayerData VitalsSaveCopy(PlayerData source,int health,int silk){PlayerData copy=Clone(source);copy.health=health;copy.silk=silk;return copy;}
        internal static void ShareUnlocks(PlayerData world,PlayerData actor){
            // Unlock and hidden flags follow the world. The world's AmountLeft is copied only when
            // this call turns a locked tool unlocked for the player, so amounts on tools the
            // player already has stay their own.
            foreach(var kv in world.Tools.Enumerate()){var item=actor.Tools.GetData(kv.Key);bool grantedLifetime=!item.IsUnlocked&&kv.Value.IsUnlocked;item.IsUnlocked=kv.Value.IsUnlocked;item.IsHidden=kv.Value.IsHidden;if(grantedLifetime)item.AmountLeft=kv.Value.AmountLeft;actor.Tools.SetData(kv.Key,item);} 
            // World slots beyond the player's count are appended whole. Existing slots take only
            // the unlock flag, which keeps each player's equipped tools.
            foreach(var kv in world.ToolEquips.Enumerate()){var crest=actor.ToolEquips.GetData(kv.Key);crest.IsUnlocked=kv.Value.IsUnlocked;if(crest.Slots==null)crest.Slots=new List<ToolCrestsData.SlotData>();var slots=kv.Value.Slots;if(slots!=null)for(int i=0;i<slots.Count;i++){if(i>=crest.Slots.Count)crest.Slots.Add(slots[i]);else{var slot=crest.Slots[i];slot.IsUnlocked=slots[i].IsUnlocked;crest.Slots[i]=slot;}}actor.ToolEquips.SetData(kv.Key,crest);} 
            foreach(var kv in world.ExtraToolEquips.Enumerate()){var extra=actor.ExtraToolEquips.GetData(kv.Key);extra.IsUnlocked=kv.Value.IsUnlocked;actor.ExtraToolEquips.SetData(kv.Key,extra);} 
        }
    }

    internal static class PlayerEquipment {
        internal readonly struct ExtraSlot {
            internal readonly string Id; internal readonly ToolItemType Type;
            internal ExtraSlot(string id,ToolItemType type){Id=id;Type=type;}
        }
        internal static ToolCrest[] Crests(){return ToolItemManager.GetAllCrests().Where(c=>c&&c.IsVisible).ToArray();}
        internal static ToolItem[] Tools(){return ToolItemManager.GetUnlockedTools().Where(t=>t&&t.IsUnlockedNotHidden).ToArray();}
        internal static ExtraSlot[] Extras(){return Extras(Resources.FindObjectsOfTypeAll<InventoryFloatingToolSlots>());}
        /// <summary>
        /// Scans every floating-slot layout through reflection. In each layout the last config
        /// whose condition is fulfilled wins. Slots are keyed by Id, so a later layout overwrites
        /// an earlier duplicate, and empty ids are skipped.
        /// </summary>
        internal static ExtraSlot[] Extras(InventoryFloatingToolSlots[] layouts){var found=new Dictionary<string,ExtraSlot>(StringComparer.Ordinal);foreach(var instance in layouts){if(!instance)continue;object chosen=null;var configs=FieldAccess.Field(instance.GetType(),"configs").GetValue(instance) as System.Collections.IEnumerable;if(configs is not null)foreach(var config in configs)if(config is not null&&((PlayerDataTest)FieldAccess.Field(config.GetType(),"Condition").GetValue(config)).IsFulfilled)chosen=config;if(chosen is null)continue;var slots=FieldAccess.Field(chosen.GetType(),"Slots").GetValue(chosen) as System.Collections.IEnumerable;if(slots is null)continue;foreach(var slot in slots){if(slot is null)continue;string id=(string)FieldAccess.Field(slot.GetType(),"Id").GetValue(slot);var type=(ToolItemType)FieldAccess.Field(slot.GetType(),"Type").GetValue(slot);if(!string.IsNullOrEmpty(id))found[id]=new ExtraSlot(id,type);}}return found.Values.ToArray();}
        internal static string Restriction(PlayerSlot p){return EquipmentRestrictions.Reason(p.Data,ToolItemManager.ActiveState,ToolItemManager.IsCursed);}
        internal static bool CanChange(LocalSession s,PlayerSlot p){
            // Every listed condition must hold, including a party member near a bench and an empty
            // restriction reason.
            return s.NativeStateCurrent&&s.IsCurrent(p)&&p.Requested&&!p.Initializing&&p.Error.Length==0&&s.RoomReady&&p.Alive&&p.Connected&&!p.Suspended&&!p.WaitingForExit&&!s.Transports.Has(p)&&!s.Rescue.IsGhost(p)&&!s.Compatibility.BlocksInput&&InventoryPermits(s,p)&&!s.Sequences.BlocksInventory&&s.Benches.PartyNear()&&Restriction(p).Length==0;
        }
        /// <summary>
        /// Allowed when the session's equipment view is open. Otherwise no session inventory may be
        /// active and neither the primary player's nor this player's game inventory may be open.
        /// </summary>
        private static bool InventoryPermits(global::Cyrorix.Silksong.Native.LocalSession s,PlayerSlot p){return s.Inventory.EquipmentOpen||!s.Inventory.Active&&!s.Primary.Data.isInventoryOpen&&!p.Data.isInventoryOpen;}
        /// <summary>
        /// Checks run in a fixed order and the first failing one gives the message, so a
        /// disconnected player away from the bench sees the controller message. The final CanChange
        /// test catches conditions not listed, such as the room not being ready.
        /// </summary>
        internal static string Unavailable(LocalSession s,PlayerSlot p){
            if(!s.NativeStateCurrent||!s.IsCurrent(p))return "La partida cambió. Vuelve a abrir el equipo de esta sesión.";
            if(!p.Connected)return "Mando desconectado. Reasígnalo desde Controles.";
            if(!p.Requested||p.Initializing||p.Error.Length>0||!p.Alive||p.Suspended)return "Espera a que esta Hornet vuelva a estar disponible.";
            if(!InventoryPermits(s,p))return "Cierra el inventario del juego para cambiar el equipo aquí.";
            string restriction=Restriction(p);
            if(restriction.Length>0)return restriction;
            if(s.Sequences.BlocksInventory)return "Espera a que termine la secuencia del grupo.";
            if(p.WaitingForExit||s.Transports.Has(p)||s.Rescue.IsGhost(p)||s.Compatibility.BlocksInput)return "Termina el viaje, rescate o edición antes de cambiar equipo.";
            if(!s.Benches.PartyNear())return "No se está cerca del banco.";
            if(!CanChange(s,p))return "Esta Hornet aún no puede equiparse.";
            return "Banco cercano · puedes equiparte.";
        }
        /// <summary>
        /// Throws with the same message Unavailable would show, so the error text matches the
        /// reason shown to the player.
        /// </summary>
        private static void Require(LocalSession s,PlayerSlot p){if(!CanChange(s,p))throw new InvalidOperationException(Unavailable(s,p));}
        internal static void Crest(LocalSession s,PlayerSlot p,ToolCrest crest){using(s.Context.Enter(p,false)){Require(s,p);if(!crest.IsUnlocked||!crest.IsVisible)throw new InvalidOperationException("Blasón no disponible.");ToolItemManager.SetEquippedCrest(crest.name);Changed(p);} }
        /// <summary>
        /// The slot must belong to the current crest and be unlocked, and a given tool must match
        /// the slot's type. A null or destroyed tool clears the slot by passing an empty name.
        /// </summary>
        internal static void Slot(LocalSession s,PlayerSlot p,ToolCrest crest,int index,ToolItem tool){using(s.Context.Enter(p,false)){Require(s,p);var equipped=p.Data.ToolEquips.GetData(crest.name);if(crest.name!=p.Data.CurrentCrestID)throw new InvalidOperationException("El blasón cambió. Selecciona de nuevo la ranura.");if(!crest.IsUnlocked||!SlotUnlocked(p,crest,index))throw new InvalidOperationException("Ranura bloqueada.");var info=crest.Slots[index];if(tool&&(!tool.IsUnlockedNotHidden||tool.Type!=info.Type))throw new InvalidOperationException("Herramienta de otro tipo o bloqueada.");Apply(s,p,EquipmentEdit.Slot(p.Data,crest.name,crest.Slots,index,tool?tool.name:""));} }
        /// <summary>
        /// The extra slot is checked against a fresh Extras() scan, so a slot whose layout
        /// condition stopped holding is refused.
        /// </summary>
        internal static void Extra(LocalSession s,PlayerSlot p,ExtraSlot slot,ToolItem tool){using(s.Context.Enter(p,false)){Require(s,p);if(!Extras().Any(e=>e.Id==slot.Id&&e.Type==slot.Type))throw new InvalidOperationException("Ranura extra no disponible.");if(tool&&(!tool.IsUnlockedNotHidden||tool.Type!=slot.Type))throw new InvalidOperationException("Herramienta incompatible.");var crest=ToolItemManager.GetCrestByName(p.Data.CurrentCrestID);if(!crest)throw new InvalidOperationException("Blasón no disponible.");Apply(s,p,EquipmentEdit.Extra(p.Data,crest.name,crest.Slots,slot.Id,tool?tool.name:""));} }
        /// <summary>
        /// An index out of range is locked. Without saved slot data the default slot state is
        /// passed to EquipmentEdit.
        /// </summary>
        internal static bool SlotUnlocked(PlayerSlot p,ToolCrest crest,int index){if(index<0||index>=crest.Slots.Length)return false;var data=p.Data;var state=data.ToolEquips.GetData(crest.name);var crestData=state.Slots;return EquipmentEdit.SlotUnlocked(crest.Slots[index],crestData!=null&&index<crestData.Count?crestData[index]:default);}
        /// <summary>
        /// An unchanged edit returns early. Otherwise the tool runtime is captured first; if the
        /// commit throws, it is restored only while the player is still current, and the exception
        /// is rethrown.
        /// </summary>
        private static void Apply(LocalSession s,PlayerSlot p,EquipmentEdit edit){if(!edit.Changed)return;var snapshot=new ToolRuntime();snapshot.Capture(s.ToolManager);try{edit.Commit(tools=>{ToolRuntime.MarkEquipmentChanged(s.ToolManager);ToolItemManager.SetEquippedTools(p.Data.CurrentCrestID,tools);Changed(p);});}catch{if(s.IsCurrent(p))snapshot.Apply(s.ToolManager);throw;}}
        /// <summary>
        /// After the game's change event and charm update, the player's cached silk and health
        /// maximums are refreshed from their data.
        /// </summary>
        private static void Changed(PlayerSlot p){ToolItemManager.SendEquippedChangedEvent(true);p.Hero.CharmUpdate();p.SilkMaximum=p.Data.CurrentSilkMax;p.HealthMaximum=p.Data.CurrentMaxHealth;}
        internal static string Name(ToolItem item){string name=item.DisplayName.ToString();return string.IsNullOrWhiteSpace(name)?item.name:name;}
        internal static string Name(ToolCrest item){string name=item.DisplayName.ToString();return string.IsNullOrWhiteSpace(name)?item.name:name;}
        /// <summary>
        /// Red, blue and yellow have their own labels; any other type is labelled as silk.
        /// </summary>
        internal static string Kind(ToolItemType type){switch(type){case ToolItemType.Red:return "Roja";case ToolItemType.Blue:return "Azul";case ToolItemType.Yellow:return "Amarilla";default:return "Seda";}}
    }
}
