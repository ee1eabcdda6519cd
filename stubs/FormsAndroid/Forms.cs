// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): what the
// platform gives the real Forms core (main thread, sizes, dependency lookup, stored app
// properties) and what its renderers give pages (appearing and disappearing, alerts and action
// sheets sent out on MessagingCenter for the host to answer). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;
using AndroidContext = Android.Content.Context;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static AndroidContext Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        internal static string[] Flags { get; private set; } = new string[0];

        public static void SetFlags(params string[] flags)
        {
            Flags = flags;
        }

        /// <summary>Called from an activity, or with the application context from a receiver.</summary>
        public static void Init(AndroidContext activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            Device.PlatformServices = new AndroidPlatformServices();
            // The idiom is always Phone here, whereas Forms' Android platform picks it from the
            // device's configuration, for example Tablet on a large screen.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, Deserializer>();
            IsInitialized = true;
        }

        sealed class AndroidPlatformServices : IPlatformServices
        {
            static readonly Handler MainHandler = new Handler(Looper.MainLooper);

            public bool IsInvokeRequired => Thread.CurrentThread != Looper.MainLooper.Thread;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// Always Light in this stub, whereas Forms' Android platform follows the device's
            /// night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => MainHandler.Post(action);

            public Ticker CreateTicker() => new MainThreadTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            // Android's text sizes in scaled pixels.
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Title: return 24;
                    case NamedSize.Caption: return 12;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                var response = await new HttpClient().GetAsync(uri, cancellationToken);
                return await response.Content.ReadAsStreamAsync();
            }

            /// <summary>
            /// Throws in this stub, whereas Forms' Android platform gives the app an isolated
            /// storage file.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            /// <summary>
            /// The uri is only printed here, whereas the real platform starts an activity to view
            /// it.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("[activity] android.intent.action.VIEW " + uri);

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => BeginInvokeOnMainThread(() =>
                {
                    if (!callback())
                        timer.Dispose();
                }), null, interval, interval);
            }

            public void QuitApplication() => ((Android.App.Activity)Context).FinishAffinity();

            /// <summary>
            /// Every view measures 0 by 0 in this stub, whereas the real platform measures the
            /// view's native control.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
        }

        sealed class MainThreadTicker : Ticker
        {
            Timer timer;

            protected override void EnableTimer() => timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer() => timer?.Dispose();
        }

        sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            /// <summary>
            /// An empty dictionary in this stub, whereas Forms' Android platform supplies the
            /// system text styles, such as the title and body styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>Application.Properties, kept in a file in the app's data folder.</summary>
        sealed class Deserializer : IDeserializer
        {
            static string PropertiesFile => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "PropertyStore.forms");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                if (!File.Exists(PropertiesFile))
                    return Task.FromResult<IDictionary<string, object>>(null);
                using (var stream = File.OpenRead(PropertiesFile))
                    return Task.FromResult((IDictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>)).ReadObject(stream));
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                using (var stream = File.Create(PropertiesFile))
                    new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(stream, new Dictionary<string, object>(properties));
                return Task.CompletedTask;
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        enum State { None, Create, Start, Restart, Resume, Pause, Stop }

        State current = State.None;
        Application application;
        Screen screen;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            this.application = application;
            Application.SetCurrentApplication(application);
            screen = new Screen(application);
        }

        protected override void OnCreate(Bundle savedInstanceState) => current = State.Create;

        protected override void OnRestart() => current = State.Restart;

        protected override void OnResume() => current = State.Resume;

        protected override void OnPause() => current = State.Pause;

        // As Forms' Android platform does: the first start starts the app, a start after a
        // restart resumes it, and a stop after a pause puts it to sleep.
        protected override void OnStart()
        {
            var previous = current;
            current = State.Start;
            if (previous == State.Create)
                application.SendStart();
            else if (previous == State.Restart)
                application.SendResume();
        }

        // The platform goes with the activity: its pages leave the screen.
        protected override void OnDestroy() => screen.Clear();

        protected override void OnStop()
        {
            var previous = current;
            current = State.Stop;
            if (previous == State.Pause)
                application.SendSleep();
        }
    }

    /// <summary>
    /// What the renderers do for pages: each page put on screen is platform-enabled and appears,
    /// each one taken off disappears; it also keeps the modal stack.
    /// </summary>
    sealed class Screen : INavigation
    {
        readonly Application application;
        readonly List<Page> modals = new List<Page>();
        List<Page> shown = new List<Page>();
        bool destroyed;

        public Screen(Application application)
        {
            this.application = application;
            application.NavigationProxy.Inner = this;
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    modals.Clear();
                    Refresh();
                }
            };
            Refresh();
        }

        public void Clear()
        {
            destroyed = true;
            Refresh();
        }

        void Refresh()
        {
            var root = destroyed ? null : modals.Count > 0 ? modals[modals.Count - 1] : application.MainPage;
            var now = root == null ? new List<Page>() : OnScreen(root).ToList();
            foreach (var page in Enumerable.Reverse(shown).Where(p => !now.Contains(p)))
            {
                page.PropertyChanged -= OnPagePropertyChanged;
                page.SendDisappearing();
            }
            var before = shown;
            shown = now;
            foreach (var page in now.Where(p => !before.Contains(p)))
            {
                page.PropertyChanged += OnPagePropertyChanged;
                page.IsPlatformEnabled = true;
                page.SendAppearing();
            }
        }

        static IEnumerable<Page> OnScreen(Page page)
        {
            yield return page;
            IEnumerable<Page> children = Enumerable.Empty<Page>();
            if (page is FlyoutPage flyout)
                children = new[] { flyout.Flyout, flyout.Detail };
            else if (page is IPageContainer<Page> container)
                children = new[] { container.CurrentPage };
            foreach (var child in children.Where(c => c != null))
                foreach (var shownPage in OnScreen(child))
                    yield return shownPage;
        }

        void OnPagePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentPage" || e.PropertyName == "Detail" || e.PropertyName == "Flyout")
                Refresh();
        }

        public IReadOnlyList<Page> ModalStack => modals;

        public Task PushModalAsync(Page page) => PushModalAsync(page, true);

        /// <summary>
        /// The animated flag is ignored and the returned task is already complete, whereas the real
        /// platform completes it only once the modal page has been shown.
        /// </summary>
        public Task PushModalAsync(Page page, bool animated)
        {
            page.NavigationProxy.Inner = this;
            modals.Add(page);
            Refresh();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync() => PopModalAsync(true);

        public Task<Page> PopModalAsync(bool animated)
        {
            var page = modals[modals.Count - 1];
            modals.RemoveAt(modals.Count - 1);
            Refresh();
            return Task.FromResult(page);
        }

        // Page navigation outside a NavigationPage is refused, as on Android.
        public IReadOnlyList<Page> NavigationStack => throw new InvalidOperationException();
        public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException();
        public void RemovePage(Page page) => throw new InvalidOperationException();
        public Task<Page> PopAsync() => throw new InvalidOperationException();
        public Task<Page> PopAsync(bool animated) => throw new InvalidOperationException();
        public Task PopToRootAsync() => throw new InvalidOperationException();
        public Task PopToRootAsync(bool animated) => throw new InvalidOperationException();
        public Task PushAsync(Page page) => throw new InvalidOperationException();
        public Task PushAsync(Page page, bool animated) => throw new InvalidOperationException();
    }
}
