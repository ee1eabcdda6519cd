/*
 * Reads and writes devices, activations, notifications, IO status rows and persistent settings in
 * one SQLite database. Both connections come from the ISQLiteDb service at construction, and all
 * queries and writes go through the synchronous one. CreateTables must run before the other calls
 * on a new database. The getters take optional filters, where -1 or null means not given, and pick
 * a query from which filters are set; an unsupported mix returns null instead of a list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Linq;

namespace BelteLix.Classes
{
    public class DatabaseManager
    {
        SQLiteConnection _connection;
        SQLiteAsyncConnection _connectionAsync;

        /// <summary>
        /// Marks an integer filter as not given, so a stored value of -1 can't be selected through
        /// that filter.
        /// </summary>
        private const int FIELD_NOT_USED = -1;
        /// <summary>
        /// AddNotification trims the table once it holds this many rows.
        /// </summary>
        private const int NotificationLimit = 500;
        /// <summary>
        /// Used both as the number of update attempts and as the milliseconds waited between them.
        /// </summary>
        private const int DatabaseAccessRetryLimit = 10;

        public const string SETTINGS_IDENTIFIER_TEXT_TO_SPEECH = "SettingsIdentifierTextToSpeech";
        public const string SETTINGS_IDENTIFIER_REFRESH_CONFIG_REQUIRED = "PERSISTENT_SETTING_REFRESH_REQUIRED";

        public DatabaseManager()
        {
            _connection = DependencyService.Get<ISQLiteDb>().GetConnection();
            _connectionAsync = DependencyService.Get<ISQLiteDb>().GetAsyncConnection();
        }

        /// <summary>
        /// sqlite-net creates each missing table from its class attributes and adds new columns to
        /// existing ones, so stored rows survive repeated calls.
        /// </summary>
        public void CreateTables()
        {
            _connection.CreateTable<Device>();
            _connection.CreateTable<Activation>();
            _connection.CreateTable<Notification>();
            _connection.CreateTable<IOStatus>();
            _connection.CreateTable<PersistentSettings>();
        }

        public List<PersistentSettings> GetPersistentSettings(string settingIdentifier)
        {
            // Reconnects if the synchronous connection is null; AddPersistentSetting gets the same
            // effect through its call here.
            if (_connection == null)
               _connection = DependencyService.Get<ISQLiteDb>().GetConnection();

            return _connection.Table<PersistentSettings>().Where(setting => setting.SettingIdentifier.Equals(settingIdentifier)).ToList();
        }

        /// <summary>
        /// Inserts only when no row has this identifier, so a second add with the same identifier
        /// is ignored even if its values differ. sqlite-net writes the new Id back into the object,
        /// so it can then go to UpdatePersistentSetting.
        /// </summary>
        public void AddPersistentSetting(PersistentSettings settingsObject)
        {
            if (!GetPersistentSettings(settingsObject.SettingIdentifier).Any())
            {
                _connection.Insert(settingsObject);
            }
        }

        /// <summary>
        /// Matches the row by Id, so pass an object read by GetPersistentSettings or already
        /// inserted; an Id with no row changes nothing.
        /// </summary>
        public void UpdatePersistentSetting(PersistentSettings settingsObject)
        {
            _connection.Update(settingsObject);
        }

        /// <summary>
        /// At most one filter may be given, and DeviceNameOptional is not among the supported ones.
        /// Example: DeviceIdOptional 7 runs the DeviceId query, while IdOptional 3 together with
        /// DeviceIdOptional 7, or any device name, reaches the else and returns null.
        /// </summary>
        public List<Device> GetDevices(int IdOptional = FIELD_NOT_USED, String ImeiOptional = null, String DeviceNameOptional = null, int DeviceIdOptional= FIELD_NOT_USED)
        {
            if (_connection == null)
               _connection = DependencyService.Get<ISQLiteDb>().GetConnection();

            if (IdOptional == FIELD_NOT_USED && ImeiOptional == null  && DeviceNameOptional == null && DeviceIdOptional == FIELD_NOT_USED)
            {
                return _connection.Table<Device>().OrderBy(device => device.DeviceListOrder).ThenBy(device => device.DeviceName).ToList();
            }
            else if (IdOptional != FIELD_NOT_USED && ImeiOptional == null && DeviceNameOptional == null && DeviceIdOptional == FIELD_NOT_USED)
            {
                return _connection.Table<Device>().Where(device => device.Id == IdOptional).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && ImeiOptional != null && DeviceNameOptional == null && DeviceIdOptional == FIELD_NOT_USED)
            {
                 return _connection.Table<Device>().Where(device => device.Imei.Equals(ImeiOptional)).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && ImeiOptional == null && DeviceNameOptional == null && DeviceIdOptional != FIELD_NOT_USED)
            {
                // Filters on DeviceId, not the row Id; DeviceId is the key that notifications
                // carry in FK_DeviceId.
                return _connection.Table<Device>().Where(device => device.DeviceId == DeviceIdOptional).ToList();
            }
            else
                return null;
        }

        /// <summary>
        /// Supported filter sets are none, device, id, device plus button, favourites flag, or
        /// ToBeDeletedFlagOptional true; any other mix returns null. Every list is sorted by
        /// IONumber.
        /// </summary>
        public List<Activation> GetActivations(int IdOptional = FIELD_NOT_USED, int ButtonID = FIELD_NOT_USED, int FkDeviceIdOptional = FIELD_NOT_USED, int FavouritesFlagOptional = FIELD_NOT_USED , bool ToBeDeletedFlagOptional = false)
        {
            if (_connection == null)
                _connection = DependencyService.Get<ISQLiteDb>().GetConnection();

            if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional == FIELD_NOT_USED && FavouritesFlagOptional == FIELD_NOT_USED && ButtonID == FIELD_NOT_USED && ToBeDeletedFlagOptional == false)
            {
                return _connection.Table<Activation>().OrderBy(x => x.IONumber).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional != FIELD_NOT_USED && FavouritesFlagOptional == FIELD_NOT_USED && ButtonID == FIELD_NOT_USED && ToBeDeletedFlagOptional == false)
            {
                return _connection.Table<Activation>().Where(activation => activation.FK_DeviceId == FkDeviceIdOptional).OrderBy(x => x.IONumber).ToList();
            }
            else if (IdOptional != FIELD_NOT_USED && FkDeviceIdOptional == FIELD_NOT_USED && FavouritesFlagOptional == FIELD_NOT_USED && ButtonID == FIELD_NOT_USED && ToBeDeletedFlagOptional == false)
            {
                return _connection.Table<Activation>().Where(activation => activation.Id == IdOptional).OrderBy(x => x.IONumber).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional != FIELD_NOT_USED && FavouritesFlagOptional == FIELD_NOT_USED && ButtonID != FIELD_NOT_USED && ToBeDeletedFlagOptional == false)
            {
                // ButtonID is compared with IONumber, giving one device's rows for a single IO.
                return _connection.Table<Activation>().Where(activation => (activation.FK_DeviceId == FkDeviceIdOptional) && (activation.IONumber == ButtonID)).OrderBy(x => x.IONumber).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional == FIELD_NOT_USED && FavouritesFlagOptional != FIELD_NOT_USED && ButtonID == FIELD_NOT_USED && ToBeDeletedFlagOptional == false)
            {
                return _connection.Table<Activation>().Where(activation => activation.FavouritesFlag == FavouritesFlagOptional).OrderBy(x => x.IONumber).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional == FIELD_NOT_USED && FavouritesFlagOptional == FIELD_NOT_USED && ButtonID == FIELD_NOT_USED && ToBeDeletedFlagOptional == true)
            {
                // Only true reaches this branch, because false is the not-given default; rows with
                // ToBeDeleted false can't be requested on their own.
                return _connection.Table<Activation>().Where(activation => activation.ToBeDeleted == ToBeDeletedFlagOptional).OrderBy(x => x.IONumber).ToList();
            }
            else
                return null;
        }

        /// <summary>
        /// Supported filters are none, device, id, or device with date, time and text together; any
        /// other mix returns null.
        /// </summary>
        public List<Notification> GetNotifications(int IdOptional = FIELD_NOT_USED, int FkDeviceIdOptional = FIELD_NOT_USED, String NotificationDateOptional = null, String NotificationTimeOptional = null, String NotificationTextOptional = null)
        {

            if (_connection == null)
                _connection = DependencyService.Get<ISQLiteDb>().GetConnection();

            if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional == FIELD_NOT_USED && NotificationDateOptional == null && NotificationTimeOptional == null && NotificationTextOptional == null)
            {
                // Highest Id first, which is the most recently inserted row because Ids
                // auto-increment.
                return _connection.Table<Notification>().OrderByDescending(x => x.Id).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional != FIELD_NOT_USED && NotificationDateOptional == null && NotificationTimeOptional == null && NotificationTextOptional == null)
            {
                return _connection.Table<Notification>().Where(notification => notification.FK_DeviceId == FkDeviceIdOptional).OrderByDescending(x => x.Id).ToList();
            }
            else if (IdOptional != FIELD_NOT_USED && FkDeviceIdOptional == FIELD_NOT_USED && NotificationDateOptional == null && NotificationTimeOptional == null && NotificationTextOptional == null)
            {
                return _connection.Table<Notification>().Where(notification => notification.Id == IdOptional).OrderByDescending(x => x.Id).ToList();
            }
            else if (IdOptional == FIELD_NOT_USED && FkDeviceIdOptional != FIELD_NOT_USED && NotificationDateOptional != null && NotificationTimeOptional != null && NotificationTextOptional != null)
            {
                // Contains becomes a substring test in the generated SQL, so a stored time
                // '10:05:30' matches the filter '10:05'. This branch applies no ordering.
                return _connection.Table<Notification>().Where(notification => notification.FK_DeviceId == FkDeviceIdOptional && notification.NotificationDate.Contains(NotificationDateOptional) && notification.NotificationTime.Contains(NotificationTimeOptional) && notification.NotificationText.Contains(NotificationTextOptional)).ToList();
            }
            return null;
        }

        /// <summary>
        /// -1 returns every IO row; any other value returns only that device's rows.
        /// </summary>
        public List<IOStatus> GetIOStatus(int FkDeviceIdOptional = FIELD_NOT_USED)
        {
            if (FkDeviceIdOptional == FIELD_NOT_USED)
            {
                return _connection.Table<IOStatus>().ToList();
            }
            else if (FkDeviceIdOptional != FIELD_NOT_USED)
            {
                return _connection.Table<IOStatus>().Where(ioStatus => ioStatus.FK_DeviceId == FkDeviceIdOptional).ToList();
            }
            return null;
        }

        public void AddDevice(Device device)
        {
            _connection.Insert(device);
        }

        public void AddActivation(Activation activation)
        {
            _connection.Insert(activation);
        }

        /// <summary>
        /// Reads the whole table; at 500 or more rows it deletes the first five rows returned
        /// before inserting, so 500 stored rows become 496.
        /// </summary>
        public void AddNotification(Notification notification)
        {
            var notifications = _connection.Table<Notification>().ToList();
            if (notifications.Count >= NotificationLimit)
            {
                _connection.Delete(notifications[0]);
                _connection.Delete(notifications[1]);
                _connection.Delete(notifications[2]);
                _connection.Delete(notifications[3]);
                _connection.Delete(notifications[4]);
            }
            _connection.Insert(notification);
        }

        /// <summary>
        /// Passing true runs all the updates in one transaction, each row matched by its Id.
        /// </summary>
        public void UpdateNotifications(ObservableCollection<Notification> items)
        {
            _connection.UpdateAll(items, true);
        }

        public void AddIOStatus(IOStatus ioStatus)
        {
            _connection.Insert(ioStatus);
        }

        public void DeleteDevice(Device device)
        {
            _connection.Delete(device);
        }

        public void DeleteActivation(Activation activation)
        {
            _connection.Delete(activation);
        }

        public void DeleteNotification(Notification notification)
        {
           _connection.Delete(notification);
        }

        public void DeleteIOStatus(IOStatus ioStatus)
        {
            _connection.Delete(ioStatus);
        }

        /// <summary>
        /// Clears the whole table only when no device id is given; passing an id deletes nothing.
        /// </summary>
        public void DeleteAllNotifications(int DeviceIdOptional = FIELD_NOT_USED)
        {
            if (DeviceIdOptional == FIELD_NOT_USED)
              ClearNotificationsTable();
        }

        public void UpdateActivation(Activation activation)
        {
            _connection.Update(activation);
        }

        /// <summary>
        /// Tries the update up to 10 times, waits 10 ms after each exception and swallows every
        /// failure, so after ten failures the change is dropped. As an async void method it hands
        /// control back to the caller at the first wait and can't be awaited. Example: two failures
        /// followed by a success make three Update calls over about 20 ms.
        /// </summary>
        public async void UpdateDevice(Device device)
        {
            int retryCount = DatabaseAccessRetryLimit;

            while (retryCount > 0)
            {
                try
                {
                    _connection.Update(device);
                    retryCount = 0;
                }
                catch (Exception e)
                {
                    retryCount--;
                    await Task.Delay(DatabaseAccessRetryLimit);
                }
            }
        }

        /// <summary>
        /// Uses the same retry scheme as UpdateDevice, applied to an IOStatus row.
        /// </summary>
        public async void UpdateIOStatus(IOStatus ioStatus)
        {
            int retryCount = DatabaseAccessRetryLimit;

            while (retryCount > 0)
            {
                try
                {
                    _connection.Update(ioStatus);
                    retryCount = 0;
                }
                catch (Exception e)
                {
                    retryCount--;
                    await Task.Delay(DatabaseAccessRetryLimit);
                }
            }
        }

        /// <summary>
        /// DeleteAll empties the table but keeps it, so CreateTables need not run again.
        /// </summary>
        public void ClearDevicesTable()
        {
            _connection.DeleteAll<Device>();
        }

        public void ClearActivationsTable()
        {
            _connection.DeleteAll<Activation>();
        }

        public void ClearNotificationsTable()
        {
            _connection.DeleteAll<Notification>();
        }

        public void ClearIOStatusTable()
        {
            _connection.DeleteAll<IOStatus>();
        }

        /// <summary>
        /// Flags every activation with ToBeDeleted and writes them all back in one transaction. The
        /// rows stay in the table, and GetActivations with ToBeDeletedFlagOptional true lists them.
        /// An empty table returns before any write.
        /// </summary>
        public void MarkAllActivationsForDeletion()
        {
            var activationList = _connection.Table<Activation>().ToList();

            if (activationList.Count == 0)
                return;

            for (int x = 0; x < activationList.Count; x++)
                activationList[x].ToBeDeleted = true;

            _connection.UpdateAll(activationList, true);
        }

          /// <summary>
          /// Works like MarkAllActivationsForDeletion, limited to rows whose FK_DeviceId equals the
          /// argument.
          /// </summary>
          public void MarkDeviceActivationsForDeletion(int DeviceId)
        {
            var activationList = _connection.Table<Activation>().Where(x => x.FK_DeviceId == DeviceId).ToList();

            if (activationList.Count == 0)
                return;

            for (int x = 0; x < activationList.Count; x++)
                activationList[x].ToBeDeleted = true;

            _connection.UpdateAll(activationList, true);
        }
    }
}
