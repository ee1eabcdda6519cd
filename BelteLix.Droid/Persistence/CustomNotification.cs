/*
 * Lists the device's notification tones and plays them through Android's RingtoneManager.
 * GetRingtones builds the selection list: a leading Default entry, then one entry per cursor row.
 * PlayRingtoneOnSelection plays a tone by that row index, while PlayRingtoneAndroid looks it up by
 * title. Each method creates its own RingtoneManager and closes any cursor it opens.
 */
using System;
using Android.App;
using Android.OS;
using Android.Media;
using Xamarin.Forms;
using Application = Android.App.Application;
using Environment = Android.OS.Environment;
using Java.IO;


using System.Threading.Tasks;
using BelteLix.Droid.Persistence;
using BelteLix.Persistence;
using ToneContainer = BelteLix.ToneSelectionPage.ToneContainer;
using System.Collections.ObjectModel;

[assembly: Dependency(typeof(CustomNotification))]
namespace BelteLix.Droid.Persistence
{
	public class CustomNotification : ICustomNotification
	{	
		
		public async Task<ObservableCollection<ToneContainer>> GetRingtones(string selectedTone)
		{
		
			ObservableCollection<ToneContainer> ringtonesList = new ObservableCollection<ToneContainer>();
			
			// The cursor walk runs on a thread-pool thread, and the awaited list is the same
			// collection that is returned.
			await Task.Run(() => 
			{
				RingtoneManager ringtoneMgr = new RingtoneManager(Application.Context); 
            	// Default and the first cursor row both carry position 0, so the entry at list
            	// index k (k ≥ 1) holds cursor row k − 1.
            	ringtonesList.Add(new ToneContainer("Default", 0, selectedTone));
            	ringtoneMgr.SetType(RingtoneType.Notification); 
            	var items = ringtoneMgr.Cursor; 
            	for(int i = 0; i < items.Count; i++)
            	{
            		var tone = new ToneContainer(ringtoneMgr.GetRingtone(i).GetTitle(Application.Context), i, selectedTone);  
            		ringtonesList.Add(tone);     
            	}
				items.Close();
				return ringtonesList;
			});
			
			return ringtonesList;
		}

        

		public void PlayRingtoneAndroid(string ringtoneName)
        {
			RingtoneManager ringtoneMgr = new RingtoneManager(Android.App.Application.Context);
        	ringtoneMgr.SetType(RingtoneType.Notification);
        	// The literal title Default selects the system's current default notification sound
        	// instead of searching the cursor.
        	if(ringtoneName.Equals("Default")){
        		Android.Net.Uri ringtoneUri  = RingtoneManager.GetActualDefaultRingtoneUri(Android.App.Application.Context, RingtoneType.Notification);		 
        		Ringtone ringtone = RingtoneManager.GetRingtone(Android.App.Application.Context, ringtoneUri);
           			 ringtone.Play(); 
           			 return;
        	} 	
        	
        	var items = ringtoneMgr.Cursor; // your ringtones all go in here 
		
			for(int i = 0; i < items.Count; i++)
        	{	
				
        		// Titles are compared exactly and case-sensitively, and the first matching row is
        		// the one played.
        		if(ringtoneMgr.GetRingtone(i).GetTitle(Android.App.Application.Context).Equals(ringtoneName))
        		{
        			ringtoneMgr.GetRingtone(i).Play();
        			items.Close();
        			return;
        		}
        		
        	}
        	items.Close();
        			// No title matched, so the default notification sound is played as a fallback.
        			Android.Net.Uri ringtoneUriFinal  = RingtoneManager.GetActualDefaultRingtoneUri(Android.App.Application.Context, RingtoneType.Notification);		 
        			Ringtone ringtoneFinal = RingtoneManager.GetRingtone(Android.App.Application.Context, ringtoneUriFinal);
           			ringtoneFinal.Play(); 

        }
        public void PlayRingtoneOnSelection(string ringtoneName, int ringtonePosition)
        {
			RingtoneManager ringtoneMgr = new RingtoneManager(Android.App.Application.Context);
        	ringtoneMgr.SetType(RingtoneType.Notification);
			var items = ringtoneMgr.Cursor; 
        	if(ringtoneName.Equals("Default")){
        		Android.Net.Uri ringtoneUri  = RingtoneManager.GetActualDefaultRingtoneUri(Android.App.Application.Context, RingtoneType.Notification);		 
        		Ringtone ringtone = RingtoneManager.GetRingtone(Android.App.Application.Context, ringtoneUri);
           		ringtone.Play(); 		
        	}
        	else{
        		// Only Default is checked by name. Any other name plays the row at
        		// ringtonePosition, which is the position stored in the tone's list entry.
        		ringtoneMgr.GetRingtone(ringtonePosition).Play();
        	}
        	items.Close();
        }
        
        
    }

    
}
