/*
 * Records which travel-menu action opened a map and the callback it registered, so that the chosen
 * trip can later be cancelled by calling that callback with the enum's zero value. Capture accepts
 * a callback only when it has a single target, is bound to the action itself, and points to that
 * action type's location-confirmed handler. It then snapshots the action's state, state machine,
 * result variable and spawned map. Current rechecks those references on every read, HasDestination
 * depends on it, and Cancel throws rather than invoke a stale callback.
 */
using System;
using System.Reflection;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace Cyrorix.Silksong.Native
{
    internal sealed class TravelMenuCancellation
    {
        /// <summary>
        /// Reflection accessors for the private spawned-map field, which Current compares by
        /// reference with the map passed to Capture.
        /// </summary>
        private static readonly FieldAccess.InstanceField<OpenFastTravelUI,FastTravelMap> FastMap=FieldAccess.Instance<OpenFastTravelUI,FastTravelMap>("spawnedMap");
        private static readonly FieldAccess.InstanceField<OpenTubeTravelMap,TubeTravelMap> TubeMap=FieldAccess.Instance<OpenTubeTravelMap,TubeTravelMap>("spawnedMap");
        /// <summary>
        /// These are the handlers a captured callback must point to; if GetMethod finds nothing,
        /// Equals with null fails and Capture returns null.
        /// </summary>
        private static readonly MethodInfo FastLocation=typeof(OpenFastTravelUI).GetMethod("OnLocationConfirmed",BindingFlags.Instance|BindingFlags.NonPublic);
        private static readonly MethodInfo TubeLocation=typeof(OpenTubeTravelMap).GetMethod("OnLocationConfirmed",BindingFlags.Instance|BindingFlags.NonPublic);
        private readonly Func<bool> current;
        private readonly Func<bool> destination;
        private readonly Action cancel;

        private TravelMenuCancellation(Func<bool> current,Action cancel,Func<bool> destination)
        {
            this.current=current;
            this.cancel=cancel;
            this.destination=destination;
        }

        internal bool Current { get { return current(); } }
        internal bool HasDestination { get { return Current && destination(); } }

        internal void Cancel()
        {
            if(!Current)throw new InvalidOperationException("La acción de viaje cambió antes de cancelar su destino.");
            cancel();
        }

        /// <summary>
        /// Returns null when the callback has another target or several targets, or when the action
        /// type, enum type and handler don't form one of the two accepted combinations.
        /// </summary>
        internal static TravelMenuCancellation Capture<T>(FsmStateAction action,FastTravelMapBase<T> map,Action<T> callback) where T:struct,Enum
        {
            if(callback.Target!=action || callback.GetInvocationList().Length!=1)return null;
            FsmState state=action.State;
            Fsm fsm=action.Fsm;
            OpenFastTravelUI fast=action as OpenFastTravelUI;
            if(fast!=null && typeof(T)==typeof(GlobalEnums.FastTravelLocations) && callback.Method.Equals(FastLocation)){
                FsmEnum result=fast.StoreLocation;FsmObject tune=fast.StoreDestinationTune;
                // Only the fast-travel path also pins the destination-tune variable; a destination
                // counts as chosen when the stored enum converts to a nonzero int.
                return new TravelMenuCancellation(()=>ReferenceEquals(fast.State,state) && ReferenceEquals(fast.Fsm,fsm) && ReferenceEquals(fast.StoreLocation,result) && ReferenceEquals(fast.StoreDestinationTune,tune) && ReferenceEquals(FastMap.Get(fast),map),()=>callback(default(T)),()=>Convert.ToInt32(result.Value)!=0);
            }
            OpenTubeTravelMap tube=action as OpenTubeTravelMap;
            if(tube!=null && typeof(T)==typeof(GlobalEnums.TubeTravelLocations) && callback.Method.Equals(TubeLocation)){
                FsmEnum result=tube.StoreLocation;
                return new TravelMenuCancellation(()=>ReferenceEquals(tube.State,state) && ReferenceEquals(tube.Fsm,fsm) && ReferenceEquals(tube.StoreLocation,result) && ReferenceEquals(TubeMap.Get(tube),map),()=>callback(default(T)),()=>Convert.ToInt32(result.Value)!=0);
            }
            return null;
        }
    }
}
