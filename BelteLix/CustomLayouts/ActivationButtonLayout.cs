/*
 * Wraps a caller-supplied Button and ActivityIndicator in a gesture-aware absolute layout,
 * stacking a name label, an icon, an I/O state label and an optional device name label over the
 * button. The constructor builds the whole view tree once and seeds the backing fields directly,
 * so setters that push values into views only act on later assignments. Property setters forward
 * changes to the child views. UpdateBackgroundColour picks the button colour by comparing
 * IOStateText with the on and off state names. Callers place the result on screen through
 * GetButtonLayout.
 */
using System;

using Xamarin.Forms;


namespace BelteLix.CustomLayouts
{
    public class ActivationButtonLayout
    {
        Button button;
        ActivityIndicator activityIndicator;
       MR.Gestures.AbsoluteLayout mainLayout;

        Label ButtonNameLabel;
        Image ButtonIconImage;
        Label ButtonIOStateLabel;
        Label DeviceNameLabel;

        public int DeviceId { get; set; }

        /// <summary>
        /// Fixed at construction. When false, the I/O state label shows a single space instead of
        /// the stored text.
        /// </summary>
        private Boolean IOStateVisible;

        public string OnStateName { get; set; }
        public string OffStateName { get; set; }
        public string OnStateColour { get; set; }
        public string OffStateColour { get; set; }

        private String _ImageSource;

        public String IconImageSource
        {
            get
            {
                return _ImageSource;
            }

            set
            {
                _ImageSource = value;
                // Reloads the icon from the given file path on each assignment. The constructor
                // writes the field and the image source itself, so this setter only runs on later
                // changes.
                ButtonIconImage.Source = Xamarin.Forms.ImageSource.FromFile( _ImageSource);
              
            }
        }


        private String _IOStateText;

        public String IOStateText
        {
            get
            {
                return _IOStateText;
            }
            set
            {
                // The real text is stored even when hidden, so the getter and
                // UpdateBackgroundColour still see the actual state.
                _IOStateText = value;

                if(IOStateVisible != true)
                {
                    ButtonIOStateLabel.Text = " ";
                }
                else
                {
                    ButtonIOStateLabel.Text = _IOStateText;
                }
                

               
            }
        }

        public int ButtonId { get; set; }

        private String _ButtonBackgroundColour;

        public String ButtonBackgroundColour
        {
            get
            {
                return _ButtonBackgroundColour;
            }

            set
            {
                _ButtonBackgroundColour = value;

                // Color.FromHex parses the stored string, for example the fallback "#FFD3D3D3"
                // from UpdateBackgroundColour. The constructor only stores the colour, so it
                // reaches the button only through this setter.
                button.BackgroundColor = Color.FromHex(_ButtonBackgroundColour);

            }
        }

       

        private String _ButtonName;

        public String ButtonName
        {
            get
            {
                return _ButtonName;
            }

            set
            {
                // Stored only; no view shows this value.
                _ButtonName = value;

                //nothing real for on screen 
            }
        }

        private String _ButtonCustomName;

        public String ButtonCustomName
        {
            get
            {
                return _ButtonCustomName;

            }

            set
            {
                _ButtonCustomName = value;

                ButtonNameLabel.Text = _ButtonCustomName;
            }
        }

        private String _ButtonDeviceName;

        public String ButtonDeviceName
        {
            get
            {
                return _ButtonDeviceName;
            }

            set
            {
                // Only the field changes; DeviceNameLabel keeps the text it got in the
                // constructor.
                _ButtonDeviceName = value;
            }
        }

        /// <summary>
        /// Delegates straight to the indicator, so starting or stopping it shows immediately.
        /// </summary>
        public Boolean ActivityIndicatorRunning {
            get
            {
                return activityIndicator.IsRunning;
            }

            set
            {
                activityIndicator.IsRunning = value;
            }

        }

        public String ButtonClassId {
            get
            {
                return button.ClassId;
            }
            set
            {
                button.ClassId = value;
            }
        }

        public Boolean ButtonIsEnabled
        {
            get
            {
                return button.IsEnabled;
            }
            set
            {
                button.IsEnabled = value;
            }
        }
        
     

        /// <summary>
        /// Every backing field is set before any view is created, because the label initialisers
        /// below read the properties.
        /// </summary>
        public ActivationButtonLayout (Button btn, ActivityIndicator indicator,String buttonColour, String deviceName, String buttonName, String buttonCustomName, String imageSource, String iOState, Boolean deviceNameVisible, Boolean ioStateVisible, int deviceId)
        {

            button = btn;
            activityIndicator = indicator;
            activityIndicator.Color = Color.White;
            _ButtonDeviceName = deviceName;
            _ButtonName = buttonName;
            _ButtonCustomName = buttonCustomName;
            _ButtonBackgroundColour = buttonColour;
            _ImageSource = imageSource;
            _IOStateText = iOState;
            ButtonClassId = btn.ClassId;
            DeviceId = deviceId;

            var outerButtonLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
               
            };

