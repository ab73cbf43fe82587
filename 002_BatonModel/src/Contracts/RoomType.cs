namespace Baton.Model.Contracts;

/// <summary>
/// Kind of chat room, as stored in Room.RoomType.
/// </summary>
public enum RoomType : byte
{
    Group = 0,
    Dm = 1
}
