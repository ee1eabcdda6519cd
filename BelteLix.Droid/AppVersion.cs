/*
 * Supplies the installed package's version name to shared code through the Xamarin.Forms
 * dependency service, reading it from the package manager on every access.
 */
using BelteLix.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(AppVersion))]

namespace BelteLix.Droid
{
    public class AppVersion : IAppVersion
    {
        public string VersionName
        {
            get
            {
                var ctx = Forms.Context;
                return ctx.PackageManager.GetPackageInfo(ctx.PackageName, 0).VersionName;
            }
        }
    }
}
