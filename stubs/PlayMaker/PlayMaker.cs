// Stand-in for PlayMaker (HutongGames.PlayMaker): only the members the plug-in calls; no rendering, physics or game logic.
namespace HutongGames.PlayMaker
{
    /// <summary>A state machine: a name, its states, the one active state, and the machine that hosts it.</summary>
    public class Fsm
    {
        public string Name { get; set; } = "FSM";
    }
}
