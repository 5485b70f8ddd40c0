// Stand-in MAUI handlers (not the Windows ones): the application, the window and every view get a
// handler whose platform object is a stubs/WinUI object (Window, TextBox for text inputs, Button,
// CheckBox, ComboBox, FrameworkElement for the rest), kept in a tree that follows the MAUI tree so
// XamlRoot, focus and key routing work as in WinUI. Nothing is drawn.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XamlWindow = Microsoft.UI.Xaml.Window;

namespace ClientHost;

/// <summary>The built app's services, with the host's handlers in place of the default ones
/// (which have no platform view on plain net10.0).</summary>
sealed class HostServices(IServiceProvider inner, Host host) : IServiceProvider, IKeyedServiceProvider
{
    private readonly HandlerFactory handlers = new(host, inner.GetRequiredService<IMauiHandlersFactory>());
    private readonly IAnimationManager animations = new AnimationManager(new LoopTicker());

    public object? GetService(Type serviceType) =>
        serviceType == typeof(IMauiHandlersFactory) ? handlers
        : serviceType == typeof(IAnimationManager) ? animations
        : inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        ((IKeyedServiceProvider)inner).GetRequiredKeyedService(serviceType, serviceKey);
}

/// <summary>Animation frames on the UI loop, as WinUI renders them on its UI thread: MAUI's default
/// ticker (plain net10.0) fires on pool threads, where it races the UI thread over the running animations.</summary>
sealed class LoopTicker : Ticker
{
    private IDispatcherTimer? timer;

    public override bool IsRunning => timer?.IsRunning ?? false;

    public override void Start()
    {
        if (timer == null)
        {
            timer = Dispatcher.GetForCurrentThread()!.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1000.0 / MaxFps);
            timer.Tick += (_, _) => Fire?.Invoke();
        }
        timer.Start();
    }

    public override void Stop() => timer?.Stop();
}

sealed class HandlerFactory(Host host, IMauiHandlersFactory defaults) : IMauiHandlersFactory
{
    public IElementHandler? GetHandler(Type type) =>
        typeof(IApplication).IsAssignableFrom(type) ? new AppStub(host)
        : typeof(IWindow).IsAssignableFrom(type) ? new WindowStub()
        : typeof(IView).IsAssignableFrom(type) ? new ViewStub(host)
        : new ElementStub();

    public object? GetService(Type serviceType) => GetHandler(serviceType);

    public IElementHandler? GetHandler<T>() where T : IElement => GetHandler(typeof(T));

    public Type? GetHandlerType(Type iview) => GetHandler(iview)?.GetType();

    public IMauiHandlersCollection GetCollection() => defaults.GetCollection();
}

/// <summary>Application.Quit and CloseWindow end the host (it has one window).</summary>
sealed class AppStub(Host host) : ElementHandler<IApplication, Host>(ElementMapper, Commands)
{
    private static readonly CommandMapper<IApplication, AppStub> Commands = new(ElementCommandMapper)
    {
        ["Terminate"] = (h, _, _) => h.PlatformView.Quit(),
        [nameof(IApplication.CloseWindow)] = (h, _, _) => h.PlatformView.Quit(),
    };

    protected override Host CreatePlatformElement() => host;
}

sealed class ElementStub() : ElementHandler<IElement, object>(ElementMapper, ElementCommandMapper)
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>The window: its Content is a root element holding the page's platform view.</summary>
sealed class WindowStub() : ElementHandler<IWindow, XamlWindow>(Map, ElementCommandMapper)
{
    private static readonly PropertyMapper<IWindow, WindowStub> Map = new(ElementMapper)
    {
        [nameof(IWindow.Content)] = (h, w) => ChildSync.Set(h.root, h.attached, w.Content is IView page ? [page] : [], h.MauiContext!),
    };

    private readonly FrameworkElement root = new();
    private readonly List<FrameworkElement> attached = new();

    protected override XamlWindow CreatePlatformElement() => new() { Content = root };
}

static class ChildSync
{
    /// <summary>Makes the platform children of an element the platform views of these MAUI views, in order.</summary>
    public static void Set(DependencyObject parent, List<FrameworkElement> attached, IEnumerable<IView> views, IMauiContext context)
    {
        var now = views.Select(v => (FrameworkElement)v.ToPlatform(context)).ToList();
        if (now.SequenceEqual(attached)) return;
        foreach (var old in attached) parent.RemoveChild(old);
        attached.Clear();
        foreach (var child in now) { parent.AddChild(child); attached.Add(child); }
    }
}

/// <summary>Any view. Layouts and content views keep their children in the platform tree; text
/// inputs keep a TextBox's text and raise Completed on Enter, as the WinUI entry handler does.</summary>
sealed class ViewStub(Host host) : ViewHandler<IView, FrameworkElement>(Map, Commands)
{
    private static readonly PropertyMapper<IView, ViewStub> Map = new(ViewMapper)
    {
        [nameof(IContentView.Content)] = (h, _) => h.SyncChildren(),
        [nameof(ITextInput.Text)] = (h, v) =>
        {
            if (h.PlatformView is TextBox tb && v is ITextInput t && tb.Text != (t.Text ?? ""))
            {
                tb.Text = t.Text ?? "";
                tb.SelectionStart = tb.Text.Length;
                tb.SelectionLength = 0;
            }
        },
    };

    private static readonly CommandMapper<IView, ViewStub> Commands = new(ViewCommandMapper)
    {
        [nameof(IView.Focus)] = (h, _, a) => { if (a is FocusRequest r) r.TrySetResult(h.host.Focus(h.PlatformView)); },
        [nameof(IView.Unfocus)] = (h, _, _) => h.host.Unfocus(h.PlatformView),
        [nameof(ILayoutHandler.Add)] = (h, _, _) => h.SyncChildren(),
        [nameof(ILayoutHandler.Remove)] = (h, _, _) => h.SyncChildren(),
        [nameof(ILayoutHandler.Insert)] = (h, _, _) => h.SyncChildren(),
        [nameof(ILayoutHandler.Clear)] = (h, _, _) => h.SyncChildren(),
        [nameof(ILayoutHandler.Update)] = (h, _, _) => h.SyncChildren(),
    };

    private readonly Host host = host;
    private readonly List<FrameworkElement> attached = new();

    protected override FrameworkElement CreatePlatformView() => VirtualView switch
    {
        ITextInput => new TextBox(),
        IButton or IImageButton => new Microsoft.UI.Xaml.Controls.Button(),
        ICheckBox => new Microsoft.UI.Xaml.Controls.CheckBox(),
        IPicker => new ComboBox(),
        _ => new FrameworkElement(),
    };

    protected override void ConnectHandler(FrameworkElement platformView)
    {
        host.Register(platformView, VirtualView);
        if (VirtualView is IEntry) platformView.KeyUp += OnEntryKeyUp;
    }

    protected override void DisconnectHandler(FrameworkElement platformView) => platformView.KeyUp -= OnEntryKeyUp;

    public override void SetVirtualView(IView view)
    {
        base.SetVirtualView(view);
        SyncChildren();
    }

    private void OnEntryKeyUp(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter && VirtualView is IEntry entry) entry.Completed();
    }

    private void SyncChildren()
    {
        if (MauiContext == null) return;
        IEnumerable<IView> kids = VirtualView switch
        {
            Microsoft.Maui.ILayout layout => layout.ToList(),
            IContentView { PresentedContent: IView content } => [content],
            _ => [],
        };
        ChildSync.Set(PlatformView, attached, kids, MauiContext);
    }
}
