/*
 * Holds the state each local seat carries through a session, and tags game objects with the seat
 * and actor they belong to. PlayerSlot groups the seat's hero, player data, input bindings and
 * device, health and silk limits, rescue and recovery helpers, and maps keyed by object. Its
 * computed properties work out whether a seat is leaving, alive, or still holding its controller.
 * An ActorMarker is attached to a game object so code can trace it back to a slot. When a marker
 * flagged as a scene strike is disabled, it asks the active session to forget its object.
 */
using BepInEx.Configuration;
using GlobalEnums;
using HarmonyLib;
using InControl;
using UnityEngine;
using Cyrorix.Silksong.Core;

namespace Cyrorix.Silksong.Native
{
    internal sealed class PlayerSlot
    {
        /// <summary>
        /// Sized from the HeroActionButton enum's array length, so Queue below holds one entry per
        /// hero button.
        /// </summary>
        internal static readonly int ButtonQueueLength = ArrayForEnumAttribute.GetArrayLength(typeof(HeroActionButton));
        /// <summary>
        /// Eight entries, one for each seat a session can hold.
        /// </summary>
        internal static readonly Color[] Colors = new[] { new Color(0.9f,0.9f,0.85f), new Color(0.35f,0.73f,1f), new Color(1f,0.47f,0.59f), new Color(0.49f,0.9f,0.58f), new Color(0.76f,0.57f,1f), new Color(1f,0.8f,0.35f), new Color(0.3f,0.9f,0.84f), new Color(1f,0.62f,0.36f) };
        internal int PendingShardPickups;
        internal (Core.ActorHandle owner, float time) ToolShardNotice;
        internal readonly int Index;
        internal readonly System.Guid Identity;
        internal Core.ActorHandle Handle;
        internal HeroController Hero;
        internal PlayerData Data;
        internal HeroActions Actions;
        internal ControllerIdentity Controller;
        internal bool ControllerAttached;
        internal bool ControllerNeedsNeutral;
        internal HeroChargeEffects Charge;
        internal HeroTalkAnimation Talk;
        internal CollectableItemHeroReaction Reaction;
        internal RandomAudioClipTable TalkAudio;
        internal Vector2 ReactionOffset;
        internal int TalkOverride;
        internal int QueuedBlueHealth;
        internal InputDevice Device = InputDevice.Null;
        internal InputDevice NativeController = InputDevice.Null;
        /// <summary>
        /// Only AcceptingInput and PauseAllowed start true; every other flag here starts false.
        /// </summary>
        internal bool OwnsActions, AcceptingInput = true, PauseAllowed = true, Requested, Ready, Initializing, Down, Suspended, ExcludedDeviceAdded, WaitingForExit;
        internal PartyRecovery.RoomKnockout CarriedKnockout;
        internal bool RestoreAfterPartyWipe;
        internal bool InfestationFromPreviousRoom;
        internal bool ProfileLoaded;
        internal LocalProfiles.Record DeferredProfile;
        internal bool ForceDreamRepress;
        internal string Error = "", DeviceLabel = "";
        internal float[] Queue = new float[ButtonQueueLength];
        internal Core.ActorHandle NailArtReleaseOwner;
        internal int NailArtReleaseFrame;
        internal (Core.ActorHandle Owner, PlayerAction Action, BindingSource Binding, InputDevice Device, int Frame) NailArtHold;
        internal UniqueList<ICancellable> Cancellables = new UniqueList<ICancellable>();
        internal ToolRuntime Tools = new ToolRuntime();
        internal readonly Core.RescueHold Rescue = new Core.RescueHold();
        internal readonly Core.RecoveryClock Recovery = new Core.RecoveryClock();
        internal readonly Core.RescueTauntGesture RescueTaunt = new Core.RescueTauntGesture();
        internal BounceGlobals Bounce = BounceGlobals.Empty;
        internal readonly System.Collections.Generic.HashSet<OwnedRoutine> Routines = new System.Collections.Generic.HashSet<OwnedRoutine>();
        internal readonly Core.SuspendedFlag Simulation = new Core.SuspendedFlag();
        internal readonly System.Collections.Generic.Dictionary<GameObject, GameObject> NailStrikes = new System.Collections.Generic.Dictionary<GameObject, GameObject>(Core.ReferenceComparer<GameObject>.Instance);
        /// <summary>
        /// Resets the hold tuple and the release owner, but leaves NailArtReleaseFrame as it was.
        /// </summary>
        internal void ClearNailArtInput()
        {
            NailArtHold = default;
            NailArtReleaseOwner = default;
        }
        internal readonly System.Collections.Generic.Dictionary<Object, Object> References = new System.Collections.Generic.Dictionary<Object, Object>(Core.ReferenceComparer<Object>.Instance);
        internal bool BoxInactive;
        internal Core.OffscreenRecoveryClock OffscreenRecovery;
        internal (Core.ActorHandle actor, int frame) LocomotionControl;
        internal int QueueFrame = -1;
        internal Vector3 SafePoint;
        internal bool HasSafePoint;
        internal float LastSafeCheck;
        internal float NextUnlockSync;
        internal int ControlVersion;
        internal int SilkMaximum;
        internal int HealthMaximum;
        internal int HealthBase;
        internal PlayerSlot(int index, System.Guid identity) { Index = index; Identity = identity; }
        /// <summary>
        /// Seat 0 never reports a pending exit. Any other seat does once it is no longer requested
        /// but still owns actions, has an excluded device added, or keeps a hero reference.
        /// ReferenceEquals is used so that a destroyed hero object still counts as held.
        /// </summary>
        internal bool ExitPending => Index != 0 && !Requested && (OwnsActions || ExcludedDeviceAdded || !ReferenceEquals(Hero, null));
        /// <summary>
        /// Hero is tested through Unity's bool conversion, so a destroyed hero reads as not alive.
        /// The conditions short-circuit left to right, so Data is only read once Ready, Down and
        /// the hero have passed.
        /// </summary>
        internal bool Alive => Ready && !Down && Hero && Hero.cState.dead == false && Data.health > 0;
        internal bool Connected
        {
            get
            {
                // Seat 0 reads its device from its action set, and null actions count as no
                // device. Every other seat uses its assigned Device.
                InputDevice device = Index != 0 ? Device : Actions?.Device ?? InputDevice.Null;
                // Having no device counts as connected. Otherwise the device must be attached, and
                // for seats other than 0 the stored controller identity must also accept this same
                // device.
                return ReferenceEquals(device, InputDevice.Null) || device.IsAttached && (Index == 0 || Controller.AcceptsSameReference(ControllerIdentity.Of(device)));
            }
        }
    }

    internal sealed class ActorMarker : MonoBehaviour
    {
        internal PlayerSlot Slot;
        internal Core.ActorHandle Handle;
        internal bool IsBody;
        internal bool IsBodyVisual;
        internal bool IsSceneStrike;
        void OnDisable()
        {
            // Only scene-strike markers report, and nothing happens when no session is active.
            if (IsSceneStrike) LocalSession.Active?.ForgetPooled(gameObject);
        }
    }
}
