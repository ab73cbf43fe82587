/*
 * Contract for bringing local chat rooms up to the server's sequence numbers. Callers pass room
 * ids with a server sequence or target: a batch of rooms with optional member, full-account and
 * light-metadata sync, one room with a take size defaulting to 200, or a forced fill to a target;
 * account compaction can be forced.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Baton.Chat.Service;

/// <summary>
/// 统一的补齐调度接口（房间补齐、强制补齐、元数据/账号同步）。
/// 调用方只传 “房间 + 目标序号/水位”。
/// </summary>
public interface IChatBackfillCoordinator
{
    string CurrentUserId { get; }

    Task InitializeForUserAsync(string userId);

    // 刷新房间与补齐
    // syncMembers：是否同步成员
    // syncAccounts：是否同步账号（完整）
    // syncMeta：是否同步轻量元数据
    Task EnsureRoomsBackfillAsync(
        IEnumerable<(Guid roomId, long serverLastSeq, DateTime? lastMsgDt)> rooms,
        bool syncMembers = true,
        bool syncAccounts = false,
        bool syncMeta = true,
        CancellationToken ct = default);

    // 单房间：到 serverSeq
    Task EnsureRoomBackfillAsync(Guid roomId, long serverLastSeq, int take = 200, CancellationToken ct = default);

    // 强制补到 target
    Task EnsureGapBackfillAsync(Guid roomId, long targetServerSeq, CancellationToken ct = default);

    // 账号压缩兜底
    Task EnsureAccountsCompactAsync(bool force = false, CancellationToken ct = default);
}
