/*
 * Declares service contracts that shared code resolves through Xamarin.Forms DependencyService;
 * ISQLiteDb supplies the synchronous and asynchronous SQLite connections that DatabaseManager
 * fetches in its constructor.
 */
using System;
using Com.OneSignal.Abstractions;
using BelteLix.Classes;
using Plugin.Vibrate.Abstractions;
using BelteLix.Persistence;
using Xamarin.Forms;

namespace BelteLix
{
    public interface IAppVersion
    {
        string VersionName { get; }
    }

    public interface ILocalNotification
    {
        void SendLocalNotification(String title, String text, DateTime time);
    }

    public interface IToastMessage
    {
        void LongAlert(string message);
        void ShortAlert(string message);
    }

    public interface ISQLiteDb
    {
        SQLite.SQLiteConnection GetConnection();
        SQLite.SQLiteAsyncConnection GetAsyncConnection();
    }
}
