/*
 * A modal page lets the user set the display order of devices by tapping them in a list. The
 * constructor loads the devices from the database into bindable rows, and a stored position of 999
 * is shown as a blank number. Each tap on an unnumbered row gives it the next number from
 * OrderCount. Ok then writes each row's number back to the device at the same index, saves it, and
 * sends a message if anything changed before the page closes.
 */
using BelteLix.Classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = BelteLix.Classes.Device;


namespace BelteLix
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DeviceSortingPage : ContentPage
	{
		/// <summary>
		/// Items is built in the same order as this list, so Items[i] describes deviceList[i], and
		/// Ok relies on that pairing.
		/// </summary>
		private List<Device> deviceList;
		private DatabaseManager DbManager;
		private bool OrderChanged = false;

		public List<DeviceContainer> Items { get; set; }
		private int OrderCount = 1;


		public DeviceSortingPage ()
		{
			InitializeComponent ();

			DbManager = new DatabaseManager ();
            
			Items = new List<DeviceContainer>();

			deviceList = DbManager.GetDevices (-1, null, null,-1);

			foreach (Device dev in deviceList) {
				DeviceContainer devCont = new DeviceContainer {
					DeviceID = dev.DeviceId,
					DeviceName = dev.DeviceName,
					DeviceOrder = dev.DeviceListOrder.ToString (),
					HasBeenSet = false
				};
				// 999 marks a device with no position, so its row starts with a blank number.
				if (dev.DeviceListOrder == 999) {
					devCont.DeviceOrder = null;
				}
				Items.Add (devCont);
			}
			BindingContext = this;

		}


		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			DependencyService.Get<IToastMessage> ().LongAlert ("Tap on a device to place it in order from first to last");
		}
		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();
		}

       
		void Handle_ItemTapped (object sender, SelectedItemChangedEventArgs e)
		{
			if (e.SelectedItem == null) {
				return;
			}
			var item = ((ListView)sender).SelectedItem as DeviceContainer;
			// Tapping a row that already has a number keeps it, but the tap still counts as a
			// change.
			if (!item.HasBeenSet) {
				// The first tap starts a new order: the stored positions are cleared, so the
				// devices left untapped go last instead of sharing the new numbers.
				if (OrderCount == 1) {
					Reset_Button_Clicked (sender, e);
				}
				// Example: after two rows have numbers, OrderCount is 3, so this row shows 3 and
				// the counter moves to 4.
				item.DeviceOrder = OrderCount.ToString ();
				OrderCount++;
				item.HasBeenSet = true;

			}

			OrderChanged = true;
			((ListView)sender).SelectedItem = null;

		}


		private void Cancel_Button_Clicked (object sender, EventArgs e)
		{
			Navigation.PopModalAsync ();
		}
		private void Reset_Button_Clicked (object sender, EventArgs e)
		{
			foreach (DeviceContainer deviceContainer in Items) {
				deviceContainer.HasBeenSet = false;
				deviceContainer.DeviceOrder = null;
				// If Items is empty the loop body never runs, so OrderCount keeps its current
				// value.
				OrderCount = 1;
			}

			OrderChanged = true;
		}

		private async void Ok_Button_Clicked (object sender, EventArgs e)
		{
			// Blank rows are saved as 999, and numbered rows store their parsed number.
			if (deviceList.Count == Items.Count) {
				for (int i = 0; i < deviceList.Count; i++) {
					if (Items [i].DeviceOrder == null) {
						deviceList [i].DeviceListOrder = 999;
					} else {
						deviceList [i].DeviceListOrder = int.Parse (Items [i].DeviceOrder);
					}

					DbManager.UpdateDevice (deviceList [i]);
				}
			}

			if (OrderChanged) {
				// The message is sent only after a tap or a reset, and Cancel skips both the save
				// and the message.
				MessagingCenter.Send<DeviceSortingPage> (this, "DeviceListOrderChanged");
			}
			Navigation.PopModalAsync ();
		}

		/// <summary>
		/// Each property setter raises PropertyChanged so that bound views can refresh, while
		/// HasBeenSet raises no event.
		/// </summary>
		public class DeviceContainer : INotifyPropertyChanged
		{
			public bool HasBeenSet { get; set; }

			int _DeviceID;
			public int DeviceID { set {
					_DeviceID = value;
					OnPropertyChanged ("DeviceID");
				} get {
					return _DeviceID;
				}
			}

			string _DeviceName;

			public string DeviceName { set {
					_DeviceName = value;
					OnPropertyChanged ("DeviceName");
				} get {
					return _DeviceName;
				}
			}

			string _DeviceOrder;
			public string DeviceOrder { set {
					_DeviceOrder = value;
					OnPropertyChanged ("DeviceOrder");
				} get {
					return _DeviceOrder;
				}
			}

			void OnPropertyChanged (string propertyName)
			{
				if (PropertyChanged != null)
					PropertyChanged (this, new PropertyChangedEventArgs (propertyName));
			}

			public event PropertyChangedEventHandler PropertyChanged;

		}
	}
}
