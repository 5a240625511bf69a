/*
 * Holds the HUD path pieces used to find icons, e.g. HudPath("Cold/Icon") gives BarGroupPath +
 * "Bar/LayoutGroup/Cold/Icon", and the StatIcon set that tags each row's icon and colour.
 */
using System;

namespace TelvaRen.Features.Inventory;

public partial class HeldItemStats
{
    private const string BarGroupPath = "GAME/GUIManager/Canvas_HUD/BarGroup/";

    private static string HudPath(string path) => BarGroupPath + "Bar/LayoutGroup/" + path;

    private enum StatIcon
    {
        Item,
        Weight,
        Hunger,
        Stamina,
        Cold,
        Injury,
        Sleepy,
        Heat,
        Curse,
        Spores,
        Shield,
        Poison,
        Thorns,
        Crab,
        Web,
        Arrow,
        Petrify,
        FlyTrap,
        Uses,
        Fuel,
        Tags,
        Action,
    }
}
