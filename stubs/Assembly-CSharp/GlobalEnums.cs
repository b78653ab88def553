// Stand-in for the game (Assembly-CSharp): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace GlobalEnums { [System.Flags] public enum HeroLockStates { 
        InputBlocked,
        HeroNoControl,
        PositionBlocked,
        ControlLocked,
        Any,
        NoLock,
        ControlLock,
        Hazard,
        GravityLocked,
        NoInput,
        ResetToIdle,
        MovementHold,
        Event,
        Transition,
        All,
        AnimationLocked,
        Movement,
        Attacks,
        ProxyCompletion,
        None,
        NonPause,
        Dead,
        ClampPosition,
        ControlInputDirection,
        NoGravity,
        DisableGravity,
        AnimationControl,
        Nail,
        Dazed,
} }
namespace GlobalEnums { public enum CurrencyType { } }
namespace GlobalEnums { public enum GameState { 
        MAIN_MENU,
        PAUSED,
        PLAYING,
        CUTSCENE,
        ENTERING_LEVEL,
        LOADING,
        EXITING_LEVEL,
} }
namespace GlobalEnums { public enum HazardType { 
        ACID,
        STEAM,
        SPIKES,
        COAL,
        LAVA,
        PIT,
        ZAP,
        SINK,
        COAL_SPIKES,
        RESPAWN_PIT,
        ENEMY,
        EXPLOSION,
        NON_HAZARD,
} }
namespace GlobalEnums { public enum GatePosition { 
        door,
        left,
        right,
        top,
        bottom,
} }
namespace GlobalEnums { public enum ScreenFaderState { 
        Alpha,
} }
namespace GlobalEnums { public enum ActorStates { 
        no_input,
        grounded,
        airborne,
} }
namespace GlobalEnums { public enum InteractPriority { 
        High,
        Default,
} }
namespace GlobalEnums { public enum AttackTypes { } }
namespace GlobalEnums { public enum UIState { 
        MAIN_MENU,
        LOADING,
        CUTSCENE,
        PAUSED,
        PLAYING,
} }
namespace GlobalEnums { public enum DamageMode { 
        FULL_DAMAGE,
} }
namespace GlobalEnums { public enum CollisionSide { 
        right,
        left,
        bottom,
} }
namespace GlobalEnums { [System.Flags] public enum DamagePropertyFlags { 
        None,
} }
// The zones the debug room list leaves out, and the two a host's rooms stand in.
namespace GlobalEnums { public enum MapZone { NONE, UNKNOWN, TEST_AREA, MENU, TUTORIAL, STAND_IN } }
namespace GlobalEnums { public enum MainMenuState { 
        MAIN_MENU,
        PAUSE_MENU,
        KEYBOARD_MENU,
        CONTROLLER_MENU,
} }
namespace GlobalEnums { public enum SkipPromptMode { 
        SKIP_PROMPT,
        NOT_SKIPPABLE_DUE_TO_LOADING,
        NOT_SKIPPABLE,
} }
namespace GlobalEnums { public enum FastTravelLocations { None } }
namespace GlobalEnums { public enum TubeTravelLocations { } }
