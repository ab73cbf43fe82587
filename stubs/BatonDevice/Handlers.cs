// Stands in for MAUI's platform handlers: the application, the window and every page shown get a
// handler that draws nothing but carries the MauiContext (services for Shell's templates and
// routes, and the alert hooks). A NavigationPage's push/pop is reported finished at once, as a
// platform does when its transition ends.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace BatonDevice;

internal sealed class StandInElementHandler : ElementHandler<IElement, object>
{
    public StandInElementHandler(IMauiContext context) : base(new PropertyMapper<IElement, StandInElementHandler>())
    {
        SetMauiContext(context);
    }

    protected override object CreatePlatformElement() => new object();
}

internal sealed class StandInViewHandler : ViewHandler<IView, object>
{
    private static readonly CommandMapper<IView, StandInViewHandler> Commands = new()
    {
        [nameof(IStackNavigation.RequestNavigation)] = (handler, view, arg) =>
        {
            if (view is IStackNavigation nav && arg is NavigationRequest request)
                nav.NavigationFinished(request.NavigationStack);
        }
    };

    public StandInViewHandler(IMauiContext context) : base(new PropertyMapper<IView, StandInViewHandler>(), Commands)
    {
        SetMauiContext(context);
    }

    protected override object CreatePlatformView() => new object();
}

/// <summary>The services the handlers carry: the MauiApp's own, plus the phone's alert dialogs
/// under the keys MAUI's window looks up. Nothing is added to the app's registrations.</summary>
internal sealed class PhoneServiceProvider(
    IServiceProvider inner,
    Func<Page, AlertArguments, Task<bool>> alert,
    Func<Page, ActionSheetArguments, Task<string>> actionSheet,
    Func<Page, PromptArguments, Task<string>> prompt) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" when serviceType == alert.GetType() => alert,
        "Microsoft.Maui.Controls.DisplayActionSheet" when serviceType == actionSheet.GetType() => actionSheet,
        "Microsoft.Maui.Controls.DisplayPrompt" when serviceType == prompt.GetType() => prompt,
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        GetKeyedService(serviceType, serviceKey)
        ?? throw new InvalidOperationException($"No service for type '{serviceType}' with key '{serviceKey}'.");
}