            // ButtonCustomName returns the field assigned above.
            ButtonNameLabel = new Label
            {
                Text = ButtonCustomName,
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };
          
            ButtonNameLabel.HorizontalOptions = LayoutOptions.Center;
            ButtonNameLabel.VerticalOptions = LayoutOptions.Center;

            ButtonIconImage = new Xamarin.Forms.Image
            {
                Aspect = Aspect.AspectFit,
            };


            ButtonIconImage.HorizontalOptions = LayoutOptions.Center;
            ButtonIconImage.VerticalOptions = LayoutOptions.Center;

            // Requests a fixed 70 by 40 box, and AspectFit scales the icon to fit inside it
            // without distortion.
            ButtonIconImage.HeightRequest = 40;
            ButtonIconImage.WidthRequest = 70;

            ButtonIconImage.Source = Xamarin.Forms.ImageSource.FromFile(_ImageSource);
           

            ButtonIOStateLabel = new Label
            {
                Text = IOStateText,
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),               
            };

            ButtonIOStateLabel.HorizontalOptions = LayoutOptions.Center;
            ButtonIOStateLabel.VerticalOptions = LayoutOptions.Center;
            ButtonIOStateLabel.IsVisible = true;


            IOStateVisible = ioStateVisible;
            // The label was created with the full text and is blanked here when state display is
            // off.
            if (IOStateVisible != true)
            {
                ButtonIOStateLabel.Text = " ";
            }

            DeviceNameLabel = new Label
            {
                Text = ButtonDeviceName,
                TextColor = Color.Black,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
            };

            DeviceNameLabel.HorizontalOptions = LayoutOptions.Center;
            DeviceNameLabel.VerticalOptions = LayoutOptions.Center;
            DeviceNameLabel.FontAttributes = FontAttributes.Italic;

           
            outerButtonLayout.Children.Add(ButtonNameLabel);

            // Without a device name, a 3-unit transparent spacer sits between the name and the
            // icon. With one, the device name label is added last, under the state label.
            if(deviceNameVisible != true)
            {
                outerButtonLayout.Children.Add(new BoxView { BackgroundColor = Color.Transparent, HeightRequest = 3 });
            }
            
            outerButtonLayout.Children.Add(ButtonIconImage);
            outerButtonLayout.Children.Add(ButtonIOStateLabel);

            if(deviceNameVisible == true)
            {
                outerButtonLayout.Children.Add(DeviceNameLabel);
            }

            button.BorderRadius = 30;

            mainLayout = new MR.Gestures.AbsoluteLayout { Padding = new Thickness(2) };
            // With AbsoluteLayoutFlags.All, the rectangle (0, 0, 1, 1) is proportional and fills
            // the whole layout. The button is added first, so it is drawn beneath the later
            // children.
            mainLayout.Children.Add(button, new Rectangle(0, 0, 1, 1), AbsoluteLayoutFlags.All);
            // Proportional placement: the indicator sits 85% across and halfway down, and is a
            // quarter of the layout's width and height.
            mainLayout.Children.Add(activityIndicator, new Rectangle(0.85, 0.50, 0.25, 0.25), AbsoluteLayoutFlags.All);

            // Added last, so the label stack is drawn on top of both the button and the indicator.
            mainLayout.Children.Add(outerButtonLayout, new Rectangle(0.5, 0.5, 1, 1), AbsoluteLayoutFlags.All);

        }

        public Layout<View> GetButtonLayout()
        {
           return mainLayout;
        }

        public Button GetButton()
        {
            return button;
        }

        /// <summary>
        /// Replaces only the reference used by GetButton and the property accessors. The button
        /// already placed in mainLayout stays where it is.
        /// </summary>
        public void SetButton(MR.Gestures.Button btn)
        {
            button = btn;
        }

        /// <summary>
        /// Throws if IOStateText is null. Example: with IOStateText "On" and OnStateName "On", the
        /// button takes OnStateColour. Text matching neither state name gets the fixed fallback
        /// colour.
        /// </summary>
        public void UpdateBackgroundColour()
        {
            if (IOStateText.Equals(OnStateName))
            {
                ButtonBackgroundColour = OnStateColour;
            }
            else if (IOStateText.Equals(OffStateName))
            {
                ButtonBackgroundColour = OffStateColour;
            }
            else
            {
                ButtonBackgroundColour = "#FFD3D3D3";
            }
        }

        public void SetImageSource(String imageSrc)
        {
            // A null path is ignored, so the current icon stays.
            if (imageSrc != null)
            {
                IconImageSource = imageSrc;
            }
        }
    }
}
