using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using BelteLix.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteLix.Tests
{
    /// <summary>
    /// A phone with the app installed and the gateway stand-in on loopback: Android's part
    /// (launch, lifecycle, main thread) through the stand-ins, and a person's part (taps, typing,
    /// answers to dialogs and prompts). What the stand-ins print is kept for the test to read.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        static readonly StringBuilder Printed = new StringBuilder();
        static readonly BlockingCollection<string> Keyboard = new BlockingCollection<string>();
        static readonly object Subscriber = new object();
        static Phone current;

        readonly string dataFolder = Path.Combine(Path.GetTempPath(), "beltelix-tests", Guid.NewGuid().ToString());
        readonly int printedFrom;
        readonly Android.App.Application application;

        public readonly Gateway.Gateway Gateway = new Gateway.Gateway(Path.Combine(AppContext.BaseDirectory, "gateway.json"));
        public readonly List<string> Alerts = new List<string>();
        /// <summary>Answers for the next alerts and action sheets, in order; else Cancel.</summary>
        public readonly Queue<string> Choices = new Queue<string>();
        public Activity Activity;

        static Phone()
        {
            // The app blocks a pool thread for each request it makes, and here the gateway answers
            // from the same process: the pool starts wide enough for both.
            ThreadPool.SetMinThreads(32, 32);
            Console.SetOut(TextWriter.Synchronized(new Tee()));
            Console.SetIn(new KeyboardReader());
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, Page.AlertSignalName, (page, alert) =>
            {
                current.Alerts.Add(alert.Title + ": " + alert.Message);
                alert.SetResult(current.Choices.Count > 0 && current.Choices.Dequeue() == alert.Accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, Page.ActionSheetSignalName, (page, sheet) =>
            {
                current.Alerts.Add(sheet.Title + ": " + string.Join("|", sheet.Buttons));
                sheet.SetResult(current.Choices.Count > 0 ? current.Choices.Dequeue() : sheet.Cancel);
            });
        }

        public Phone()
        {
            current = this;
            while (Keyboard.TryTake(out _)) { }
            lock (Printed)
                printedFrom = Printed.Length;
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            Gateway.Start(url);
            Environment.SetEnvironmentVariable("BELTELIX_GATEWAY_URL", url);
            // A new process: the app's once-per-process flags start afresh.
            foreach (var flag in new[] { "BatteryOptimizationPopUpAlreadyDisplayed", "WhatsNewPopUpAlreadyDisplayed", "ChildLockPopUpAlreadyDisplayed" })
                typeof(NavigationDrawerPageDetail).GetField(flag, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, false);
            CommsManager.SetRequestingConfigFlag(false);
            application = Android.App.Application.Start(typeof(Droid.MainActivity).Assembly, dataFolder);
        }

        public App App => (App)Xamarin.Forms.Application.Current;

        public void Launch() => Activity = application.LaunchMainActivity();

        /// <summary>The app is closed (pause, stop, destroy) and launched again.</summary>
        public void Relaunch()
        {
            Close();
            Launch();
        }

        /// <summary>Launches, configures the app for the number as a login would, and relaunches.</summary>
        public void LaunchConfigured(string number)
        {
            Launch();
            Main(() =>
            {
                App.AppPhoneNumber = number;
                App.IsAppConfigured = true;
            });
            Relaunch();
        }

        public void Close() => Main(() =>
        {
            Activity.PerformPause();
            Activity.PerformStop();
            Activity.PerformDestroy();
        });

        /// <summary>Runs on the main thread, where the app's code runs, and waits for it.</summary>
        public void Main(Action action)
        {
            if (Thread.CurrentThread == Android.OS.Looper.MainLooper.Thread)
                action();
            else
                Instrumentation.RunOnMainSync(action);
        }

        public T Main<T>(Func<T> function)
        {
            T result = default(T);
            Main(() => { result = function(); });
            return result;
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            for (var waited = 0; waited < 20000; waited += 50)
            {
                if (Main(condition))
                    return;
                Thread.Sleep(50);
            }
            Assert.Fail("Timed out waiting for: " + what + "\n" + Output.Substring(Math.Max(0, Output.Length - 3000)));
        }

        /// <summary>Lets what the main thread has queued run.</summary>
        public void Settle(int milliseconds = 300)
        {
            Thread.Sleep(milliseconds);
            Main(() => { });
        }

        public string Output
        {
            get
            {
                lock (Printed)
                    return Printed.ToString(printedFrom, Printed.Length - printedFrom);
            }
        }

        public int Count(string printed) => Output.Split('\n').Count(line => line.TrimEnd() == printed);

        /// <summary>The next line typed at a prompt.</summary>
        public void Type(string line) => Keyboard.Add(line);

        public List<Classes.Device> Devices() => Main(() => new DatabaseManager().GetDevices());

        public List<Activation> Activations() => Main(() => new DatabaseManager().GetActivations());

        public static IEnumerable<T> Find<T>(Element root) where T : Element
        {
            foreach (var child in ((IElementController)root).LogicalChildren)
            {
                if (child is T found)
                    yield return found;
                foreach (var inner in Find<T>(child))
                    yield return inner;
            }
        }

        public static void Tap(Page page, string buttonText) => ((IButtonController)Find<Button>(page).Single(b => b.Text == buttonText)).SendClicked();

        public static void Activate(Page page, string toolbarItemText) => ((IMenuItemController)page.ToolbarItems.Single(t => t.Text == toolbarItemText)).Activate();

        public void Dispose()
        {
            Close();
            Gateway.Dispose();
            Environment.SetEnvironmentVariable("BELTELIX_GATEWAY_URL", null);
            try
            {
                Directory.Delete(dataFolder, true);
            }
            catch (IOException)
            {
                // The app may still be saving its properties as it goes.
            }
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter console = Console.Out;

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (Printed)
                    Printed.Append(value);
                console.Write(value);
            }
        }

        /// <summary>The keyboard at the app's prompts: Cancel when nothing is typed in time.</summary>
        sealed class KeyboardReader : TextReader
        {
            public override string ReadLine() => Keyboard.TryTake(out var line, 10000) ? line : null;
        }
    }
}
