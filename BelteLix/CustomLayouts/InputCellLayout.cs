/*
 * Builds and updates the on-screen row for one input: a light grey stack wraps an absolute layout
 * that holds the name label, an optional device name label, an icon and a state label. The
 * constructor writes the backing fields directly and builds the views from them, so no
 * PropertyChanged event fires while the row is built. After that, each public property setter
 * updates its view and then raises PropertyChanged. Callers place the row through GetInputLayout,
 * and after changing IOStateText they call UpdateBackgroundColour and UpdateGateStatusImage to
 * recolour the state text and swap the icon.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace BelteLix.CustomLayouts {
    public class InputCellLayout : INotifyPropertyChanged {
        private MR.Gestures.StackLayout MainLayout;
        private AbsoluteLayout InputContainerLayout;
        private MR.Gestures.Image InputCellImage;
        private Label InputNameLabel;
        private Label InputStateLabel;

        private string _IOName;
        private string _IconImageSource;
        private string _IOStateText;
        private string _InputCellBackgroundColour;

        public event PropertyChangedEventHandler PropertyChanged;

        public int ButtonId { get; set; }
        public int DeviceId { get; set; }

        /// <summary>
        /// the null check means no event is raised when nothing has subscribed.
        /// </summary>
        private void NotifyPropertyChanged (string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// the constructor does not set these four; UpdateBackgroundColour compares against the
        /// names and uses the colours, so they need setting before it is called.
        /// </summary>
        public string OnStateName { get; set; }
        public string OffStateName { get; set; }
        public string OnStateColour { get; set; }
        public string OffStateColour { get; set; }

        public string IOName {
            get { return _IOName; }
            set {
                _IOName = value;
                this.InputNameLabel.Text = _IOName;
                NotifyPropertyChanged("IOName");
            }
        }

        public string IconImageSource {
            get { return _IconImageSource; }
            set {
                _IconImageSource = value;
                // a new image source is loaded on every set, even for the same file name, which is
                // why UpdateGateStatusImage compares before it assigns.
                this.InputCellImage.Source = ImageSource.FromFile(_IconImageSource);
                NotifyPropertyChanged("IconImageSource");
            }
        }

        public string IOStateText {
            get { return _IOStateText; }
            set {
                _IOStateText = value;
                this.InputStateLabel.Text = _IOStateText;
                NotifyPropertyChanged("IOStateText");
            }
        }

        public string InputCellBackgroundColour {
            get { return _InputCellBackgroundColour; }
            set {
                _InputCellBackgroundColour = value;
                // the value must be a hex colour string such as "#FFFFFF".
                this.InputContainerLayout.BackgroundColor = Color.FromHex(_InputCellBackgroundColour);
                NotifyPropertyChanged("InputCellBackgroundColour");
            }
        }

        public InputCellLayout (string iOName, string imageSource, string iOState, string backgroundColourInHex, int deviceId, string deviceName, bool deviceNameVisible) {
            // the fields are assigned first because the label initialisers below read IOName and
            // IOStateText through their getters.
            this._IOName = iOName;
            this._IconImageSource = imageSource;
            this._IOStateText = iOState;
            this._InputCellBackgroundColour = backgroundColourInHex;
            this.DeviceId = deviceId;

            this.InputContainerLayout = new AbsoluteLayout {
                Padding = new Thickness(15, 5, 15, 5),
                BackgroundColor = Color.FromHex(_InputCellBackgroundColour),
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill
            };


            this.InputCellImage = new MR.Gestures.Image {
                Source = ImageSource.FromFile(_IconImageSource),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 35,
                WidthRequest = 35,
            };

            this.InputNameLabel = new Label {
                Text = IOName,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.Black
            };

            this.InputStateLabel = new Label {
                Text = IOStateText,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                TextColor = Color.Black
            };

            Label labelDeviceName = new Label {
                Text = deviceName,
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Italic
            };

            // the 1 unit of padding on a light grey background leaves a thin grey border around
            // the inner container.
            this.MainLayout = new MR.Gestures.StackLayout() {
                Padding = new Thickness(1, 1, 1, 1),
                BackgroundColor = Color.LightGray
            };

            // with the device name shown, the input name sits at the top and the device name at
            // the bottom of a 60 high cell; otherwise only the input name is added, and the device
            // name label is never placed.
            if (deviceNameVisible) {
                InputNameLabel.VerticalOptions = LayoutOptions.Start;
                labelDeviceName.VerticalOptions = LayoutOptions.End;
                InputContainerLayout.HeightRequest = 60;

                // Each box fills the whole cell (proportional width and height 1), so its x has no
                // effect: a view's own options place it in the box, the name at the start, the icon
                // in the middle and the state at the end.
                InputContainerLayout.Children.Add(InputNameLabel, new Rectangle(0.2, 0.5, 1, 1), AbsoluteLayoutFlags.All);
                InputContainerLayout.Children.Add(labelDeviceName, new Rectangle(0.2, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            } else {
                InputContainerLayout.Children.Add(InputNameLabel, new Rectangle(0.2, 0.5, 1, 1), AbsoluteLayoutFlags.All);
            }

            InputContainerLayout.Children.Add(InputCellImage, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            InputContainerLayout.Children.Add(InputStateLabel, new Rectangle(0.7, 0.5, 1, 1), AbsoluteLayoutFlags.All);

            MainLayout.Children.Add(InputContainerLayout);
        }

        public Layout<View> GetInputLayout () {
            return MainLayout;
        }

        /// <summary>
        /// despite the name, this mostly changes the state label's text colour. For "Gate Status"
        /// it maps "Open" to red, "Closed" to forest green and "Running" to orange, and any other
        /// text leaves everything as it is. For other inputs the state text is matched against
        /// OnStateName and then OffStateName. Only when neither matches is the cell background set
        /// to white, through the property, so PropertyChanged fires. IOName and IOStateText must
        /// not be null, because Equals is called on them.
        /// </summary>
        public void UpdateBackgroundColour () {
            if (this.IOName.Equals("Gate Status")) {
                if (this.IOStateText.Equals("Open")) {
                    InputStateLabel.TextColor = Color.Red;
                } else if (this.IOStateText.Equals("Closed")) {
                    InputStateLabel.TextColor = Color.ForestGreen;
                } else if (this.IOStateText.Equals("Running")) {
                    InputStateLabel.TextColor = Color.Orange;
                }
            } else {
                if (this.IOStateText.Equals(OnStateName)) {
                    InputStateLabel.TextColor = Color.FromHex(this.OnStateColour);
                } else if (this.IOStateText.Equals(OffStateName)) {
                    InputStateLabel.TextColor = Color.FromHex(this.OffStateColour);
                } else {
                    this.InputCellBackgroundColour = "#FFFFFF";
                }
            }
        }

        /// <summary>
        /// a null file name is ignored, so the current icon stays.
        /// </summary>
        public void SetImageSource (string imageSrc) {
            if (imageSrc != null) {
                this.IconImageSource = imageSrc;
            }
        }

        /// <summary>
        /// this only acts on "Gate Status". Each branch assigns only when the file name differs, so
        /// an unchanged state neither reloads the image nor raises PropertyChanged. For example,
        /// "Closed" with the closed icon already shown does nothing. A state text other than the
        /// three listed keeps the current icon.
        /// </summary>
        public void UpdateGateStatusImage () {
            if (this.IOName.Equals("Gate Status")) {
                if (this.IOStateText.Equals("Open")) {
                    if (this.IconImageSource != "gate_status_open.png") {
                        this.IconImageSource = "gate_status_open.png";
                    }
                } else if (this.IOStateText.Equals("Closed")) {
                    if (this.IconImageSource != "gate_status_closed.png") {
                        this.IconImageSource = "gate_status_closed.png";
                    }
                } else if (this.IOStateText.Equals("Running")) {
                    if (this.IconImageSource != "gate_status_running.png") {
                        this.IconImageSource = "gate_status_running.png";
                    }
                }
            }
        }
    }
}
