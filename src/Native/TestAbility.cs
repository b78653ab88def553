/*
 * Names six test abilities with fixed integer values 0 to 5.
 */
namespace Cyrorix.Silksong.Native
{
    enum TestAbility
    {
        Dash = 0,
        WallJump = 1,
        DoubleJump = 2,
        Harpoon = 3,
        SuperJump = 4,
        Glide = 5
    }
}
