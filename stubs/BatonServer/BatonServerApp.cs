// Stands in for the real Baton server, which cannot be had: the HTTP endpoints and the "chatHub"
// SignalR hub that the app calls, answering from the in-memory ServerState.
using Baton.Model;
using Baton.Model.Chat;
using Baton.Model.DTOs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using System.Globalization;

namespace BatonServer;

public record LoginBody(string? Id, string? Password);
public record ChangePasswordBody(string? LogonId, string? NewPassword);
public record DeviceBody(string? LogonId, string? DeviceId, string? DeviceName, string? OsPlatform, string? OsId,
    string? DeviceManufacturer, string? DeviceModel, string? OsVersion, string? AppVersion, int? AppVersionCode);
public record SendBody(Guid RoomId, string? SenderId, string? MessageType, string? Content, string? ClientTempId);
public record ReadBody(Guid RoomId, string? UserId, long LastReadServerSeq);
public record DmBody(string? MyLogonId, string? TargetLogonId, string? DisplayName);

/// <summary>JoinRoom and LeaveRoom put the caller in and out of the room's group.</summary>
public class ChatHub : Hub
{
    public Task JoinRoom(string roomId) => Groups.AddToGroupAsync(Context.ConnectionId, BatonServerApp.Group(roomId));
    public Task LeaveRoom(string roomId) => Groups.RemoveFromGroupAsync(Context.ConnectionId, BatonServerApp.Group(roomId));
}

