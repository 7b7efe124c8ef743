/*
 * Enumerates seven command kinds, Gen through L10nSync, in the interactive namespace.
 */
namespace DalveNex.Interactive;

public enum CommandKind
{
    Gen,
    Sync,
    Merge,
    Compare,
    Inject,
    Update,
    L10nSync
}
