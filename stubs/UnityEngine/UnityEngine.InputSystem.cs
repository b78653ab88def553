// Stand-in for the engine (UnityEngine): only the members the plug-in calls; no rendering, physics or game logic.
#pragma warning disable
namespace UnityEngine.InputSystem { public class Gamepad { } }
namespace UnityEngine.InputSystem { public static class InputSystem { } }
