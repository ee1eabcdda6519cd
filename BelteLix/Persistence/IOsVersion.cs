/*
 * Contract that returns the operating system version as an integer.
 */
using BelteLix.Classes;

namespace BelteLix.Persistence
{
    public interface IOsVersion
    {
        int GetOsVersion();
    }

}
