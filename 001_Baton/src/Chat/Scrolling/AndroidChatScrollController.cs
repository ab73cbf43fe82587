/*
 * Keeps an Android chat list visually still when older messages are inserted above the visible
 * ones, and scrolls to the end when new messages arrive at the bottom. BeforeInsertOlder records
 * the anchor row's top pixel offset and freezes RecyclerView layout. AfterInsertOlder unfreezes
 * layout and, on a later UI turn, scrolls so the anchor row, now shifted by the inserted count,
 * returns to that offset. CancelInsertOlder only lifts the freeze when an insert is abandoned.
 * Initialize must run first, and each Before call needs a matching After or Cancel; _suppressed
 * links them.
 */
using Baton.SQLite;
using System.Collections.ObjectModel;
using AndroidX.RecyclerView.Widget;

namespace Baton.Chat.Scrolling;

/// <summary>Android-specific smooth scrolling using RecyclerView internals.</summary>
public sealed class AndroidChatScrollController : IChatScrollController
{
    private CollectionView _view = null!;
    private ObservableCollection<MessageLocal> _messages = null!;
    
    /// <summary>
    /// The anchor row's top in pixels, taken before insertion; it is 0 when the row was not laid
    /// out.
    /// </summary>
    private int _anchorTop;
    private int _anchorIndex;
    private bool _suppressed; // tracks whether we called SuppressLayout(true)


    public void Initialize(CollectionView view, ObservableCollection<MessageLocal> source)
    {
        _view = view;
        _messages = source;
    }


    /// <summary>
    /// Within two of the last item counts as the bottom: with 50 items, a last visible index of 48
    /// or 49 returns true, and an empty list always does.
    /// </summary>
    public bool IsAtBottom(int lastVisibleIndex, int totalCount)
    =>  totalCount == 0 || lastVisibleIndex >= totalCount - 2;

    public void BeforeInsertOlder(int anchorIndex)
    {
        _anchorIndex = anchorIndex;
        var recycler = _view?.Handler?.PlatformView as RecyclerView;
        if (recycler is null) return;
        
        var layoutManager = recycler.GetLayoutManager() as LinearLayoutManager;
        if (layoutManager is null) return;
        
        var v = layoutManager.FindViewByPosition(anchorIndex);
        _anchorTop = v?.Top ?? 0;

        recycler.SuppressLayout(suppress: true);
        _suppressed = true;
    }

    public void AfterInsertOlder(int anchorIndex, int insertedCount, object anchorItem)
        {
        var recycler = _view?.Handler?.PlatformView as RecyclerView;
        if (recycler is null) return;

        RecyclerView.LayoutManager? layoutManager = recycler.GetLayoutManager();
        if (layoutManager is not LinearLayoutManager lm) return;
        
            // Layout is unfrozen before the count check, so an insert of zero items still releases
            // it.
            if (_suppressed) { recycler.SuppressLayout(suppress: false); _suppressed = false; }
            if (insertedCount <= 0) return;

            // Example: an anchor at index 5 with 20 rows inserted ahead of it moves to index 25.
            var newIndex = anchorIndex + insertedCount;
            // Posting and then yielding puts the scroll after the current turn of the UI loop; any
            // exception from the scroll is swallowed.
            recycler.Post(async () =>
            {
                await Task.Yield();
                try { lm.ScrollToPositionWithOffset(newIndex, _anchorTop); } catch { }
            });
        }
    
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

    // Call this if you need to unwind early due to an error.
    public void CancelInsertOlder()
    {
        if (_suppressed)
        {
            var recycler = _view?.Handler?.PlatformView as RecyclerView;
            if (recycler is not null)
            {
                recycler.SuppressLayout(false);
                _suppressed = false;

            }
            
        }
    }



}
