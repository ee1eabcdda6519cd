/*
 * Groups IOStates for several devices with a device count; the list starts empty and is filled
 * through the getter.
 */
using System.Collections.Generic;

using BelteLix.Classes;

namespace BelteLix.Classes
{
    public class IOStatesFavouritesPage
    {
        public int DeviceCount { get; set; }

        public List<IOStates> IOFav { get { return _ioFav; } }
        List<IOStates> _ioFav = new List<IOStates>();
    }
}
