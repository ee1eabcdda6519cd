/*
 * One settings row per SettingIdentifier, as AddPersistentSetting keeps it; callers use whichever
 * of the numeric, text or boolean fields the setting needs.
 */
using System;
using BelteLix.Classes;
using SQLite;
using Xamarin.Forms;

namespace BelteLix.Classes
{
    public class PersistentSettings
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public String SettingIdentifier { get; set; }

        public int NumericField { get; set; }

        public String TextField { get; set; }

        public bool BooleanField { get; set; }
    }
}
