/*
 * Contract for a chat list's scroll position: bind view and messages via Initialize, bracket
 * older-page inserts with the Before/After pair, and auto-scroll new messages only when at bottom.
 */
using System.Collections.ObjectModel;
using Baton.SQLite;

namespace Baton.Chat.Scrolling;

// 聊天滚动控制器接口
public interface IChatScrollController
{
    void Initialize(CollectionView view, ObservableCollection<MessageLocal> source);

    // 观察尾巴可见情况
    bool IsAtBottom(int lastVisibleIndex, int totalCount);

    // 分页前/后插入；插入前捕获锚点行距离，插入后回到原位
    void BeforeInsertOlder(int anchorIndex);
    void AfterInsertOlder(int anchorIndex, int insertedCount, object? anchorItem);

    void ScrollToBottom(object? lastItem);

    // 收到别人的新消息时：若用户在底部附近，滚到底；若不在底部，不打断
    void AppendNewMessageAdjust(object message, bool wasAtBottom);

    void CancelInsertOlder();
}
