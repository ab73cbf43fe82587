// Stands in for the real Baton server's database, which cannot be had: everything lives in
// memory, loaded at start from Seed/seed.json, Seed/photos/{UserId}.jpg and
// Seed/attachments/{docSeq}/{file}. Lock on Sync before reading or changing anything.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Baton.Model;
using Baton.Model.Bundles;
using Baton.Model.Chat;
using Baton.Model.DTOs;
using Baton.Model.Versioning;

namespace BatonServer;

/// <summary>One notice-board post; Files maps an attachment name to its bytes.</summary>
public class BoardPost
{
    public int DocSeq { get; set; }
    public int BoardSeq { get; set; }
    public string Title { get; set; } = "";
    public string Contents { get; set; } = "";
    public DateTime RegDate { get; set; }
    public int ReadCnt { get; set; }
    public string UserName { get; set; } = "";
    public string DeptName { get; set; } = "";
    [JsonIgnore] public Dictionary<string, byte[]> Files { get; } = new();
}

public class ServerState
{
    public object Sync { get; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<AccountDevice> Devices { get; set; } = new();
    public TreeModel OrgTree { get; set; } = new();
    public List<UserModel> Users { get; set; } = new();
    /// <summary>Photo bytes by the person's full UserId (e.g. "KIMCS_001").</summary>
    [JsonIgnore] public Dictionary<string, byte[]> Photos { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<BoardTabDto> BoardTabs { get; set; } = new();
    public List<BoardPost> Posts { get; set; } = new();
    public List<AppVersion> Versions { get; set; } = new();
    /// <summary>Rooms with their members in Room.Members.</summary>
    public List<Room> Rooms { get; set; } = new();
    public List<Message> Messages { get; set; } = new();

    /// <summary>The next message id to give; ids only grow.</summary>
    public ulong NextMessageId() => Messages.Count == 0 ? 1 : Messages.Max(m => m.MessageId) + 1;

    public static string SeedDirectory => Path.Combine(AppContext.BaseDirectory, "Seed");

    /// <summary>Loads seed.json and the photo and attachment files from a seed folder.</summary>
    public static ServerState Load(string? seedDir = null)
    {
        seedDir ??= SeedDirectory;
        var json = File.ReadAllText(Path.Combine(seedDir, "seed.json"));
        var state = JsonSerializer.Deserialize<ServerState>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        foreach (var room in state.Rooms)
            foreach (var m in room.Members) { m.RoomId = room.RoomId; m.Room = room; }
        var photos = Path.Combine(seedDir, "photos");
        if (Directory.Exists(photos))
            foreach (var f in Directory.GetFiles(photos))
                state.Photos[Path.GetFileNameWithoutExtension(f)] = File.ReadAllBytes(f);
        var attachments = Path.Combine(seedDir, "attachments");
        foreach (var post in state.Posts)
        {
            var dir = Path.Combine(attachments, post.DocSeq.ToString());
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir))
                    post.Files[Path.GetFileName(f)] = File.ReadAllBytes(f);
        }
        return state;
    }

    /// <summary>SHA-256 hex of a fixed salt and the password; seed.json holds these.</summary>
    public static string HashPassword(string password) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("baton-stand-in:" + password)));

    /// <summary>Base64 of SHA-256 over the two login ids, trimmed, lower-cased, sorted and joined by '|'.</summary>
    public static string DmKey(string a, string b)
    {
        var ids = new[] { a.Trim().ToLowerInvariant(), b.Trim().ToLowerInvariant() };
        Array.Sort(ids, StringComparer.Ordinal);
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", ids))));
    }

    public Account? FindAccount(string? logonId) =>
        Accounts.FirstOrDefault(a => string.Equals(a.LogonId, logonId?.Trim(), StringComparison.OrdinalIgnoreCase));

    public Room? FindRoom(Guid roomId) => Rooms.FirstOrDefault(r => r.RoomId == roomId);

    public static RoomMember? ActiveMember(Room room, string? userId) =>
        room.Members.FirstOrDefault(m => m.IsActive && string.Equals(m.UserId, userId?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static object MetaOf(Room r) => new { roomId = r.RoomId, roomType = r.RoomType, name = r.Name, createdBy = r.CreatedBy, createdAt = r.CreatedAt };

    public static List<object> MembersOf(Room r) => r.Members.OrderBy(m => m.JoinedAt).ThenBy(m => m.UserId, StringComparer.Ordinal)
        .Select(m => (object)new { userId = m.UserId, role = m.Role, joinedAt = m.JoinedAt, isActive = m.IsActive }).ToList();

    /// <summary>Etag of the room's meta, from its content: changes when the meta changes.</summary>
    public static string MetaEtag(Room r) => Etag(MetaOf(r));

    /// <summary>Etag of the room's member list, from its content.</summary>
    public static string MembersEtag(Room r) => Etag(MembersOf(r));

    static string Etag(object value) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)))[..16];

    /// <summary>A time read as UTC: local times are converted, unspecified ones taken as UTC.</summary>
    public static DateTime Utc(DateTime t) =>
        t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
}
