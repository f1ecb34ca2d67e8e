/*
 * Loot categories; integer values index the catalog's weights array.
 */
namespace ElbeTec.Dreams;

internal enum DreamLootCategory
{
    Food,
    Weapon,
    Equipment,
    Coins,
    Ammunition,
    Utility
}
