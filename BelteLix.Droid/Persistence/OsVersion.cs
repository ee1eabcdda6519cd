/*
 * Returns the device's Android API level as an integer, for example 23 on Marshmallow.
 */
using Android.OS;
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;

using Xamarin.Forms;

[assembly: Dependency(typeof(OsVersion))]
namespace BelteLix.Droid.Persistence
{
	public class OsVersion : IOsVersion
	{
		public OsVersion()
		{
		}

        public int GetOsVersion()
        {
			return (int)Build.VERSION.SdkInt;
        }
    }
}
