/*
 * Copies a bundled asset of the given name into a Media folder under the public external
 * Notifications directory, once per file name.
 */
using System;
using Android.OS;
using Xamarin.Forms;
using System.IO;
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;
using Android.Widget;

[assembly: Dependency(typeof(FileSystemAccess))]
namespace BelteLix.Droid.Persistence
{
	public class FileSystemAccess : IFileSystemAccess
	{

		public void CreateNotificationsDirectory()
		{
		}

		public void CopyNotificationFile(string filename)
		{
			string folder = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryNotifications).AbsolutePath +"/"+"Media";
			// CreateDirectory does nothing if the folder already exists.
			System.IO.Directory.CreateDirectory(folder);
			string filePath = System.IO.Path.Combine(folder, filename);
			try
			{
				// An existing file is left untouched, so a changed asset is never recopied over
				// it.
				if (!System.IO.File.Exists (filePath)) 
				{
					using (System.IO.BinaryReader b = new System.IO.BinaryReader (Android.App.Application.Context.Assets.Open (filename))) 
					{ 
						using (System.IO.BinaryWriter w = new System.IO.BinaryWriter(new System.IO.FileStream (filePath, FileMode.Create))) 
						{ 
							// The asset streams through a 2048-byte buffer until Read returns 0.
							// Errors during the copy are caught here and are not passed on to the
							// caller.
							byte[] buffer = new byte[2048]; 
							int length = 0; 
							while((length = b.Read(buffer, 0, buffer.Length)) > 0) w.Write(buffer, 0, length); 
						} 
					} 
				} 
			}
			catch (Exception e)
			{
				e.ToString();
			}

		}
	}
}
