// Stand-in for Acr.UserDialogs: the prompt dialog. Its default, installed by Init, asks on the
// console and takes the next line typed as the answer (its cancel text cancels); a test sets
// Instance to answer itself.
using System;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum InputType
    {
        Default,
        Name,
        NumericPassword
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public InputType InputType { get; set; }
        public string CancelText { get; set; }
        public string OkText { get; set; }
        public string Placeholder { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public interface IUserDialogs
    {
        Task<PromptResult> PromptAsync(PromptConfig config);
    }

    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; set; }

        public static void Init(Android.App.Activity activity)
        {
            Instance = new UserDialogs();
        }

        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            Console.WriteLine("[prompt] " + config.Title + " (" + config.Placeholder + ") [" + config.OkText + " / " + config.CancelText + "]");
            return Task.Run(() =>
            {
                var line = Console.ReadLine();
                return new PromptResult(line != null && line != config.CancelText, line);
            });
        }
    }
}
