// Stand-in for the game's bundled input library (InControl): only the members the plug-in calls; no rendering, physics or game logic.
// Devices and their controls are fed by the host's script.
namespace InControl
{
    public class InputDevice
    {
        public static readonly InputDevice Null = new InputDevice("None");
        public InputDevice(string name) { Name = name; }
        public string Name { get; protected set; }
    }
}