public static class BatonServerApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    /// <summary>
    /// Builds the server without starting it. The url argument wins, then --urls or
    /// ASPNETCORE_URLS, then BATON_SERVER_URLS, then DefaultUrl; "http://127.0.0.1:0" takes a
    /// free port, read from app.Urls after StartAsync. State defaults to ServerState.Load().
    /// </summary>
    public static WebApplication Create(string[] args, string? url = null, ServerState? state = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url ?? builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("BATON_SERVER_URLS") ?? DefaultUrl);
        builder.Services.AddSingleton(state ?? ServerState.Load());
        builder.Services.AddSignalR();
        var app = builder.Build();
        app.MapHub<ChatHub>("/chatHub");
        MapAccounts(app);
        MapOrgBoardUpdate(app);
        MapChat(app);
        return app;
    }

    extension(WebApplication app)
    {
        /// <summary>The server's state, the same singleton the endpoints use.</summary>
        public ServerState State => app.Services.GetRequiredService<ServerState>();
    }

    public static string Group(string roomId) => Guid.TryParse(roomId, out var g) ? g.ToString() : roomId;

    /// <summary>Keeps the DTO's own property names (DOC_SEQ, TITLE, REG_DATE) instead of camelCase.</summary>
    static readonly System.Text.Json.JsonSerializerOptions AsNamed = new(System.Text.Json.JsonSerializerDefaults.Web)
        { PropertyNamingPolicy = null, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static IResult Msg(int status, string message) => Results.Json(new { success = false, message }, statusCode: status);

    static object DeviceRow(AccountDevice d) => new
    {
        deviceId = d.DeviceId, deviceName = d.DeviceName, manufacturer = d.Manufacturer, model = d.Model, osVersion = d.OsVersion,
        platform = d.Platform, appVersion = d.AppVersion, appBuild = d.AppBuild, isMobile = d.IsMobile, activated = d.Activated,
        createdAt = d.CreatedAt, lastSeenAt = d.LastSeenAt
    };

    static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    static void MapAccounts(WebApplication app)
    {
        app.MapPost("accountrelay/login", (LoginBody b, ServerState s) =>
        {
            lock (s.Sync)
            {
                var a = s.FindAccount(b.Id);
                if (a == null || string.IsNullOrEmpty(b.Password) || a.HashedPassword != ServerState.HashPassword(b.Password))
                    return Results.Json(new LoginResponse { Success = false, Message = "ID 또는 비밀번호가 올바르지 않습니다." });
                if (!a.Activate)
                    return Results.Json(new LoginResponse { Success = false, LogonId = a.LogonId, Message = "사용이 중지된 계정입니다. 관리자에게 문의하세요." });
                return Results.Json(new LoginResponse
                {
                    Success = true, LogonId = a.LogonId, MaxDevices = a.MaxDevices, DeviceInfo = a.DeviceInfo!, Activate = a.Activate,
                    FirstChangePassword = a.FirstChangePassword, Message = "로그인 성공"
                });
            }
        });

        app.MapPost("Baton/ChangePassword", (ChangePasswordBody b, ServerState s) =>
        {
            if (string.IsNullOrWhiteSpace(b.NewPassword)) return Msg(400, "새 비밀번호를 입력하세요.");
            lock (s.Sync)
            {
                var a = s.FindAccount(b.LogonId);
                if (a == null) return Msg(404, "계정을 찾을 수 없습니다.");
                a.HashedPassword = ServerState.HashPassword(b.NewPassword);
                a.FirstChangePassword = true;
                a.UpdateAt = DateTime.UtcNow;
                return Results.Json(new { success = true, message = "비밀번호가 변경되었습니다." });
            }
        });

        app.MapPost("Baton/CheckDeviceUuid", (DeviceBody b, ServerState s) =>
        {
            lock (s.Sync)
            {
                var d = s.Devices.FirstOrDefault(x => Same(x.DeviceId, b.DeviceId));
                if (d == null) return Results.Json(new { needDeviceInfo = true });
                if (!Same(d.LogonId, b.LogonId)) return Msg(400, "다른 계정에 등록된 장치입니다.");
                if (!d.Activated) return Msg(400, "비활성화된 장치입니다. 관리자에게 문의하세요.");
                d.LastSeenAt = DateTime.UtcNow;
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("Baton/CheckDeviceModel", (DeviceBody b, ServerState s) =>
        {
            lock (s.Sync)
            {
                if (s.FindAccount(b.LogonId) == null) return Msg(404, "계정을 찾을 수 없습니다.");
                var d = s.Devices.FirstOrDefault(x => x.Activated && Same(x.LogonId, b.LogonId) && Same(x.Model, b.DeviceName) && Same(x.Platform, b.OsPlatform));
                if (d == null) return Results.Json(new { needDeviceInfo = true });
                d.LastSeenAt = DateTime.UtcNow;
                return Results.Json(new { success = true });
            }
        });

        app.MapPost("Baton/RegisterDeviceInfo", (DeviceBody b, ServerState s) =>
        {
            lock (s.Sync)
            {
                var a = s.FindAccount(b.LogonId);
                if (a == null) return Msg(404, "계정을 찾을 수 없습니다.");
                if (s.Devices.Count(x => x.LogonId == a.LogonId) >= a.MaxDevices)
                    return Msg(409, $"허용된 최대 장치 수({a.MaxDevices}대)를 초과했습니다. 기존 장치를 삭제한 뒤 다시 시도하세요.");
                var platform = (b.OsPlatform ?? "").Trim().ToLowerInvariant();
                var now = DateTime.UtcNow;
                var d = new AccountDevice
                {
                    DeviceId = Guid.NewGuid().ToString(), LogonId = a.LogonId, Activated = true, IsMobile = platform is "android" or "ios",
                    Manufacturer = b.DeviceManufacturer, Model = b.DeviceModel, DeviceName = b.DeviceName, OsVersion = b.OsVersion,
                    Platform = platform, AppVersion = b.AppVersion, AppBuild = b.AppVersionCode, CreatedAt = now, LastSeenAt = now
                };
                s.Devices.Add(d);
                return Results.Json(new { deviceId = d.DeviceId });
            }
        });

        app.MapPost("Baton/ActiveDeviceCheck", (DeviceBody b, ServerState s) =>
        {
            lock (s.Sync)
            {
                var a = s.FindAccount(b.LogonId);
                if (a == null) return Msg(404, "계정을 찾을 수 없습니다.");
                return s.Devices.Any(x => x.LogonId == a.LogonId && x.Activated)
                    ? Results.Json(new { success = true })
                    : Results.Json(new { success = false, message = "활성화된 장치가 없습니다." });
            }
        });

        app.MapPost("Baton/RegisterPushSubscription", (DeviceBody b, ServerState s) =>
        {
            if (string.IsNullOrWhiteSpace(b.OsId)) return Msg(400, "구독 ID가 없습니다.");
            lock (s.Sync)
            {
                var d = s.Devices.Where(x => Same(x.LogonId, b.LogonId) && Same(x.Model, b.DeviceName) && Same(x.Platform, b.OsPlatform))
                    .OrderByDescending(x => x.LastSeenAt ?? x.CreatedAt).FirstOrDefault();
                if (d == null) return Msg(404, "등록된 장치를 찾을 수 없습니다.");
                d.PushToken = b.OsId.Trim();
                return Results.Json(new { success = true });
            }
        });

        app.MapGet("Baton/Devices", (string? logonId, ServerState s) =>
        {
            lock (s.Sync)
            {
                var a = s.FindAccount(logonId);
                if (a == null) return Msg(404, "계정을 찾을 수 없습니다.");
                return Results.Json(s.Devices.Where(x => x.LogonId == a.LogonId).OrderBy(x => x.CreatedAt).Select(DeviceRow).ToList());
            }
        });

        app.MapDelete("Baton/Devices/{deviceId}", (string deviceId, string? logonId, ServerState s) =>
        {
            lock (s.Sync)
            {
                var d = s.Devices.FirstOrDefault(x => Same(x.DeviceId, deviceId) && Same(x.LogonId, logonId));
                if (d == null) return Msg(404, "해당 계정의 장치를 찾을 수 없습니다.");
                s.Devices.Remove(d);
                return Results.Json(new { success = true, deviceId = d.DeviceId });
            }
        });
    }

    static void MapOrgBoardUpdate(WebApplication app)
    {
        app.MapGet("Baton/DeployOrgTree", (ServerState s) => { lock (s.Sync) return Results.Json(s.OrgTree); });
        app.MapGet("Baton/AllDeployUsers", (ServerState s) => { lock (s.Sync) return Results.Json(s.Users.ToList()); });

        app.MapGet("Baton/UserImage", (string? userId, ServerState s) =>
        {
            var usrId = (userId ?? "").Split('_')[0].Trim();
            lock (s.Sync)
            {
                var person = s.Users.FirstOrDefault(u => Same(u.UserId.Split('_')[0], usrId));
                return person != null && usrId != "" && s.Photos.TryGetValue(person.UserId, out var bytes)
                    ? Results.Bytes(bytes, "image/jpeg")
                    : Msg(404, "사진이 없습니다.");
            }
        });

        app.MapGet("Baton/ActiveBoardTabs", (ServerState s) => { lock (s.Sync) return Results.Json(s.BoardTabs.ToList()); });

        app.MapGet("Baton/LoadMoreBoardData", (int boardSeq, int? offset, int? limit, ServerState s) =>
        {
            lock (s.Sync)
                return Results.Json(s.Posts.Where(p => p.BoardSeq == boardSeq)
                    .OrderByDescending(p => p.RegDate).ThenByDescending(p => p.DocSeq)
                    .Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 30, 0, 200))
                    .Select(p => new BoardDataDto { DOC_SEQ = p.DocSeq, TITLE = p.Title, REG_DATE = p.RegDate }).ToList(), AsNamed);
        });

        app.MapGet("Baton/BoardDetail", (int docSeq, ServerState s) =>
        {
            lock (s.Sync)
            {
                var p = s.Posts.FirstOrDefault(x => x.DocSeq == docSeq);
                return p == null ? Msg(404, "게시글을 찾을 수 없습니다.") : Results.Json(new BoardDetailDto
                {
                    BoardSeq = p.BoardSeq, Title = p.Title, Contents = p.Contents, RegDate = p.RegDate,
                    ReadCnt = p.ReadCnt, UserName = p.UserName, DeptName = p.DeptName
                });
            }
        });

        app.MapGet("Baton/Attachments", (int docSeq, ServerState s) =>
        {
            lock (s.Sync)
            {
                var p = s.Posts.FirstOrDefault(x => x.DocSeq == docSeq);
                return p == null ? Msg(404, "게시글을 찾을 수 없습니다.")
                    : Results.Json(p.Files.Keys.Order(StringComparer.Ordinal).Select(n => new AttachmentDto { VName = n }).ToList());
            }
        });

        app.MapGet("Baton/DownloadAttachment", (int docSeq, int boardSeq, string? vName, ServerState s) =>
        {
            byte[]? bytes = null;
            lock (s.Sync)
                s.Posts.FirstOrDefault(x => x.DocSeq == docSeq && x.BoardSeq == boardSeq)?.Files.TryGetValue(vName ?? "", out bytes);
            if (bytes == null) return Msg(404, "첨부파일을 찾을 수 없습니다.");
            if (!new FileExtensionContentTypeProvider().TryGetContentType(vName!, out var type)) type = "application/octet-stream";
            return Results.File(bytes, type, vName);
        });

        app.MapGet("Update/Latest", (string? platform, ServerState s) =>
        {
            lock (s.Sync)
            {
                var v = s.Versions.Where(x => x.Active && Same(x.Platform, platform))
                    .OrderByDescending(x => x.ParsedVersion).ThenByDescending(x => x.Build).FirstOrDefault();
                return v == null ? Msg(404, "배포된 버전이 없습니다.") : Results.Json(new
                {
                    platform = v.Platform, version = v.Version, build = v.Build, mandatory = v.Mandatory, downloadUrl = v.DownloadUrl, releaseNotes = v.ReleaseNotes
                });
            }
        });
    }

    /// <summary>The user's active rooms, newest message first, with the user's membership.</summary>
    static IEnumerable<(Room room, RoomMember me)> RoomsOf(ServerState s, string? userId, int? page, int? size) =>
        s.Rooms.Select(r => (room: r, me: ServerState.ActiveMember(r, userId)!)).Where(x => x.me != null)
            .OrderByDescending(x => x.room.LastMessageTs ?? x.room.CreatedAt)
            .Skip((Math.Max(1, page ?? 1) - 1) * Math.Clamp(size ?? 20, 1, 200)).Take(Math.Clamp(size ?? 20, 1, 200));

    /// <summary>Answers 304 when If-None-Match holds the etag, else the value with the quoted etag.</summary>
    static IResult WithEtag(HttpContext ctx, string etag, object value)
    {
        ctx.Response.Headers.ETag = $"\"{etag}\"";
        var sent = ctx.Request.Headers.IfNoneMatch.ToString().Split(',')
            .Select(t => t.Trim().Replace("W/", "").Trim('"'));
        return sent.Any(t => t == etag || t == "*") ? Results.StatusCode(304) : Results.Json(value);
    }

    static void MapChat(WebApplication app)
    {
        app.MapGet("ChatRelay/rooms", (string? userId, int? page, int? size, ServerState s) =>
        {
            lock (s.Sync)
                return Results.Json(RoomsOf(s, userId, page, size).Select(x => new
                {
                    roomId = x.room.RoomId, roomType = x.room.RoomType, name = RoomName(s, x.room, x.me.UserId),
                    lastServerSeq = x.room.LastServerSeq, lastMessageTs = x.room.LastMessageTs, lastMessagePreview = x.room.LastMessagePreview,
                    memberCount = x.room.Members.Count(m => m.IsActive),
                    unreadCount = Math.Max(0, x.room.LastServerSeq - x.me.LastReadServerSeq)
                }).ToList());
        });

        app.MapGet("ChatRelay/rooms/compact", (string? userId, int? page, int? size, ServerState s) =>
        {
            lock (s.Sync)
                return Results.Json(RoomsOf(s, userId, page, size).Select(x => new
                {
                    roomId = x.room.RoomId, lastServerSeq = x.room.LastServerSeq, lastMessageTs = x.room.LastMessageTs,
                    metaEtag = ServerState.MetaEtag(x.room), membersEtag = ServerState.MembersEtag(x.room), updatedAt = x.room.UpdatedAt
                }).ToList());
        });

        app.MapGet("ChatRelay/rooms/{roomId:guid}/meta", (Guid roomId, HttpContext ctx, ServerState s) =>
        {
            lock (s.Sync)
            {
                var r = s.FindRoom(roomId);
                return r == null ? Msg(404, "채팅방을 찾을 수 없습니다.") : WithEtag(ctx, ServerState.MetaEtag(r), ServerState.MetaOf(r));
            }
        });

        app.MapGet("ChatRelay/rooms/{roomId:guid}/members", (Guid roomId, HttpContext ctx, ServerState s) =>
        {
            lock (s.Sync)
            {
                var r = s.FindRoom(roomId);
                return r == null ? Msg(404, "채팅방을 찾을 수 없습니다.") : WithEtag(ctx, ServerState.MembersEtag(r), ServerState.MembersOf(r));
            }
        });

        app.MapGet("ChatRelay/delta", (Guid roomId, long? after, int? take, ServerState s) =>
        {
            lock (s.Sync)
            {
                if (s.FindRoom(roomId) == null) return Msg(404, "채팅방을 찾을 수 없습니다.");
                var list = s.Messages.Where(m => m.RoomId == roomId && m.ServerSeq > (after ?? 0)).OrderBy(m => m.ServerSeq)
                    .Take(Math.Clamp(take ?? 200, 1, 1000)).ToList();
                return Results.Json(new
                {
                    messages = list.Select(m => new
                    {
                        roomId = m.RoomId, senderId = m.SenderId, messageId = m.MessageId, serverSeq = m.ServerSeq, messageType = m.MessageType,
                        content = m.Content, clientTempId = m.ClientTempId, createdAt = m.CreatedAt, editedAt = m.EditedAt, deletedAt = m.DeletedAt
                    }).ToList(),
                    maxServerSeq = list.Count > 0 ? list[^1].ServerSeq : Math.Max(0, after ?? 0)
                });
            }
        });

        app.MapGet("ChatRelay/accounts/compact", (int? take, string? updatedAfter, ServerState s) =>
        {
            var since = DateTime.MinValue;
            if (!string.IsNullOrWhiteSpace(updatedAfter))
            {
                if (!DateTimeOffset.TryParse(updatedAfter, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t))
                    return Msg(400, "updatedAfter 형식이 올바르지 않습니다.");
                since = t.UtcDateTime;
            }
            lock (s.Sync)
                return Results.Json(s.Accounts.Where(a => ServerState.Utc(a.UpdateAt) > since)
                    .OrderBy(a => ServerState.Utc(a.UpdateAt)).ThenBy(a => a.LogonId, StringComparer.Ordinal)
                    .Take(Math.Clamp(take ?? 1000, 1, 5000))
                    .Select(a => new
                    {
                        logonId = a.LogonId, usrId = a.UsrId, name = a.Name, thumbnailFile = a.ThumbnailFile,
                        thumbVersion = a.ThumbVersion, activate = a.Activate, updateAt = ServerState.Utc(a.UpdateAt)
                    }).ToList());
        });

        app.MapPost("ChatRelay/send", async (SendBody b, ServerState s, IHubContext<ChatHub> hub) =>
        {
            if (b.Content == null) return Msg(400, "메시지 내용이 없습니다.");
            Message m;
            lock (s.Sync)
            {
                var room = s.FindRoom(b.RoomId);
                if (room == null) return Msg(404, "채팅방을 찾을 수 없습니다.");
                var me = ServerState.ActiveMember(room, b.SenderId);
                if (me == null) return Msg(403, "이 채팅방의 참여자가 아닙니다.");
                var first = string.IsNullOrEmpty(b.ClientTempId) ? null
                    : s.Messages.FirstOrDefault(x => x.ClientTempId == b.ClientTempId && Same(x.SenderId, me.UserId));
                if (first != null) return Ack(first);
                m = new Message
                {
                    MessageId = s.NextMessageId(), RoomId = room.RoomId, ServerSeq = room.LastServerSeq + 1, SenderId = me.UserId,
                    Content = b.Content, MessageType = string.IsNullOrWhiteSpace(b.MessageType) ? "text" : b.MessageType,
                    ClientTempId = b.ClientTempId!, CreatedAt = DateTime.UtcNow, Room = room
                };
                s.Messages.Add(m);
                room.LastServerSeq = m.ServerSeq;
                room.LastMessagePreview = m.Content.Length > 500 ? m.Content[..500] : m.Content;
                room.LastMessageTs = room.UpdatedAt = m.CreatedAt;
                me.LastReadServerSeq = m.ServerSeq;
            }
            await hub.Clients.Group(m.RoomId.ToString()).SendAsync("ReceiveMessageDto", new
            {
                roomId = m.RoomId, senderId = m.SenderId, messageId = m.MessageId, serverSeq = m.ServerSeq, messageType = m.MessageType,
                content = m.Content, clientTempId = m.ClientTempId, createdAt = m.CreatedAt
            });
            return Ack(m);
        });

        app.MapPost("ChatRelay/read", (ReadBody b, ServerState s) =>
        {
            lock (s.Sync)
            {
                var room = s.FindRoom(b.RoomId);
                var me = room == null ? null : ServerState.ActiveMember(room, b.UserId);
                if (me == null) return Msg(404, "채팅방 참여 정보를 찾을 수 없습니다.");
                me.LastReadServerSeq = Math.Max(me.LastReadServerSeq, Math.Min(b.LastReadServerSeq, room!.LastServerSeq));
                me.LastSeenAt = DateTime.UtcNow;
                return Results.Json(new { success = true, lastReadServerSeq = me.LastReadServerSeq });
            }
        });

        app.MapPost("ChatRelay/rooms/dm", (DmBody b, ServerState s) =>
        {
            lock (s.Sync)
            {
                var me = s.FindAccount(b.MyLogonId);
                if (me == null) return Msg(404, "내 계정을 찾을 수 없습니다.");
                var target = s.FindAccount(b.TargetLogonId);
                if (target == null) return Msg(404, "상대방의 채팅 계정을 찾을 수 없습니다.");
                if (me == target) return Msg(400, "자기 자신과의 DM은 만들 수 없습니다.");
                var key = Convert.FromBase64String(ServerState.DmKey(me.LogonId, target.LogonId));
                var room = s.Rooms.FirstOrDefault(r => r.DmKey != null && r.DmKey.SequenceEqual(key));
                if (room == null)
                {
                    var now = DateTime.UtcNow;
                    room = new Room
                    {
                        RoomId = Guid.NewGuid(), RoomType = (byte)Baton.Model.Contracts.RoomType.Dm, CreatedBy = me.LogonId, CreatedAt = now, UpdatedAt = now,
                        Name = string.IsNullOrWhiteSpace(b.DisplayName) ? null : b.DisplayName.Trim(), DmKey = key
                    };
                    foreach (var id in new[] { me.LogonId, target.LogonId })
                        room.Members.Add(new RoomMember { RoomId = room.RoomId, UserId = id, JoinedAt = now, IsActive = true, Room = room });
                    s.Rooms.Add(room);
                }
                return Results.Json(new
                {
                    roomId = room.RoomId, roomType = room.RoomType, name = room.Name, createdBy = room.CreatedBy, createdAt = room.CreatedAt,
                    lastServerSeq = room.LastServerSeq, lastMessagePreview = room.LastMessagePreview, lastMessageTs = room.LastMessageTs,
                    dmKey = Convert.ToBase64String(room.DmKey!)
                });
            }
        });
    }

    static IResult Ack(Message m) => Results.Json(new
    {
        success = true, ack = new { messageId = m.MessageId, serverSeq = m.ServerSeq, createdAt = m.CreatedAt, clientTempId = m.ClientTempId }
    });

    /// <summary>A DM is named after the other member for the viewer; other rooms keep their name.</summary>
    static string? RoomName(ServerState s, Room r, string viewer)
    {
        if (r.RoomType != (byte)Baton.Model.Contracts.RoomType.Dm) return r.Name;
        var peer = r.Members.FirstOrDefault(m => !Same(m.UserId, viewer));
        return (peer == null ? null : s.FindAccount(peer.UserId)?.Name) ?? r.Name;
    }
}
