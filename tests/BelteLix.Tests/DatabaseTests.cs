/*
 * Calls DatabaseManager directly on a launched Phone's main thread and pins its query rules.
 * Devices come back ordered by DeviceListOrder and then by name, and activations by IONumber. A
 * filter combination the manager does not handle returns null rather than an empty list. The
 * second test shows the notification table being trimmed as it grows, with the newest row first.
 */
using System.Linq;
using BelteLix.Classes;
using Xunit;

namespace BelteLix.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public void OnlyTheListedFilterCombinationsAnswer()
        {
            using (var phone = new Phone())
            {
                phone.Launch();
                phone.Main(() =>
                {
                    var database = new DatabaseManager();
                    database.AddDevice(new Device { DeviceId = 7, Imei = "111", DeviceName = "B", DeviceListOrder = 2 });
                    database.AddDevice(new Device { DeviceId = 8, Imei = "222", DeviceName = "A", DeviceListOrder = 2 });
                    database.AddDevice(new Device { DeviceId = 9, Imei = "333", DeviceName = "C", DeviceListOrder = 1 });
                    database.AddActivation(new Activation { FK_DeviceId = 7, IONumber = 2, FavouritesFlag = Activation.ON });
                    database.AddActivation(new Activation { FK_DeviceId = 7, IONumber = 1 });
                    database.AddActivation(new Activation { FK_DeviceId = 8, IONumber = 1, ToBeDeleted = true });

                    // C has order 1; A and B share order 2 and fall back to name, so the result is
                    // C, A, B.
                    Assert.Equal(new[] { "C", "A", "B" }, database.GetDevices().Select(d => d.DeviceName));
                    Assert.Equal("A", database.GetDevices(ImeiOptional: "222").Single().DeviceName);
                    Assert.Equal("C", database.GetDevices(DeviceIdOptional: 9).Single().DeviceName);
                    // Name alone, and Imei together with DeviceId, are not handled combinations,
                    // so both yield null.
                    Assert.Null(database.GetDevices(DeviceNameOptional: "A"));
                    Assert.Null(database.GetDevices(ImeiOptional: "222", DeviceIdOptional: 8));

                    // The rows were added as IONumber 2 then 1 but come back sorted.
                    Assert.Equal(new[] { 1, 2 }, database.GetActivations(FkDeviceIdOptional: 7).Select(a => a.IONumber));
                    Assert.Equal(2, database.GetActivations(ButtonID: 2, FkDeviceIdOptional: 7).Single().IONumber);
                    Assert.Equal(7, database.GetActivations(FavouritesFlagOptional: Activation.ON).Single().FK_DeviceId);
                    // Device 8's row marked ToBeDeleted is found by that flag alone.
                    Assert.Equal(8, database.GetActivations(ToBeDeletedFlagOptional: true).Single().FK_DeviceId);
                    Assert.Null(database.GetActivations(ButtonID: 1));
                    // Device plus favourites is not a handled pair, so the result is null even
                    // though device 7 has a favourite.
                    Assert.Null(database.GetActivations(FkDeviceIdOptional: 7, FavouritesFlagOptional: Activation.ON));

                    // A date filter alone also returns null, even with no notifications stored.
                    Assert.Null(database.GetNotifications(NotificationDateOptional: "2026-12-01"));
                });
            }
        }

        [Fact]
        public void TheNotificationTableKeepsUnderFiveHundredRows()
        {
            using (var phone = new Phone())
            {
                phone.Launch();
                phone.Main(() =>
                {
                    var database = new DatabaseManager();
                    // After 501 inserts the five oldest rows, n1 to n5, are gone: 501 - 5 leaves
                    // 496. n501 is first and n6 is last.
                    for (int i = 1; i <= 500; i++)
                        database.AddNotification(new Notification { FK_DeviceId = 1, NotificationText = "n" + i });
                    database.AddNotification(new Notification { FK_DeviceId = 1, NotificationText = "n501" });
                    var texts = database.GetNotifications().Select(n => n.NotificationText).ToList();
                    Assert.Equal(496, texts.Count);
                    Assert.Equal("n501", texts.First());
                    Assert.Equal("n6", texts.Last());
                });
            }
        }
    }
}
