// Stands in for the phone's display: it reads the page on top as a platform would draw it and
// prints its visible text in visual-tree order. A CollectionView realises no items without a
// platform, so the items are created here from ItemTemplate with the item as BindingContext, kept
// as logical children of the view and reused while the item stays in ItemsSource.
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace BatonDevice;

/// <summary>One visible element on screen. Nodes are in visual-tree order; the subtree of a node
/// is the nodes from its index up to <see cref="End"/> (exclusive).</summary>
internal sealed class ScreenNode(Element element, int level)
{
    public Element Element { get; } = element;
    public int Level { get; } = level;
    public int End { get; set; }
    public string? Line { get; set; }
    /// <summary>The text a finger would aim at: a label's or a button's text.</summary>
    public string? Text { get; set; }
    public string? Name { get; set; }
}

internal sealed partial class Screen
{
    private readonly ConditionalWeakTable<ItemsView, RealisedItems> _realised = new();

    public static Page? TopPage(Window window, out bool modal)
    {
        var modalTop = window.Navigation.ModalStack.LastOrDefault();
        modal = modalTop != null;
        return Unwrap(modalTop ?? window.Page);
    }

    public static Page? Unwrap(Page? page) => page switch
    {
        NavigationPage np => Unwrap(np.CurrentPage),
        Shell shell => shell.CurrentPage,
        FlyoutPage fp => Unwrap(fp.Detail),
        TabbedPage tp => Unwrap(tp.CurrentPage),
        _ => page
    };

    /// <summary>The visible elements of a page, items of CollectionViews included.</summary>
    public List<ScreenNode> Walk(Page page)
    {
        var nodes = new List<ScreenNode>();
        var names = FieldNames(page);
        Walk(page, 0, false, nodes, names);
        return nodes;
    }

    public static string Render(List<ScreenNode> nodes) =>
        string.Join("\n", nodes.Where(n => n.Line != null).Select(n => new string(' ', 2 * n.Level) + n.Line));

    private void Walk(Element element, int level, bool inTappable, List<ScreenNode> nodes, Dictionary<Element, string> names)
    {
        // Only IsVisible set to false hides an element here. An element with zero opacity, zero
        // size, clipped away or scrolled out of a ScrollView's viewport is still read and printed,
        // though a display would not show it.
        if (element is VisualElement { IsVisible: false }) return;
        var node = new ScreenNode(element, level);
        nodes.Add(node);
        node.Name = NameOf(element, names);
        var tappable = inTappable || HasTap(element);
        Describe(node, tappable);

        if (element is ItemsView items)
            WalkItems(items, level + 1, nodes, names);
        else
            foreach (var child in Children(element))
                Walk(child, level, tappable, nodes, names);
        node.End = nodes.Count;
    }

    private static IEnumerable<Element> Children(Element element)
    {
        if (element is Page and not ContentPage) return []; // only the page on top is read
        return ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList();
    }

    private void WalkItems(ItemsView view, int level, List<ScreenNode> nodes, Dictionary<Element, string> names)
    {
        var realised = Realise(view);
        if (realised.Header != null) Walk(realised.Header, level, false, nodes, names);
        else if (view is StructuredItemsView { Header: { } header } && header is not View)
            nodes.Add(new ScreenNode(view, level) { Line = "header: " + OneLine(header.ToString()), End = nodes.Count + 1 });

        if (realised.Items.Count == 0)
        {
            if (realised.Empty != null) Walk(realised.Empty, level, false, nodes, names);
            else if (view.EmptyView is { } empty and not View)
                nodes.Add(new ScreenNode(view, level) { Line = "(empty) " + OneLine(empty.ToString()), End = nodes.Count + 1 });
        }

        for (var i = 0; i < realised.Items.Count; i++)
        {
            var start = nodes.Count;
            Walk(realised.Items[i].View, level, false, nodes, names);
            var lines = nodes.Skip(start).Where(n => n.Line != null).ToList();
            var tag = $"#{i + 1} ";
            if (lines.Count == 0 && start < nodes.Count) nodes[start].Line = tag + "(no text)";
            for (var j = 0; j < lines.Count; j++)
                lines[j].Line = (j == 0 ? tag : new string(' ', tag.Length)) + lines[j].Line;
        }

        if (realised.Footer != null) Walk(realised.Footer, level, false, nodes, names);
    }

