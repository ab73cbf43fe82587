// Stands in for the phone's user: the commands a finger (and the back key) carry out on the page
// on top, each run on the UI thread and followed by a moment for the UI to settle.
using System.Diagnostics;
using System.Globalization;
using Switch = Microsoft.Maui.Controls.Switch;

namespace BatonDevice;

public sealed partial class Phone
{
    // ---- commands ----

    /// <summary>Runs one command line (see Program.cs for the list), lets the UI settle and
    /// returns the screen. Throws <see cref="PhoneCommandException"/> when it cannot be done.</summary>
    public async Task<string> RunAsync(string commandLine)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var line = commandLine.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return "";
        var split = line.IndexOfAny([' ', '\t']);
        var command = (split < 0 ? line : line[..split]).ToLowerInvariant();
        var rest = split < 0 ? "" : line[(split + 1)..].Trim();

        switch (command)
        {
            case "show":
            case "quit":
                break;
            case "type":
                await OnUi(() => Type(rest));
                break;
            case "check":
                await OnUi(() => Check(Required(rest, "check NAME")));
                break;
            case "tap":
                var (text, n) = TextAndNumber(Required(rest, "tap TEXT [N]"));
                await OnUi(() => Tap(text, (int)(n ?? 1)));
                break;
            case "select":
                await OnUi(() => Select(ParseInt(Required(rest, "select N"))));
                break;
            case "tab":
                await OnUi(() => Tab(Unquote(Required(rest, "tab TITLE"))));
                break;
            case "refresh":
                await OnUi(Refresh);
                break;
            case "more":
                await OnUi(More);
                break;
            case "scroll":
                await OnUi(() => Scroll(Required(rest, "scroll top|bottom").ToLowerInvariant()));
                break;
            case "slide":
                await OnUi(() => Slide(Required(rest, "slide [NAME] VALUE")));
                break;
            case "back":
                await OnUi(Back);
                break;
            case "ok":
            case "cancel":
                await OnUi(() => Answer(command));
                break;
            case "wait":
                await Task.Delay(TimeSpan.FromSeconds(ParseDouble(Required(rest, "wait SECONDS"))));
                break;
            case "waitfor":
                var (target, seconds) = TextAndNumber(Required(rest, "waitfor TEXT [SECONDS]"));
                return await WaitForAsync(target, seconds.HasValue ? TimeSpan.FromSeconds(seconds.Value) : DefaultWaitFor);
            default:
                throw new PhoneCommandException($"unknown command '{command}'");
        }
        await SettleAsync();
        return Screen();
    }

    /// <summary>Waits until the screen shows <paramref name="text"/> and returns that screen.</summary>
    public async Task<string> WaitForAsync(string text, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var screen = Screen();
            if (screen.Contains(text, StringComparison.Ordinal)) return screen;
            if (sw.Elapsed > timeout)
                throw new PhoneCommandException($"waitfor '{text}' timed out after {timeout.TotalSeconds:0.#} s; the screen:\n{screen}");
            await Task.Delay(100);
        }
    }

    /// <summary>Runs app code on the phone's UI thread (for tests that look at pages or view models).</summary>
    public Task<T> InvokeAsync<T>(Func<T> func) => _ui.InvokeAsync(func);
    public Task InvokeAsync(Action action) => _ui.InvokeAsync(action);

    /// <summary>Runs a command's action on the UI thread. What the app's own code throws there is
    /// a crash on a phone; a PhoneCommandException is the command's failure.</summary>
    private async Task OnUi(Action action)
    {
        try
        {
            await _ui.InvokeAsync(action);
        }
        catch (PhoneCommandException)
        {
            throw;
        }
        catch (Exception e)
        {
            OnCrash(e);
        }
    }

    /// <summary>Lets the UI run until it has been quiet for a moment: no queued work and no HTTP
    /// request in flight (at most a few seconds; use waitfor for longer work).</summary>
    public async Task SettleAsync()
    {
        var quiet = TimeSpan.FromMilliseconds(250);
        var max = TimeSpan.FromSeconds(5);
        var sw = Stopwatch.StartNew();
        var lastBusy = TimeSpan.Zero;
        var seen = _ui.Processed;
        while (sw.Elapsed < max)
        {
            await Task.Delay(20);
            var processed = _ui.Processed;
            if (_ui.Busy || processed != seen || Http.InFlight > 0)
            {
                seen = processed;
                lastBusy = sw.Elapsed;
            }
            else if (sw.Elapsed - lastBusy >= quiet)
            {
                return;
            }
        }
    }

    private void Type(string rest)
    {
        OpenAlert? prompt;
        lock (_gate) prompt = _alerts.LastOrDefault();
        if (prompt?.Info.Kind == "prompt")
        {
            prompt.PromptText = Unquote(rest.StartsWith("prompt ", StringComparison.Ordinal) ? rest[7..] : rest);
            return;
        }
        ThrowIfAlertOpen();
        var split = rest.IndexOfAny([' ', '\t']);
        var name = Required(split < 0 ? rest : rest[..split], "type NAME TEXT");
        var text = split < 0 ? "" : Unquote(rest[(split + 1)..].Trim());
        var node = Named<InputView>(name, "Entry, Editor or SearchBar");
        var input = (InputView)node.Element;
        if (!input.IsEnabled || input.IsReadOnly) throw new PhoneCommandException($"'{name}' does not take input");
        // The whole text is set at once, so TextChanged fires a single time with the final value,
        // and not at all if the value is unchanged. Typing on a device changes the text key by key
        // and fires TextChanged for each keystroke. Focused, Unfocused and Completed are never
        // raised here, while a device raises them as the field gains and loses focus and when the
        // return key is pressed.
        input.Text = text;
    }

    private void Check(string name)
    {
        ThrowIfAlertOpen();
        var node = Named<View>(Unquote(name), "CheckBox or Switch");
        switch (node.Element)
        {
            case CheckBox { IsEnabled: true } box:
                box.IsChecked = !box.IsChecked; // a finger toggles it
                break;
            case Switch { IsEnabled: true } toggle:
                toggle.IsToggled = !toggle.IsToggled;
                break;
            case CheckBox or Switch:
                throw new PhoneCommandException($"'{name}' is disabled");
            default:
                throw new PhoneCommandException($"'{name}' is no CheckBox or Switch");
        }
    }

    private ScreenNode Named<T>(string name, string what) where T : Element
    {
        var (page, nodes) = Current();
        var node = nodes.FirstOrDefault(n => n.Name == name && n.Element is T);
        if (node != null) return node;
        var hidden = page.FindByName(name) is T;
        var names = nodes.Where(n => n.Element is T && n.Name != null).Select(n => n.Name).Distinct();
        throw new PhoneCommandException(hidden
            ? $"'{name}' is not visible"
            : $"no {what} named '{name}' on screen (named: {string.Join(", ", names)})");
    }

    private void Tap(string text, int n)
    {
        OpenAlert? top;
        lock (_gate) top = _alerts.LastOrDefault();
        if (top != null)
        {
            if (!top.Info.Buttons.Contains(text)) ThrowIfAlertOpen();
            Answer(text);
            return;
        }

        var (_, nodes) = Current();
        var candidates = Targets(nodes, t => t == text);
        if (candidates.Count == 0) candidates = Targets(nodes, t => t.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (candidates.Count == 0)
        {
            var offered = nodes.Where(x => x.Text != null && (x.Element is Button || InTappable(nodes, x))).Select(x => x.Text);
            throw new PhoneCommandException($"nothing to tap shows '{text}' (tappable: {string.Join(", ", offered.Distinct())})");
        }
        if (n < 1 || n > candidates.Count)
            throw new PhoneCommandException($"'{text}' is shown by {candidates.Count} tappable element(s), not {n}");

        switch (candidates[n - 1].Element)
        {
            case Button button:
                if (!button.IsEnabled) throw new PhoneCommandException($"the button '{button.Text}' is disabled");
                button.SendPressed();
                button.SendReleased();
                button.SendClicked();
                break;
            case ImageButton imageButton:
                if (!imageButton.IsEnabled) throw new PhoneCommandException("the image button is disabled");
                imageButton.SendPressed();
                imageButton.SendReleased();
                imageButton.SendClicked();
                break;
            case View view:
                if (!view.IsEnabled) throw new PhoneCommandException($"'{text}' is disabled");
                // The position function passed to each TapGestureRecognizer returns null for any
                // element. A handler that calls GetPosition on its TappedEventArgs therefore gets
                // null here, unlike on a device, where it gets the point the finger touched.
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    SendTapped.Invoke(tap, [view, (Func<IElement, Point?>)(_ => null)]);
                break;
        }
    }

    /// <summary>Buttons showing the text, and elements with a tap gesture whose own text or a text
    /// inside them matches; the innermost wins, as a finger lands on it.</summary>
    private static List<ScreenNode> Targets(List<ScreenNode> nodes, Func<string, bool> match)
    {
        var found = new List<int>();
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            if (node.Element is Button or ImageButton)
            {
                if (node.Text != null && match(node.Text)) found.Add(i);
            }
            else if (BatonDevice.Screen.HasTap(node.Element))
            {
                for (var j = i; j < node.End; j++)
                    if (nodes[j].Text != null && match(nodes[j].Text!)) { found.Add(i); break; }
            }
        }
        // Drop a container when a target inside it matches too.
        return found.Where(i => !found.Any(j => j > i && j < nodes[i].End)).Select(i => nodes[i]).ToList();
    }

    private static bool InTappable(List<ScreenNode> nodes, ScreenNode node)
    {
        var index = nodes.IndexOf(node);
        for (var i = 0; i <= index; i++)
            if (nodes[i].End > index && BatonDevice.Screen.HasTap(nodes[i].Element)) return true;
        return false;
    }

    private ItemsView FindItemsView(List<ScreenNode> nodes, Func<ItemsView, bool>? prefer = null)
    {
        var views = nodes.Select(x => x.Element).OfType<ItemsView>().ToList();
        if (views.Count == 0) throw new PhoneCommandException("no CollectionView on screen");
        return views.FirstOrDefault(v => prefer?.Invoke(v) == true) ?? views[0];
    }

    private void Select(int n)
    {
        ThrowIfAlertOpen();
        var (_, nodes) = Current();
        var view = FindItemsView(nodes, v => v is SelectableItemsView { SelectionMode: not SelectionMode.None });
        var items = _screen.Realise(view).Items;
        if (n < 1 || n > items.Count) throw new PhoneCommandException($"the list has {items.Count} item(s), not {n}");
        var item = items[n - 1].Item;
        switch (view)
        {
            case SelectableItemsView { SelectionMode: SelectionMode.Single } single:
                single.SelectedItem = item;
                break;
            case SelectableItemsView { SelectionMode: SelectionMode.Multiple } multiple:
                if (multiple.SelectedItems.Contains(item)) multiple.SelectedItems.Remove(item);
                else multiple.SelectedItems.Add(item);
                break;
            default:
                throw new PhoneCommandException("the list on screen does not select (SelectionMode None): tap its text instead");
        }
    }

    private void Tab(string title)
    {
        ThrowIfAlertOpen();
        if (_window.Navigation.ModalStack.Count > 0) throw new PhoneCommandException("a modal page covers the tabs");
        if (_window.Page is not Shell shell || shell.CurrentItem is not { } item)
            throw new PhoneCommandException("no Shell tabs on screen");
        var section = item.Items.FirstOrDefault(s => s.Title == title)
            ?? throw new PhoneCommandException($"no tab '{title}' (tabs: {string.Join(", ", item.Items.Select(s => s.Title))})");
        if (section != item.CurrentItem && ((IShellItemController)item).ProposeSection(section, true))
            item.CurrentItem = section;
        ShowShellContent(shell);
    }

    private void Refresh()
    {
        ThrowIfAlertOpen();
        var (_, nodes) = Current();
        var view = nodes.Select(x => x.Element).OfType<RefreshView>().FirstOrDefault()
            ?? throw new PhoneCommandException("nothing on screen pulls to refresh (no RefreshView)");
        if (!view.IsEnabled || !view.IsRefreshEnabled) throw new PhoneCommandException("the RefreshView is disabled");
        view.IsRefreshing = true;
    }

    private void More()
    {
        ThrowIfAlertOpen();
        var (_, nodes) = Current();
        // The threshold event is raised at once, with no scrolling at all. On a device,
        // CollectionView raises it itself when scrolling brings the last items within
        // RemainingItemsThreshold of the viewport.
        FindItemsView(nodes, v => v.RemainingItemsThreshold >= 0).SendRemainingItemsThresholdReached();
    }

    private void Scroll(string where)
    {
        ThrowIfAlertOpen();
        var (_, nodes) = Current();
        var view = FindItemsView(nodes, v => v.ItemsSource?.Cast<object>().Any() == true);
        var count = _screen.Realise(view).Items.Count;
        // Nothing is laid out: the list is taken as 10 visible rows of 60 units each. On a device,
        // the indices and offsets come from the measured rows and the real viewport. For 25 items,
        // bottom reports first 15, last 24, offset 900 and centre 19, and top reports first 0,
        // last 9, offset 0 and centre 4.
        const int visible = 10, rowHeight = 60;
        var args = where switch
        {
            "top" => new ItemsViewScrolledEventArgs
            {
                FirstVisibleItemIndex = count == 0 ? -1 : 0,
                LastVisibleItemIndex = Math.Min(count, visible) - 1,
                VerticalDelta = -rowHeight * visible,
                VerticalOffset = 0
            },
            "bottom" => new ItemsViewScrolledEventArgs
            {
                FirstVisibleItemIndex = count == 0 ? -1 : Math.Max(0, count - visible),
                LastVisibleItemIndex = count - 1,
                VerticalDelta = rowHeight * visible,
                VerticalOffset = Math.Max(0, count - visible) * rowHeight
            },
            _ => throw new PhoneCommandException("scroll top|bottom")
        };
        args.CenterItemIndex = (args.FirstVisibleItemIndex + args.LastVisibleItemIndex) / 2;
        view.SendScrolled(args);
    }

    private void Slide(string rest)
    {
        ThrowIfAlertOpen();
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var value = ParseDouble(parts[^1]);
        var (_, nodes) = Current();
        var slider = (parts.Length > 1
                         ? nodes.FirstOrDefault(x => x.Element is Slider && x.Name == parts[0])?.Element
                         : nodes.Select(x => x.Element).OfType<Slider>().FirstOrDefault()) as Slider
                     ?? throw new PhoneCommandException("no such Slider on screen");
        if (!slider.IsEnabled) throw new PhoneCommandException("the Slider is disabled");
        ((ISlider)slider).DragStarted();
        slider.Value = value;
        ((ISlider)slider).DragCompleted();
    }

    /// <summary>The back key: closes an open alert (as cancel), else goes where the window's back
    /// handling goes (modal, then navigation stacks).</summary>
    private void Back()
    {
        if (Alert != null)
        {
            Answer("cancel");
            return;
        }
        if (!((IWindow)_window).BackButtonClicked())
            Output("[phone] back: nothing to go back to (on a phone the app would go to the background)");
    }

    // ---- parsing ----

    private static string Required(string value, string usage) =>
        string.IsNullOrWhiteSpace(value) ? throw new PhoneCommandException("usage: " + usage) : value.Trim();

    private static string Unquote(string text) =>
        text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    /// <summary>"TEXT" or "TEXT N": a trailing number after other words is N.</summary>
    private static (string Text, double? Number) TextAndNumber(string rest)
    {
        var split = rest.LastIndexOfAny([' ', '\t']);
        if (split > 0 && double.TryParse(rest[(split + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return (Unquote(rest[..split].Trim()), number);
        return (Unquote(rest), null);
    }

    private static int ParseInt(string text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : throw new PhoneCommandException($"'{text}' is no number");

    private static double ParseDouble(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : throw new PhoneCommandException($"'{text}' is no number");
}
