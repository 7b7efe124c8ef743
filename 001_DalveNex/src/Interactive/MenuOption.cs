/*
 * Pairs a menu's selectable value of any type with its display title and description.
 */
namespace DalveNex.Interactive;

internal sealed record MenuOption<T>(T Value, string Title, string Description);
