/*
 * Declares the taunt input states, and the row kinds and views the equipment menu code
 * distinguishes.
 */
using BepInEx.Configuration;
using InControl;
using Cyrorix.Silksong.Core;
using TeamCherry.Localization;

namespace Cyrorix.Silksong.Core
{
    enum TauntInput
    {
        Native,
        Suppressed,
        Pressed,
        Released
    }
}

namespace Cyrorix.Silksong.Native
{
    enum EquipmentRowKind { CrestMenu, Slot, Extra, Crest, Tool, Empty, Rest, Ready }

    enum EquipmentView { Slots, Crests, Tools }
}
