// The start: does Android's part for the app and no more. It makes the app's process (its data
// folder), launches the MainLauncher activity, passes on the person's touches and typing, shows
// the screen, the alerts and action sheets the app sends on the console and takes the typed
// answers, delivers pushes, and ends when the app finishes itself or input ends.
//   show          prints what the pages on screen show, each line starting [screen]
//   tap TEXT      taps the button, toolbar item, tab, list or table row, or tappable view showing
//                 TEXT (a text, or an icon or image file); TEXT#N takes the N-th as show lists them
//   double TEXT   double-taps the output showing TEXT
//   long TEXT     long-presses the output or input showing TEXT, or the list row (its menu)
//   switch TEXT   flips the switch on the row showing TEXT
//   type TEXT     types TEXT into the page's entry or search bar
//   back          the back button
//   home / close / open   sends the app to the background / closes it as swiping it away does /
//                 brings it back (or launches it anew after close)
//   push TYPE DEVICE_ID TEXT   a push sent now: to the app's handler while its activity lives,
//                 else as the broadcast to its receiver
// Any other line answers the dialog, prompt or menu that is waiting.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Com.OneSignal;
using Com.OneSignal.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

class AndroidHost
{
    enum Gesture { Tap, Long, Double }

    enum State { OnScreen, Background, Closed }

    static readonly Keyboard keyboard = new Keyboard();
    static Android.App.Application application;
    static volatile Activity activity;
    static State state;
    static int pushId;