    /// <summary>The items of an ItemsView as their template shows them, in ItemsSource order.</summary>
    public RealisedItems Realise(ItemsView view)
    {
        var state = _realised.GetValue(view, _ => new RealisedItems());
        state.Watch(view.ItemsSource);
        var source = view.ItemsSource?.Cast<object?>().ToList() ?? [];

        // Reuse the view already made for the same item; make the rest from the template.
        var pool = new Dictionary<object, Queue<View>>(ItemComparer.Instance);
        foreach (var (item, itemView) in state.Items)
        {
            if (!pool.TryGetValue(item, out var queue)) pool[item] = queue = new Queue<View>();
            queue.Enqueue(itemView);
        }

        var next = new List<(object Item, View View)>();
        // Every item in ItemsSource gets a row, with no virtualisation. A device's CollectionView
        // makes rows only for items near the viewport and recycles those views for other items as
        // it scrolls.
        foreach (var item in source)
        {
            if (item is null) continue;
            var itemView = pool.TryGetValue(item, out var queue) && queue.Count > 0
                ? queue.Dequeue()
                : Attach(view, CreateFromTemplate(view.ItemTemplate, item, view), item);
            if (state.Changed.Remove(item))
            {
                // A platform binds an added, replaced or moved item's row again.
                itemView.BindingContext = null;
                itemView.BindingContext = item;
            }
            next.Add((item, itemView));
        }
        foreach (var leftover in pool.Values.SelectMany(q => q)) view.RemoveLogicalChild(leftover);
        state.Items = next;

        if (view is StructuredItemsView structured)
        {
            state.Header = Supplementary(view, state.Header, structured.Header, structured.HeaderTemplate);
            state.Footer = Supplementary(view, state.Footer, structured.Footer, structured.FooterTemplate);
        }
        state.Empty = next.Count == 0 ? Supplementary(view, state.Empty, view.EmptyView, view.EmptyViewTemplate) : state.Empty;
        return state;
    }

    private static View? Supplementary(ItemsView owner, View? current, object? content, DataTemplate? template)
    {
        if (content is View v)
        {
            if (v.Parent == null) owner.AddLogicalChild(v);
            return v;
        }
        if (content == null || template == null) return null;
        if (current != null && Equals(current.BindingContext, content)) return current;
        if (current != null) owner.RemoveLogicalChild(current);
        return Attach(owner, CreateFromTemplate(template, content, owner), content);
    }

    private static View CreateFromTemplate(DataTemplate? template, object item, BindableObject container)
    {
        if (template is DataTemplateSelector selector) template = selector.SelectTemplate(item, container);
        return template?.CreateContent() switch
        {
            View v => v,
            _ => new Label { Text = item.ToString() } // no template: a platform shows ToString()
        };
    }

    private static View Attach(ItemsView owner, View view, object item)
    {
        view.BindingContext = item;
        owner.AddLogicalChild(view);
        return view;
    }

    private static void Describe(ScreenNode node, bool tappable)
    {
        var name = string.IsNullOrEmpty(node.Name) ? "" : " " + node.Name;
        var tap = tappable ? " (tap)" : "";
        switch (node.Element)
        {
            case Label label:
                var text = LabelText(label);
                if (string.IsNullOrEmpty(text)) return;
                node.Text = OneLine(text);
                node.Line = $"Label {node.Text}{tap}";
                break;
            case Button button:
                node.Text = OneLine(button.Text ?? "");
                node.Line = $"Button [{node.Text}]" + (button.IsEnabled ? "" : " (disabled)");
                break;
            case ImageButton imageButton:
                node.Text = node.Name;
                node.Line = $"ImageButton{name} [{SourceText(imageButton.Source)}]" + (imageButton.IsEnabled ? "" : " (disabled)");
                break;
            case InputView input when input is Entry or Editor or SearchBar:
                var value = input.Text ?? "";
                if (input is Entry { IsPassword: true }) value = new string('*', value.Length);
                var placeholder = value.Length == 0 && !string.IsNullOrEmpty(input.Placeholder) ? $" (placeholder {input.Placeholder})" : "";
                node.Line = $"{input.GetType().Name}{name}: {OneLine(value)}{placeholder}" + (input.IsEnabled ? "" : " (disabled)");
                break;
            case CheckBox check:
                node.Line = $"CheckBox{name}: [{(check.IsChecked ? "x" : " ")}]";
                break;
            case Switch toggle:
                node.Line = $"Switch{name}: {(toggle.IsToggled ? "on" : "off")}";
                break;
            case Slider slider:
                node.Line = $"Slider{name}: {slider.Value:0.##} ({slider.Minimum:0.##}..{slider.Maximum:0.##})";
                break;
            case ProgressBar progress:
                node.Line = $"ProgressBar{name}: {progress.Progress:0.##}";
                break;
            case Image image:
                node.Line = $"Image{name}: {SourceText(image.Source)}{tap}";
                if (HasTap(image)) node.Text = SourceText(image.Source); // a tappable icon is aimed at by its file
                break;
            case WebView web:
                node.Line = $"WebView{name}: {WebText(web.Source)}";
                break;
            case ActivityIndicator { IsRunning: true }:
                node.Line = $"ActivityIndicator{name} (running)";
                break;
            case RefreshView { IsRefreshing: true }:
                node.Line = $"RefreshView{name} (refreshing)";
                break;
            case ItemsView items:
                var count = items.ItemsSource?.Cast<object>().Count() ?? 0;
                node.Line = $"{items.GetType().Name}{name}: {count} item{(count == 1 ? "" : "s")}";
                break;
        }
    }

