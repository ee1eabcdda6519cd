// The start: does Android's part for the app and no more. It makes the app's process (its data
// folder), launches the MainLauncher activity, passes on the person's touches and typing, shows
// the alerts and action sheets the app sends on the console and takes the typed answers, and
// ends when the app finishes or input ends.
//   tap TEXT    taps the button, toolbar item, list row or tappable row showing TEXT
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
        var page = Shown(Xamarin.Forms.Application.Current.MainPage);
        string text = command.Contains(' ') ? command.Substring(command.IndexOf(' ') + 1) : "";
        if (command == "back")
            page.Navigation.PopAsync();
        else if (command.StartsWith("type "))
            Views(page).OfType<Entry>().First().Text = text;
        else if (command.StartsWith("tap "))
            Tap(page, text);
        else
            Console.WriteLine("[host] nothing is waiting for an answer; try tap TEXT, type TEXT or back");
    }

    static void Tap(Page page, string text)
    {
        var toolbarItem = Pages(Xamarin.Forms.Application.Current.MainPage).SelectMany(p => p.ToolbarItems).FirstOrDefault(t => t.Text == text);
        if (toolbarItem != null)
        {
            ((IMenuItemController)toolbarItem).Activate();
            return;
        }
        foreach (var view in Views(page))
        {
            if (view is Button button && button.Text == text)
                ((IButtonController)button).SendClicked();
            else if (view is ListView list && list.ItemsSource != null)
            {
                var item = list.ItemsSource.Cast<object>().FirstOrDefault(i => Describe(i) == text);
                if (item == null)
                    continue;
                list.NotifyRowTapped(0, list.ItemsSource.Cast<object>().ToList().IndexOf(item), null);
            }
            else if (view is Label label && label.Text == text)
                foreach (var tappable in Ancestors(label))
                    foreach (var tap in tappable.GestureRecognizers.OfType<TapGestureRecognizer>())
                        tap.SendTapped(tappable);
            else
                continue;
            return;
        }
        Console.WriteLine("[host] nothing shows " + text);
    }

    static string Describe(object item) => (item.GetType().GetProperty("Title") ?? item.GetType().GetProperty("DeviceName") ?? item.GetType().GetProperty("ToneName"))?.GetValue(item)?.ToString() ?? item.ToString();

    static IEnumerable<View> Ancestors(Element element)
    {
        for (; element != null; element = element.Parent)
            if (element is View view)
                yield return view;
    }

    /// <summary>The page in front: the modal on top, else the deepest current page.</summary>
    static Page Shown(Page page)
    {
        var modal = page.Navigation.ModalStack.LastOrDefault();
        return Pages(modal ?? page).Last();
    }

    static IEnumerable<Page> Pages(Page page)
    {
        yield return page;
        var child = page is FlyoutPage flyout ? (flyout.IsPresented ? flyout.Flyout : flyout.Detail) : (page as IPageContainer<Page>)?.CurrentPage;
        if (child != null)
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
