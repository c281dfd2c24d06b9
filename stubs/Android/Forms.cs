// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init gives Xamarin.Forms the phone's services
// (main-thread queue, timers, assemblies, named sizes, system resources), and
// FormsApplicationActivity.LoadApplication plays the platform with no screen: every element that
// joins the application is platform-enabled (so page alerts are sent), pages appear and disappear as
// they come on and off the screen, alerts go to the phone (Phone.Alerts), and an exported renderer is
// attached to the elements of its type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>The context Forms was last initialised with (the activity, or the application context for a service).</summary>
        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            Device.PlatformServices = new PhonePlatformServices();
            Device.Info = new PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, PhoneSystemResources>();
            IsInitialized = true;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        /// <summary>As in Xamarin.Forms: handler is the element type, target the renderer type.</summary>
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
            Element = handler;
            Renderer = target;
        }

        internal Type Element { get; }
        internal Type Renderer { get; }
    }

    sealed class PhonePlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => !Phone.IsMainThread;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Phone.Post(action);

        public Ticker CreateTicker() => new PhoneTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        /// <summary>Android's text sizes, in scaled pixels.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Subtitle => 16,
            NamedSize.Title => 24,
            _ => 14,
        };

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new PhoneAppStorage();

        public void OpenUriAction(Uri uri) => Phone.Print("[open] " + uri);

        /// <summary>Runs the callback on the main thread after each interval, for as long as it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Phone.Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => Phone.Print("[quit] the platform does not quit apps");

        /// <summary>Nothing is drawn, so native controls take no room.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
    }

    /// <summary>The app's own storage (image caches), in a folder of the app's data folder.</summary>
    sealed class PhoneAppStorage : IIsolatedStorageFile
    {
        static string Full(string path) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), ".isolated", path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>Animation frames, about 60 a second, on the main thread.</summary>
    sealed class PhoneTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer() => timer = new Timer(_ => Phone.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>A 1080 x 1920 phone at 3 pixels per unit.</summary>
    sealed class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    sealed class PhoneSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsApplicationActivity : global::Android.App.Activity
    {
        static readonly ConditionalWeakTable<Element, object> renderers = new ConditionalWeakTable<Element, object>();
        static Dictionary<Type, Type> exported;
        static bool alertsSubscribed;
        Application application;
        readonly HashSet<Page> shownPages = new HashSet<Page>();

        /// <summary>Makes the application the one shown: its elements are platform-enabled as they join it.</summary>
        protected void LoadApplication(Application application)
        {
            this.application = application;
            exported ??= AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>())
                .GroupBy(a => a.Element).ToDictionary(g => g.Key, g => g.Last().Renderer);
            if (!alertsSubscribed)
            {
                alertsSubscribed = true;
                MessagingCenter.Subscribe<Page, AlertArguments>(typeof(FormsApplicationActivity), Page.AlertSignalName,
                    (page, a) => Phone.OpenAlert(a, a.Title, a.Message, a.Accept, a.Cancel, a.SetResult));
            }
            void Watch(Element e)
            {
                Attach(e);
                if (e is Page page)
                    page.PropertyChanged += (s, c) =>
                    {
                        if (c.PropertyName is "CurrentPage" or "Detail" or "Flyout")
                            ShowPages();
                    };
            }
            void WatchAll(Element e)
            {
                Watch(e);
                foreach (var d in ((IElementController)e).Descendants())
                    Watch(d);
            }
            // Elements join through their page; a new main page joins, with all it holds, without DescendantAdded.
            application.DescendantAdded += (s, e) => Watch(e.Element);
            WatchAll(application);
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(Application.MainPage))
                    return;
                if (application.MainPage != null)
                    WatchAll(application.MainPage);
                ShowPages();
            };
            application.ModalPushed += (s, e) => ShowPages();
            application.ModalPopped += (s, e) => ShowPages();
            ShowPages();
        }

        /// <summary>As the renderers do when pages come on and off the screen: the pages no longer shown
        /// disappear, the pages now shown (the top modal page or the main page, through the pages it shows) appear.</summary>
        void ShowPages()
        {
            var now = new List<Page>();
            void Add(Page p)
            {
                if (p == null)
                    return;
                now.Add(p);
                if (p is FlyoutPage f)
                {
                    Add(f.Flyout);
                    Add(f.Detail);
                }
                else if (p is IPageContainer<Page> c)
                    Add(c.CurrentPage);
                else if (p is CarouselPage cp)
                    Add(cp.CurrentPage);
            }
            var main = application.MainPage;
            Add(main?.Navigation.ModalStack.LastOrDefault() ?? main);
            foreach (var p in shownPages.Where(p => !now.Contains(p)).ToList())
            {
                shownPages.Remove(p);
                p.SendDisappearing();
            }
            foreach (var p in now)
                if (shownPages.Add(p))
                    p.SendAppearing();
        }

        protected override void OnStart()
        {
            base.OnStart();
            application?.SendStart();
        }

        static void Attach(Element element)
        {
            if (element is VisualElement ve)
                ve.IsPlatformEnabled = true;
            for (var t = element.GetType(); t != typeof(Element) && t != null; t = t.BaseType)
                if (exported.TryGetValue(t, out var handler))
                {
                    if (!renderers.TryGetValue(element, out _) && Activator.CreateInstance(handler) is LabelRenderer r && element is Label label)
                    {
                        renderers.Add(element, r);
                        r.SetElement(label);
                    }
                    return;
                }
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class LabelRenderer
    {
        Label element;

        public global::Android.Widget.TextView Control { get; private set; }

        internal void SetElement(Label element)
        {
            var old = this.element;
            this.element = element;
            OnElementChanged(new ElementChangedEventArgs<Label>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (e.NewElement != null && Control == null)
                Control = new global::Android.Widget.TextView(Forms.Context);
        }
    }
}
