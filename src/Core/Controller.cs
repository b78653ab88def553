/*
 * Declares an actor-lifetime check, a disposable transport scene with an arrival callback, a
 * walker over a PlayMaker Fsm with update hooks and stop, and enums naming cleanup, slide-release
 * and slot-exit steps.
 */
using System;
using System.Runtime.CompilerServices;

namespace Cyrorix.Silksong.Core
{
    interface IActorLifetime
    {
        bool IsCurrent(ActorHandle actor);
    }
}

namespace Cyrorix.Silksong.Native
{
    internal enum ActionCleanupPhase
    {
        Performance,
        Attack,
        Recoil,
        Cancellables,
        Crest
    }

    interface ITransportScene : IDisposable
    {
        void Arrived();
    }

    interface IWeakWalker
    {
        HutongGames.PlayMaker.Fsm Machine { get; }
        void Update();
        void FixedUpdate();
        void Stop(bool ownsMotion);
    }

    enum SlideReleaseKind { Control, Animation, Gravity, Collider }

    enum SlotExitPhase { Memory, Story, DisableInput, DestroyInput, ReleaseDevice }
}