    static void Main(string[] args)
    {
        var stdin = Console.In;
        Console.SetIn(keyboard);
        application = Android.App.Application.Start(typeof(BelteLix.Droid.MainActivity).Assembly, args.Length > 0 ? args[0] : "device-data");
        var host = new object();
        MessagingCenter.Subscribe<Page, AlertArguments>(host, Page.AlertSignalName, (page, alert) =>
        {
            Console.WriteLine("[alert] " + alert.Title + ": " + alert.Message + " [" + string.Join(" / ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)) + "]");
            Ask(line => alert.SetResult(line != null && line == alert.Accept));
        });
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(host, Page.ActionSheetSignalName, (page, sheet) =>
        {
            Console.WriteLine("[action sheet] " + sheet.Title + ": " + string.Join(" | ", sheet.Buttons) + " [" + sheet.Cancel + "]");
            Ask(line => sheet.SetResult(line ?? sheet.Cancel));
        });
        activity = application.LaunchMainActivity();

        var inputEnded = new ManualResetEventSlim();
        new Thread(() =>
        {
            string command;
            while ((command = stdin.ReadLine()) != null)
            {
                if (keyboard.Waiting > 0)
                    keyboard.Lines.Add(command);
                else
                    Instrumentation.RunOnMainSync(() => Do(command));
            }
            inputEnded.Set();
        }) { IsBackground = true }.Start();
        while (!activity.IsFinishing && !inputEnded.Wait(100))
        {
        }
        keyboard.Lines.Add(null);
        Instrumentation.RunOnMainSync(() =>
        {
            if (state == State.OnScreen)
                Lifecycle("home");
        });
    }

    static void Ask(Action<string> answer) => new Thread(() => { var line = Console.ReadLine(); Device.BeginInvokeOnMainThread(() => answer(line)); }).Start();

    static void Do(string command)
    {
        string verb = command.Split(' ')[0];
        string text = command.Contains(' ') ? command.Substring(command.IndexOf(' ') + 1) : "";
        if (verb == "home" || verb == "close" || verb == "open")
            Lifecycle(verb);
        else if (verb == "push")
            Push(text.Split(new[] { ' ' }, 3));
        else if (state != State.OnScreen)
            Console.WriteLine("[host] the app is not on screen; open brings it back");
        else if (command == "show")
            Screen().ForEach(shown => Console.WriteLine("[screen] " + shown.Line));
        else if (command == "back" && Root() != Xamarin.Forms.Application.Current.MainPage)
            Root().Navigation.PopModalAsync();
        else if (command == "back")
            Pages(Root()).Last().Navigation.PopAsync();
        else if (!Touch(verb, text))
            Console.WriteLine("[host] nothing takes " + command + "; try show, tap, double, long, switch, type, back, home, close, open or push");
    }

    static bool Touch(string verb, string text)
    {
        var match = Regex.Match(text, @"^(.*)#(\d+)$");
        string name = match.Success ? match.Groups[1].Value : text;
        int skip = match.Success ? int.Parse(match.Groups[2].Value) - 1 : 0;
        var screen = Screen();
        switch (verb)
        {
            case "type":
                var input = screen.Select(s => s.Input).FirstOrDefault(i => i != null);
                if (input != null)
                    input.Text = text;
                return input != null;
            case "switch":
                var toggle = screen.Where(s => s.Switch != null && s.Texts.Contains(name)).Skip(skip).FirstOrDefault()?.Switch;
                if (toggle != null)
                    toggle.IsToggled = !toggle.IsToggled;
                return toggle != null;
            case "tap":
            case "long":
            case "double":
                var shown = screen.Where(s => s.Texts.Contains(name)).Skip(skip).FirstOrDefault();
                return shown != null && shown.Take(verb == "tap" ? Gesture.Tap : verb == "long" ? Gesture.Long : Gesture.Double);
            default:
                return false;
        }
    }

    /// <summary>What Android does to the activity as the person leaves, swipes away or reopens the app.</summary>
    static void Lifecycle(string verb)
    {
        if (verb == "open")
        {
            if (state == State.Closed)
                activity = application.LaunchMainActivity();
            else if (state == State.Background)
            {
                activity.PerformRestart();
                activity.PerformResume();
            }
            state = State.OnScreen;
            return;
        }
        if (state == State.OnScreen)
        {
            activity.PerformPause();
            activity.PerformStop();
            state = State.Background;
        }
        if (verb == "close" && state == State.Background)
        {
            activity.PerformDestroy();
            state = State.Closed;
        }
    }

    /// <summary>
    /// A push as the push service delivers it, sent now: to the handler the app registered while
    /// its activity lives (on screen or in the background), else as the CUSTOM_ONE_SIGNAL broadcast
    /// to its receiver, titled with the app's name as a push with no heading is.
    /// </summary>
    static void Push(string[] push)
    {
        if (push.Length < 3)
        {
            Console.WriteLine("[host] push TYPE DEVICE_ID TEXT");
            return;
        }
        string timeSent = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        if (state == State.Closed)
            application.SendBroadcast(new Intent("samplevendor.xamarinapp.intent.action.CUSTOM_ONE_SIGNAL").PutExtra("NotificationObject", Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                NotificationTitle = typeof(BelteLix.Droid.MainActivity).GetCustomAttribute<ActivityAttribute>().Label,
                NotificationBody = push[2],
                NotificationType = push[0],
                NotificationTime = timeSent,
                DeviceId = push[1]
            })));
        else
            OneSignal.Current.Receive(new OSNotification
            {
                androidNotificationId = ++pushId,
                payload = new OSNotificationPayload
                {
                    body = push[2],
                    additionalData = new Dictionary<string, object> { ["NOTIFICATION_TYPE"] = push[0], ["DEVICE_ID"] = push[1], ["TIME_SENT"] = timeSent }
                }
            });
    }

    static Page Root() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() ?? Xamarin.Forms.Application.Current.MainPage;

    /// <summary>The pages on the screen: a drawer's list and detail, a stack's or tabs' current page.</summary>
    static IEnumerable<Page> Pages(Page page)
    {
        yield return page;
        var children = page is FlyoutPage flyout ? new[] { flyout.Flyout, flyout.Detail } : new[] { (page as IPageContainer<Page>)?.CurrentPage };
        foreach (var child in children.Where(c => c != null))
            foreach (var shown in Pages(child))
                yield return shown;
    }

    /// <summary>What the screen shows, in order, each with what a touch on it does.</summary>
    static List<Shown> Screen()
    {
        var screen = new List<Shown>();
        foreach (var page in Pages(Root()).Where(p => !(p is FlyoutPage || p is NavigationPage)))
        {
            if (!string.IsNullOrEmpty(page.Title) && !(page.Parent is TabbedPage))
                screen.Add(new Shown("page " + page.Title));
            foreach (var item in page.ToolbarItems)
                screen.Add(new Shown("toolbar " + (item.Text ?? File(item.IconImageSource)), item.Text, File(item.IconImageSource)) { Take = touch => touch == Gesture.Tap && Activate(item) });
            if (page is TabbedPage tabs)
                foreach (var tab in tabs.Children)
                    screen.Add(new Shown("tab " + (string.IsNullOrEmpty(tab.Title) ? File(tab.IconImageSource) : tab.Title) + (tab == tabs.CurrentPage ? " (current)" : ""), tab.Title, File(tab.IconImageSource))
                    {
                        Take = touch =>
                        {
                            if (touch == Gesture.Tap)
                                tabs.CurrentPage = tab;
                            return touch == Gesture.Tap;
                        }
                    });
            if (page is ContentPage content && content.Content != null)
                AddView(content.Content, screen);
        }
        return screen;
    }

    static void AddView(View view, List<Shown> screen)
    {
        if (!view.IsVisible)
            return;
        if (view is ListView list)
        {
            var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < cells.Count; i++)
            {
                int row = i;
                AddRow(cells[row], screen, () => list.NotifyRowTapped(0, row, cells[row]));
            }
            return;
        }
        if (view is TableView table)
        {
            foreach (var cell in table.Root.SelectMany(section => section))
                AddRow(cell, screen, () => ((ITableViewController)table).Model.RowSelected(cell));
            return;
        }
        var shown = Describe(view);
        if (shown != null)
            screen.Add(shown);
        foreach (var child in ((IElementController)view).LogicalChildren.OfType<View>())
            AddView(child, screen);
    }

    /// <summary>A list or table row: the texts its cell shows, its tap and its menu.</summary>
    static void AddRow(Cell cell, List<Shown> screen, Action tap)
    {
        var parts = new List<Shown>();
        if (cell is ViewCell viewCell)
            AddView(viewCell.View, parts);
        else if (cell is TextCell textCell)
            parts.Add(new Shown(Quote(textCell.Text) + Colour("text", textCell.TextColor), textCell.Text));
        var shown = new Shown("row " + string.Join(" | ", parts.Select(p => p.Line)) + (cell.IsEnabled ? "" : " (disabled)"), parts.SelectMany(p => p.Texts).ToArray())
        {
            Switch = parts.Select(p => p.Switch).FirstOrDefault(s => s != null),
            Take = touch =>
            {
                if (touch == Gesture.Tap && cell.IsEnabled)
                    tap();
                else if (touch == Gesture.Long && cell.ContextActions.Count > 0)
                {
                    Console.WriteLine("[menu] " + string.Join(" | ", cell.ContextActions.Select(m => m.Text)) + " [Cancel]");
                    Ask(line => cell.ContextActions.Where(m => m.Text == line).ToList().ForEach(m => Activate(m)));
                }
                else
                    return false;
                return true;
            }
        };
        screen.Add(shown);
    }

    /// <summary>A view that shows something: its text, state, file and the colours it sets.</summary>
    static Shown Describe(View view)
    {
        string colours = Colour("text", (view as Label)?.TextColor ?? (view as Button)?.TextColor ?? Color.Default) + Colour("background", view.BackgroundColor);
        switch (view)
        {
            case Label label:
                return new Shown(Quote(label.Text) + (label.FontAttributes.HasFlag(FontAttributes.Bold) ? " bold" : "") + colours, label.Text) { Take = touch => Take(label, touch) };
            case Button button:
                return new Shown("button " + Quote(button.Text) + colours, button.Text) { Take = touch => touch == Gesture.Tap && Click(button) };
            case SearchBar _:
            case Entry _:
                var input = (InputView)view;
                return new Shown((view is Entry ? "entry " : "search bar ") + Quote(input.Text) + colours) { Input = input };
            case Switch toggle:
                return new Shown("switch " + (toggle.IsToggled ? "on" : "off") + colours) { Switch = toggle };
            case Image image:
                return new Shown("image " + File(image.Source) + colours, File(image.Source)) { Take = touch => Take(image, touch) };
            case Layout _ when colours != "":
                return new Shown("panel" + colours);
            default:
                return null;
        }
    }

    /// <summary>The touch goes to the nearest view around the one touched that takes it.</summary>
    static bool Take(Element element, Gesture touch)
    {
        for (; element != null && !(element is Page); element = element.Parent)
        {
            bool taken = false;
            if (element is MR.Gestures.AbsoluteLayout gestures)
                taken = touch == Gesture.Tap ? gestures.RaiseTapping() : touch == Gesture.Long ? gestures.RaiseLongPressing() : gestures.RaiseDoubleTapped();
            else if (element is MR.Gestures.StackLayout cell)
                taken = touch == Gesture.Long && cell.RaiseLongPressing();
            else if (element is MR.Gestures.Image image)
                taken = touch == Gesture.Tap && image.RaiseTapping();
            else if (touch == Gesture.Tap && element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer tap)
            {
                tap.SendTapped(view);
                taken = true;
            }
            if (taken)
                return true;
        }
        return false;
    }

    static bool Activate(MenuItem item)
    {
        ((IMenuItemController)item).Activate();
        return true;
    }

    static bool Click(Button button)
    {
        ((IButtonController)button).SendClicked();
        return true;
    }

    static string File(ImageSource source) => (source as FileImageSource)?.File;

    static string Quote(string text) => "\"" + text + "\"";

    /// <summary>A colour the view sets, by its name where Forms has one.</summary>
    static string Colour(string what, Color colour)
    {
        if (colour.IsDefault)
            return "";
        var named = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.FieldType == typeof(Color) && f.Name != "Default" && (Color)f.GetValue(null) == colour);
        return " " + what + " " + (named?.Name ?? colour.ToHex());
    }

    /// <summary>One thing on the screen, as show prints it, found by its texts and files.</summary>
    sealed class Shown
    {
        public Shown(string line, params string[] texts)
        {
            Line = line;
            Texts = texts.Where(t => !string.IsNullOrEmpty(t)).ToList();
        }

        public readonly string Line;
        public readonly List<string> Texts;
        public Func<Gesture, bool> Take = touch => false;
        public Switch Switch;
        public InputView Input;
    }

    /// <summary>The console as the app's prompts read it: a line typed while one waits goes to it.</summary>
    sealed class Keyboard : TextReader
    {
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public int Waiting;

        public override string ReadLine()
        {
            Interlocked.Increment(ref Waiting);
            var line = Lines.Take();
            Interlocked.Decrement(ref Waiting);
            if (line == null)
                Lines.Add(null);
            return line;
        }
    }
}
