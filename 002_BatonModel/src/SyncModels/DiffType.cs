/*
 * Names the three kinds of sync difference: Insert, Update and Delete.
 */
namespace Baton.Model.SyncModels;


public enum DiffType
{
    Insert,
    Update,
    Delete
}