    public static bool HasTap(Element element) =>
        element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    /// <summary>
    /// A Label whose TextType is Html is printed here with its markup as it stands, while a device
    /// renders that markup as formatted text.
    /// </summary>
    private static string LabelText(Label label) =>
        label.FormattedText is { } formatted
            ? string.Concat(formatted.Spans.Select(s => s.Text))
            : label.Text ?? "";

    public static string OneLine(string? text) =>
        (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim().Replace("\n", " / ");

    private static string SourceText(ImageSource? source) => source switch
    {
        null => "(none)",
        FileImageSource f => f.File,
        UriImageSource u => u.Uri?.ToString() ?? "(uri)",
        FontImageSource f => $"glyph {f.Glyph}",
        StreamImageSource => "(image from stream)",
        _ => source.GetType().Name
    };

    private static string WebText(WebViewSource? source)
    {
        switch (source)
        {
            // HTML is shown as plain text: script and style blocks and tags are stripped and
            // entities decoded, and no script runs and nothing loads. A device's WebView renders
            // the page, runs its scripts and loads a URL source, which here is shown only as its
            // address.
            case HtmlWebViewSource html:
                var text = ScriptOrStyle().Replace(html.Html ?? "", " ");
                text = Tag().Replace(text, " ");
                return Spaces().Replace(WebUtility.HtmlDecode(text), " ").Trim();
            case UrlWebViewSource url:
                return "url " + url.Url;
            default:
                return "(empty)";
        }
    }

    [GeneratedRegex("<(script|style)[^>]*>.*?</\\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ScriptOrStyle();
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex Tag();
    [GeneratedRegex("\\s+")]
    private static partial Regex Spaces();

    /// <summary>x:Name: the XAML loader may keep it in StyleId; else the code-behind field of that name.</summary>
    private static string? NameOf(Element element, Dictionary<Element, string> names) =>
        !string.IsNullOrEmpty(element.StyleId) ? element.StyleId : names.GetValueOrDefault(element);

    private static Dictionary<Element, string> FieldNames(Page page)
    {
        var names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
        for (var type = page.GetType(); type != null && type.Assembly != typeof(Page).Assembly; type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(page) is Element e
                    && ReferenceEquals(page.FindByName(field.Name), e))
                    names.TryAdd(e, field.Name);
        return names;
    }

    private sealed class ItemComparer : IEqualityComparer<object>
    {
        public static readonly ItemComparer Instance = new();
        public new bool Equals(object? x, object? y) => x is ValueType || x is string ? object.Equals(x, y) : ReferenceEquals(x, y);
        public int GetHashCode(object obj) => obj is ValueType || obj is string ? obj.GetHashCode() : RuntimeHelpers.GetHashCode(obj);
    }
}

internal sealed class RealisedItems
{
    private System.Collections.Specialized.INotifyCollectionChanged? _source;

    public List<(object Item, View View)> Items { get; set; } = [];
    /// <summary>Items added, replaced or moved since the rows were last made.</summary>
    public HashSet<object> Changed { get; } = new(ReferenceEqualityComparer.Instance);

    public void Watch(System.Collections.IEnumerable? source)
    {
        if (ReferenceEquals(source, _source)) return;
        if (_source != null) _source.CollectionChanged -= OnChanged;
        _source = source as System.Collections.Specialized.INotifyCollectionChanged;
        if (_source != null) _source.CollectionChanged += OnChanged;
    }

    private void OnChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (var item in e.NewItems?.Cast<object>() ?? []) Changed.Add(item);
    }
    public View? Header { get; set; }
    public View? Footer { get; set; }
    public View? Empty { get; set; }
}
