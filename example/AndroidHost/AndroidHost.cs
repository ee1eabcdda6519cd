// The start: does Android's part for the app and no more. It makes the app's process (its data
// folder), launches the MainLauncher activity, passes on the person's touches and typing, shows
// the alerts and action sheets the app sends on the console and takes the typed answers, and
// ends when the app finishes or input ends.
//   tap TEXT    taps the button, toolbar item, tab (title or icon), list row or tappable view
//               showing TEXT
//   long TEXT   long-presses the output or input showing TEXT
//   type TEXT   types TEXT into the page's entry
//   back        the back button
// Any other line answers the dialog or prompt that is waiting.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

class AndroidHost
{
    static readonly Keyboard keyboard = new Keyboard();

    static void Main(string[] args)
    {
        var stdin = Console.In;
        Console.SetIn(keyboard);
        var application = Android.App.Application.Start(typeof(BelteLix.Droid.MainActivity).Assembly, args.Length > 0 ? args[0] : "device-data");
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
        var activity = application.LaunchMainActivity();

        var inputEnded = new ManualResetEventSlim();
        new Thread(() =>
        {
            string command;
            while ((command = stdin.ReadLine()) != null)
            {
                if (keyboard.Waiting > 0)
                    keyboard.Lines.Add(command);
                else
                    Instrumentation.RunOnMainSync(() => Touch(command));
            }
            inputEnded.Set();
        }) { IsBackground = true }.Start();
        while (!activity.IsFinishing && !inputEnded.Wait(100))
        {
        }
        keyboard.Lines.Add(null);
        Instrumentation.RunOnMainSync(() =>
        {
            activity.PerformPause();
            activity.PerformStop();
        });
    }

    static void Ask(Action<string> answer) => new Thread(() => { var line = Console.ReadLine(); Device.BeginInvokeOnMainThread(() => answer(line)); }).Start();

    static void Touch(string command)
    {
        var root = Xamarin.Forms.Application.Current.MainPage;
        var pages = Pages(root.Navigation.ModalStack.LastOrDefault() ?? root).ToList();
        string text = command.Contains(' ') ? command.Substring(command.IndexOf(' ') + 1) : "";
        if (command == "back")
            pages.Last().Navigation.PopAsync();
        else if (command.StartsWith("type "))
            pages.SelectMany(Views).OfType<Entry>().First().Text = text;
        else if (!(command.StartsWith("tap ") || command.StartsWith("long ")) || !Tap(pages, text, command.StartsWith("long ")))
            Console.WriteLine("[host] nothing takes " + command + "; try tap TEXT, long TEXT, type TEXT or back");
    }

    static bool Tap(List<Page> pages, string text, bool longPress)
    {
        var toolbarItem = pages.SelectMany(p => p.ToolbarItems).FirstOrDefault(t => t.Text == text);
        var tab = pages.OfType<TabbedPage>().SelectMany(t => t.Children).FirstOrDefault(p => p.Title == text || (p.IconImageSource as FileImageSource)?.File == text);
        if (toolbarItem != null)
            ((IMenuItemController)toolbarItem).Activate();
        else if (tab != null)
            ((TabbedPage)tab.Parent).CurrentPage = tab;
        else
        {
            foreach (var view in pages.SelectMany(Views))
            {
                if (view is Button button && button.Text == text)
                    ((IButtonController)button).SendClicked();
                else if (view is ListView list && list.ItemsSource != null && list.ItemsSource.Cast<object>().Any(i => Describe(i) == text))
                    list.NotifyRowTapped(0, list.ItemsSource.Cast<object>().ToList().FindIndex(i => Describe(i) == text), null);
                else if (view is Label label && label.Text == text)
                    TapAncestor(label, longPress);
                else
                    continue;
                return true;
            }
            return false;
        }
        return true;
    }

    /// <summary>The nearest view around the label that takes the touch.</summary>
    static void TapAncestor(Element element, bool longPress)
    {
        for (; element != null; element = element.Parent)
        {
            if (element is MR.Gestures.AbsoluteLayout gestures)
            {
                if (longPress) gestures.RaiseLongPressing(); else gestures.RaiseTapping();
                return;
            }
            if (element is MR.Gestures.StackLayout cell && longPress)
            {
                cell.RaiseLongPressing();
                return;
            }
            var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                tap.SendTapped((View)element);
                return;
            }
        }
    }

    static string Describe(object item) => (item.GetType().GetProperty("Title") ?? item.GetType().GetProperty("DeviceName") ?? item.GetType().GetProperty("ToneName"))?.GetValue(item)?.ToString() ?? item.ToString();

    /// <summary>The pages on the screen: a drawer's list and detail, a stack's or tabs' current page.</summary>
    static IEnumerable<Page> Pages(Page page)
    {
        yield return page;
        var children = page is FlyoutPage flyout ? new[] { flyout.Flyout, flyout.Detail } : new[] { (page as IPageContainer<Page>)?.CurrentPage };
        foreach (var child in children.Where(c => c != null))
            foreach (var shown in Pages(child))
                yield return shown;
    }

    static IEnumerable<View> Views(Element element)
    {
        foreach (var child in ((IElementController)element).LogicalChildren)
        {
            if (child is View view)
                yield return view;
            foreach (var inner in Views(child))
                yield return inner;
        }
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
