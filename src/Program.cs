using FenlaTor.Auth;
using FenlaTor.Native;
using FenlaTor.Notifications;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Velopack;
using WinRT;

namespace FenlaTor;

static class Program
{
    const string MutexName = "Local\\FenlaTor.Desktop";
    const string ShowEventName = "Local\\FenlaTor.Desktop.Show";

    [STAThread]
    static int Main(string[] args)
    {
        // First, before anything else: during an uninstall this run does nothing
        // but clean up.
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ =>
        {
            LoginItem.Remove();
            ProviderSignInFlow.RemoveLinks();
            Notifier.UnregisterAll();
        }).Run();

        AppConfig.Launch = LaunchOptions.Parse(args);

        // Whoever creates the named mutex first owns the session; every later launch sees first as
        // false and only signals the owner.
        using var guard = new Mutex(true, MutexName, out bool first);
        // AutoReset means each Set wakes the listener exactly once, so one later launch yields one
        // activation.
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        using var signIn = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\FenlaTor.Desktop.SignIn");

        if (!first)
        {
            // A sign-in callback is handed to the running copy.
            if (ProviderSignInFlow.PassToRunningCopy(args))
            {
                // Sign-in callbacks are checked before the self-test and background cases, so a
                // callback is always handed over even from a background launch.
                Win32.AllowSetForegroundWindow(-1);
                show.Set();
                return 0;
            }
            if (AppConfig.Launch.SelfTest != null)
            {
                // Refuse loudly instead of hanging.
                Console.Error.WriteLine("Quit FenlaTor first (notification area → Quit FenlaTor), then run the self-test.");
                // Exit code 2 tells a scripted self-test run that another copy already holds the
                // mutex.
                return 2;
            }
            if (!AppConfig.Launch.Background)
            {
                // Passing -1 lets any process take the foreground, so the owning copy can bring
                // its window forward after the signal.
                Win32.AllowSetForegroundWindow(-1);     // let the copy we're handing over to take focus
                show.Set();
            }
            return 0;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Write($"Fatal: {e.ExceptionObject}");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Write("Unobserved: " + e.Exception.GetBaseException().Message);
            // Marking it observed keeps a forgotten faulted task from ending the process; the
            // message is only logged.
            e.SetObserved();
        };
        // COM wrappers must be initialized before Application.Start creates any WinRT objects.
        ComWrappersSupport.InitializeComWrappers();

        // XAML needs a DispatcherQueue synchronization context on the thread
        // that creates the Application.
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App(show, signIn);
        });

        // Start() returns once the app exits; ExitCode holds the result then.
        return App.ExitCode;
    }
}

sealed class App : Application, IXamlMetadataProvider
{
    readonly XamlControlsXamlMetaDataProvider _provider = new();
    readonly EventWaitHandle _show;
    readonly EventWaitHandle _signIn;
    AppController? _controller;

    /// <summary>Process exit code.</summary>
    public static int ExitCode { get; set; }

    public App(EventWaitHandle show, EventWaitHandle signIn)
    {
        _show = show;
        _signIn = signIn;
        RequestedTheme = ApplicationTheme.Dark;
        UnhandledException += (_, e) =>
        {
            Log.Write($"UI error: {e.Exception.GetType().Name}: {e.Message}{Environment.NewLine}{e.Exception.StackTrace}");
            // Marking the error handled stops XAML from tearing the process down.
            e.Handled = true;   // keep running — a tray app shouldn't die on a stray binding error
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources.MergedDictionaries.Add(new Microsoft.UI.Xaml.Controls.XamlControlsResources());
        _controller = new AppController(DispatcherQueue.GetForCurrentThread());
        _controller.Start();
        // Listening starts only after Start, so the controller exists before a handed-over sign-in
        // can arrive.
        _controller.SignIn.Listen(_signIn);

        // Launched by clicking a local notification: pass its arguments on.
        try
        {
            // Only a cold start by a notification click shows up here; clicks while running arrive
            // some other way.
            var activated = AppInstance.GetCurrent().GetActivatedEventArgs();
            if (activated.Kind == ExtendedActivationKind.AppNotification
                && activated.Data is AppNotificationActivatedEventArgs evt)
            {
                Log.Write("Started by a click on a notification");
                _controller.NotificationLaunch(evt.Arguments);
            }
        }
        catch (Exception ex) { Log.Write("Activation arguments unreadable: " + ex.GetType().Name); }

        // Later launches hand off through the show event.
        new Thread(() =>
        {
            while (_show.WaitOne()) _controller.ActivateFromSecondInstance();
        }) { IsBackground = true, Name = "FenlaTor second-instance listener" }.Start();

        // The self-test starts without being awaited; its outcome is reported through ExitCode
        // when the app exits.
        if (AppConfig.Launch.SelfTest is { } selfTest)
            new SelfTest(_controller, selfTest).RunAsync();
    }

    public IXamlType GetXamlType(Type type) => _provider.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => _provider.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => _provider.GetXmlnsDefinitions();
}
