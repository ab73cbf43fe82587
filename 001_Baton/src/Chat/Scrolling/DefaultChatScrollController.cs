/*
 * A scroll controller that handles only the bottom check and the scroll-to-end calls. Its
 * insert-older hooks do nothing, so no anchor offset is kept when history is prepended above the
 * visible messages.
 */
using Baton.SQLite;
using System.Collections.ObjectModel;

namespace Baton.Chat.Scrolling;

/// <summary>Stateless / Windows controller.</summary>
public sealed class DefaultChatScrollController : IChatScrollController
{
    private CollectionView _view = null!;
    private ObservableCollection<MessageLocal> _messages = null!;

    public void Initialize(CollectionView view, ObservableCollection<MessageLocal> source)
    {
        _view = view;
        _messages = source;
    }

    /// <summary>
    /// Stricter than the Android check: only the last index counts, such as 49 of 50 items.
    /// </summary>
    public bool IsAtBottom(int lastVisibleIndex, int totalCount)
        => totalCount == 0 || lastVisibleIndex >= totalCount - 1;

    /// <summary>
    /// No-ops, so older items are inserted with no position correction.
    /// </summary>
    public void BeforeInsertOlder(int anchorIndex) { }
    public void AfterInsertOlder(int anchorIndex, int insertedCount, object anchorItem) { }

    public void ScrollToBottom(object lastItem)
    {
        if (_view is null || lastItem is null) return;
        _view.ScrollTo(lastItem, group: null, position: ScrollToPosition.End, animate: true);
    }
    public void AppendNewMessageAdjust(object message, bool wasAtBottom)
    {
        if (!wasAtBottom || _view is null || message is null) return;
        _view.ScrollTo(message, group: null, position: ScrollToPosition.End, animate: true);
    }

    public void CancelInsertOlder() { }
}
