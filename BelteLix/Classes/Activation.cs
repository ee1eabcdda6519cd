using Xamarin.Forms;
using SQLite;

namespace BelteLix.Classes {
    /// <summary>
    /// Local SQLite row for one device input, refreshed from downloaded configuration.
    /// </summary>
    public class Activation {
        public const int IODIRECTION_OUTPUT = 0;
        public const int IODIRECTION_INPUT = 1;
        public const int ON = 1;
        public const int OFF = 0;

        public Activation () {
            // Shown text until a real activation time is stored.
            ButtonLastActivated = "Last Activated: None";
        }
        [PrimaryKey,AutoIncrement]
         // sqlite autoincrement. don't assign ids when saving
        public int Id { get; set; } //primary key
        public int IONumber { get; set; }
        public string IOName { get; set; }
        public string IOCustomName { get; set; }
        /// <summary>
        /// Holds the DeviceId of the owning device; SQLite-net does not enforce it.
        /// </summary>
        public int FK_DeviceId { get; set; } //foreign key
        public int FavouritesFlag { get; set; }
        public string ButtonBackgroundColour { get; set; }
        public string ButtonLastActivated { get; set; }
        /// <summary>
        /// Set for rows missing from the latest download so a later pass removes them locally.
        /// </summary>
        public bool ToBeDeleted { get; set; } //if it does not exist when we download from the server, we mark this so we can delete it from the local db
        public string ImageSource { get; set; }
        public string ImageCustomSource { get; set; }
        public string OnStateColour { get; set; }
        public string OffStateColour { get; set; }
        public string OnStateName { get; set; }
        public string OffStateName { get; set; }
        public string IOState { get; set; }
        public int IODirection { get; set; }
        public bool StateNameVisible { get; set; }
        public string CustomOnStateColour { get; set; }
        public string CustomOffStateColour { get; set; }
    }
}
