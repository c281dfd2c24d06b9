/*
 * Builds the dashboard page. It has three parts: a trip detection panel with a start/stop button
 * and live trip distance and duration, a card for the latest completed trip, and a card of device
 * totals for distance, time and trip count. The nested view model holds the values the two cards
 * bind to, and raises PropertyChanged only when a value really changes. UpdateUI is the single
 * refresh path. It copies the last complete trip from the tracking database and the totals from
 * Settings into the view model, then sets the panel's button and labels on the main thread from
 * the location service's trip state. It runs once at construction and again on four
 * MessagingCenter messages, and OnAppearing sends one of those messages to force a refresh.
 */
using System;
using Xamarin.Forms;

using LorroLio;
using LorroLio.Services;
using LorroLio.UI;
using LorroLio.UI.Components;
using LorroLio.Helpers;
using System.ComponentModel;

using LorraNia;

namespace LorraNia.UI
{
    /// <summary>
    /// Keeps one view model instance for its whole lifetime. Every binding on the page points at
    /// that instance, and UpdateUI changes its properties in place rather than replacing it, so the
    /// bindings made at construction stay valid.
    /// </summary>
    public class DashboardPage : ContentPage
    {
        /// <summary>
        /// Backing fields hold raw numbers, while most public properties expose strings: getters
        /// format the number and setters parse a string with double.Parse. A setter therefore
        /// accepts only a bare number in the current culture's format, such as UpdateUI produces
        /// with double.ToString. Null throws ArgumentNullException and other text throws
        /// FormatException.
        /// </summary>
        public class MainPageViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Stays null until UpdateUI assigns the result of GetLastCompleteTrip.
            /// </summary>
            LorroLio.DataAccess.TripOverview _latestTrip;
            public int _deviceStatsTotalValidTripCount = 0;
            public double _deviceStatsTotalValidDistanceKm = 0;
            public double _deviceStatsTotalValidDurationMinutes = 0;
            /// <summary>
            /// Shared by FeedbackScoreCombined and FeedbackScoreCombinedDouble, so setting either
            /// one changes what both return.
            /// </summary>
            public double _FeedbackScoreCombined = 0;
            public double _FeedbackScoreAccel = 0;
            public double _FeedbackScoreBrake = 0;
            public double _FeedbackScoreSpeed = 0;
            public double _FeedbackScoreDistracted = 0;

            /// <summary>
            /// Raised with names that match the binding paths used by the page's labels; the null
            /// checks before each raise skip the call when nothing has subscribed.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            public MainPageViewModel()
            {
            }

            /// <summary>
            /// Bindings such as "LatestTrip.PrettyDistance" re-read the whole path when this
            /// property raises "LatestTrip", so replacing the trip refreshes every label on the
            /// latest trip card at once.
            /// </summary>
            public LorroLio.DataAccess.TripOverview LatestTrip
            {
                get { return this._latestTrip; }
                set
                {
                    // Assigning the value already held raises nothing, so repeated refreshes that
                    // return the same result do not re-run the bindings.
                    if (this._latestTrip != value)
                    {
                        this._latestTrip = value;
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("LatestTrip"));
                        }
                    }
                }
            }

            public int DeviceStatsTotalValidTripCount
            {
                get { return this._deviceStatsTotalValidTripCount; }
                set
                {
                    if (this._deviceStatsTotalValidTripCount != value)
                    {
                        this._deviceStatsTotalValidTripCount = value;
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("DeviceStatsTotalValidTripCount"));
                        }
                    }
                }
            }

            /// <summary>
            /// The getter returns text with a unit from Settings.GetFormattedDistanceAndUnit, while
            /// the setter takes only a bare number. The formatted text the getter returns is not
            /// valid input for the setter.
            /// </summary>
            public string DeviceStatsTotalValidDistanceKm
            {
                get { return LorroLio.Helpers.Settings.GetFormattedDistanceAndUnit(this._deviceStatsTotalValidDistanceKm); }
                set
                {
                    // Compares the parsed value exactly against the stored double; the
                    // notification fires only when the parsed number differs.
                    if (this._deviceStatsTotalValidDistanceKm != double.Parse(value))
                    {
                        this._deviceStatsTotalValidDistanceKm = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("DeviceStatsTotalValidDistanceKm"));
                        }
                    }
                }
            }

            public string FeedbackScoreCombined
            {
                // Uses the default double.ToString of the current culture, with no rounding or
                // unit, so the text shows as many digits as the stored value has.
                get { return this._FeedbackScoreCombined.ToString(); }
                set
                {
                    if (this._FeedbackScoreCombined != double.Parse(value))
                    {
                        this._FeedbackScoreCombined = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("FeedbackScoreCombined"));
                        }
                    }
                }
            }

            /// <summary>
            /// Numeric access to the same field as FeedbackScoreCombined. It raises
            /// "FeedbackScoreCombined" so that labels bound to the string form refresh when the
            /// number is set here.
            /// </summary>
            public double FeedbackScoreCombinedDouble
            {
                get { return this._FeedbackScoreCombined; }
                set
                {
                    if (this._FeedbackScoreCombined != value)
                    {
                        this._FeedbackScoreCombined = value;
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("FeedbackScoreCombined"));
                        }
                    }
                }
            }

            /// <summary>
            /// Follows the same string-over-double pattern as FeedbackScoreCombined, with its own
            /// field and notification name; the speed, accel and distracted properties below repeat
            /// it.
            /// </summary>
            public string FeedbackScoreBrake
            {
                get { return this._FeedbackScoreBrake.ToString(); }
                set
                {
                    if (this._FeedbackScoreBrake != double.Parse(value))
                    {
                        this._FeedbackScoreBrake = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("FeedbackScoreBrake"));
                        }
                    }
                }
            }

            public string FeedbackScoreSpeed
            {
                get { return this._FeedbackScoreSpeed.ToString(); }
                set
                {
                    if (this._FeedbackScoreSpeed != double.Parse(value))
                    {
                        this._FeedbackScoreSpeed = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("FeedbackScoreSpeed"));
                        }
                    }
                }
            }

            public string FeedbackScoreAccel
            {
                get { return this._FeedbackScoreAccel.ToString(); }
                set
                {
                    if (this._FeedbackScoreAccel != double.Parse(value))
                    {
                        this._FeedbackScoreAccel = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("FeedbackScoreAccel"));
                        }
                    }
                }
            }

            public string FeedbackScoreDistracted
            {
                get { return this._FeedbackScoreDistracted.ToString(); }
                set
                {
                    if (this._FeedbackScoreDistracted != double.Parse(value))
                    {
                        this._FeedbackScoreDistracted = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("FeedbackScoreDistracted"));
                        }
                    }
                }
            }

            /// <summary>
            /// The getter turns stored minutes into words and picks the unit by size: seconds under
            /// one minute, whole minutes under one hour, otherwise hours with optional minutes. Any
            /// fraction below the chosen unit is dropped.
            /// </summary>
            public string DeviceStatsTotalValidDurationMinutes
            {
                get
                {
                    try
                    {
                        TimeSpan ts = TimeSpan.FromMinutes(this._deviceStatsTotalValidDurationMinutes);
                        string dm;

                        if (ts.TotalMinutes < 1)
                        {
                            // Under a minute only seconds are shown: 0.5 minutes gives "30
                            // Seconds", and fractional seconds are cut off.
                            dm = $"{ts.Seconds} Second";
                            if (ts.Seconds > 1) dm += "s";
                        }
                        else if (ts.TotalHours < 1)
                        {
                            // From one minute up to an hour only whole minutes are shown, so
                            // seconds are lost: 45.9 minutes gives "45 Minutes".
                            dm = $"{ts.Minutes} Minute";
                            if (ts.Minutes > 1) dm += "s";
                        }
                        else
                        {
                            // Uses (int)ts.TotalHours rather than ts.Hours so that durations past
                            // a day keep all their hours: 1500 minutes gives "25 Hours", where
                            // ts.Hours would give 1.
                            dm = $"{(int)ts.TotalHours} Hour";
                            if ((int)ts.TotalHours > 1) dm += "s";
                            // An exact number of hours gets no minutes part: 120 minutes gives "2
                            // Hours".
                            if (ts.Minutes > 0)
                            {
                                // D2 pads the minutes to two digits: 125 minutes gives "2 Hours 05
                                // Minutes".
                                dm += $" {ts.Minutes:D2} Minute";
                                if (ts.Minutes > 1) dm += "s";
                            }
                        }

                        return dm;

                    }
                    catch (Exception)
                    {
                        // TimeSpan.FromMinutes throws for NaN or for values outside the TimeSpan
                        // range; in that case the label shows "0" instead of failing the binding.
                        return "0";
                    }
                }

                // Stores the parsed minutes; the getter does all the formatting.
                set
                {
                    if (this._deviceStatsTotalValidDurationMinutes != double.Parse(value))
                    {
                        this._deviceStatsTotalValidDurationMinutes = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("DeviceStatsTotalValidDurationMinutes"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolved once for the type and shared by every instance; UpdateUI returns at once when
        /// it is null.
        /// </summary>
        static TrackingDatabase _db = TrackingDatabase.Instance;

        /// <summary>
        /// UpdateUI and the click handler write this panel's button and labels directly rather than
        /// through bindings.
        /// </summary>
        TripDetectionPanel tripDetection;
        private MainPageViewModel pageViewModel;
        private SwitcherPageViewModel viewModel;

        public DashboardPage()
        {
            Style = AppStyle.NavigationPageStyle;

            // Must be created before LatestTripOverview and CreateDeviceOverview run, because both
            // set it as the BindingContext of their labels.
            this.pageViewModel = new MainPageViewModel();
            NavigationPage.SetHasNavigationBar(this, false);

            Title = "LorraNia";

            // Must exist before the first UpdateUI call, whose main-thread callback writes to its
            // button and labels.
            tripDetection = new TripDetectionPanel();

            ScrollView mainView = new ScrollView();

            StackLayout mainStack = new StackLayout();
            // Children stack top to bottom inside the scroll view: the trip panel, then the latest
            // trip card, then the stats card.
            mainStack.Children.Add(tripDetection);

            mainStack.Children.Add(LatestTripOverview());
            mainStack.Children.Add(CreateDeviceOverview());

            mainView.Content = mainStack;

            // Reads InTrip at click time to choose between a manual start and a manual stop. It
            // then disables the button so a second tap cannot send another start or stop. The
            // button stays disabled until a later UpdateUI call enables it again from the current
            // trip state.
            tripDetection.PubStartStopButton.Clicked += delegate {
                var loc = NorderioCoreLocation.Instance;
                if(!loc.InTrip) {
                    loc.StartTrip(LorroLio.Services.AutoStartReason.Manual);                    
                } else {
                    loc.ManualStopTrip();
                }
                tripDetection.PubStartStopButton.IsEnabled = false;
            };

            // Device.OnPlatform takes iOS, Android and Windows Phone values in that order, so the
            // top padding is 30 on iOS, 10 on Android and 0 on Windows Phone.
            Padding = new Thickness(10, Device.OnPlatform(30, 10, 0), 10, 5);
            Content = mainView;

            //pull initial values
            UpdateUI();

            //do this last
            MessagingCenter.Subscribe<object>(this, "WAKEY_WAKEY", (sender) =>
            {
                // All four subscriptions do the same full refresh. The message name only decides
                // when the refresh happens, not what is updated.
                UpdateUI();
            });

            MessagingCenter.Subscribe<object>(this, "GO_TO_SLEEP", (sender) =>
            {
                UpdateUI();
            });

            MessagingCenter.Subscribe<object>(this, "GPS_UPDATE", (sender) =>
            {
                UpdateUI();
            });

            MessagingCenter.Subscribe<object>(this, "VEHICLE_UPDATE", (sender) =>
            {
                UpdateUI();
            });
        }

        /// <summary>
        /// The GPS_UPDATE message sent here also reaches this page's own subscription, so each
        /// return to the page refreshes the view model and the trip panel.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // request a new status
            MessagingCenter.Send(new object(), "GPS_UPDATE");

            // Any exception from CheckPermissions is swallowed, so a failed check never stops the
            // page from appearing.
            try
            {
                // check if we still have permissions to be running in the background
                // this is used to check after the user has potentially changed these permissions
                NorderioCoreLocation.Instance.CheckPermissions();
            }
            catch (Exception)
            {
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Set the UI elements on this page with the appropriate values
        /// </summary>
        private void UpdateUI()
        {
            // A null database skips both halves, so the trip panel's button is not refreshed
            // either.
            if (_db == null) return;

            // This half runs on whatever thread delivered the message. The assignments run in
            // order, and an exception in any of them skips the ones after it and is swallowed.
            try
            {
                
                this.pageViewModel.LatestTrip = _db.GetLastCompleteTrip();

                //device stats
                this.pageViewModel.DeviceStatsTotalValidTripCount = Settings.DeviceStatsTotalValidTripCount;
                // Numbers are turned into strings here and parsed back by the view model setters
                // in the same culture, so the round trip keeps the format double.Parse expects.
                this.pageViewModel.DeviceStatsTotalValidDistanceKm = Settings.DeviceStatsTotalValidDistanceKm.ToString();
                this.pageViewModel.DeviceStatsTotalValidDurationMinutes = Settings.DeviceStatsTotalValidDurationMinutes.ToString();

                
            }
            catch (Exception)
            {
            }

            // Widget properties are set through the main thread, whichever thread called UpdateUI.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {

                    // Update the trip UI - show and hide starting/ending and 
                    // trip duration and distance.
                    var c = NorderioCoreLocation.Instance;

                    // With no location instance the button is disabled and the distance and
                    // duration labels keep their last text.
                    if (c == null)
                    {
                        tripDetection.PubStartStopButton.IsEnabled = false;
                    }
                    else if (c.InTrip)
                    {                        
                        // During a trip the button is enabled and becomes a red STOP button, and
                        // the labels show the running trip.
                        tripDetection.PubStartStopButton.IsEnabled = true;

                        tripDetection.PubStartStopButton.Text = "STOP";
                        tripDetection.PubStartStopButton.BackgroundColor = Color.Red;

                        // Divides TripOdo by 1000 and formats it with the same helper that formats
                        // the kilometre total.
                        tripDetection.PubDistanceLabel.Text = Settings.GetFormattedDistanceAndUnit(c.TripOdo / 1000);

                        // startedAt is subtracted from UtcNow, so it must hold a UTC time. The hh
                        // specifier shows only the hours component: a trip of 1 hour 2 minutes 3
                        // seconds shows "01:02:03".
                        TimeSpan diff = DateTime.UtcNow - c.startedAt;
                        tripDetection.PubDurationLabel.Text = diff.ToString(@"hh\:mm\:ss");
                    }
                    else
                    {       
                        // When idle the button is a green START, and the labels show fixed zero
                        // placeholders instead of calling the formatter.
                        tripDetection.PubStartStopButton.Text = "START";
                        tripDetection.PubStartStopButton.BackgroundColor = Color.Green;

                        tripDetection.PubStartStopButton.IsEnabled = true;

                        tripDetection.PubDistanceLabel.Text = "0.00" + Settings.GetDistanceUnitPostfix();
                        tripDetection.PubDurationLabel.Text = "00:00:00";
                    }
                }
                catch (Exception)
                {
                }
            });
        }


        /// <summary>
        /// Builds the latest trip card. Each label binds to a property of LatestTrip on the view
        /// model; while LatestTrip is null the path cannot resolve, and the labels get no value
        /// from the binding.
        /// </summary>
        private ContentView LatestTripOverview()
        {
            Label tripDate = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Style = AppStyle.SettingSwitchInstructionStyle,
                TextColor = Color.White
            };

            // BindingContext is set on each label separately rather than on the card, so each
            // label resolves its own "LatestTrip..." path against the view model.
            tripDate.BindingContext = this.pageViewModel;
            tripDate.SetBinding(Label.TextProperty, "LatestTrip.PrettyStartDateAndRejectReason");

            Label tripDistance = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5)
            };

            tripDistance.BindingContext = this.pageViewModel;
            tripDistance.SetBinding(Label.TextProperty, "LatestTrip.PrettyDistance");

            Label tripDuration = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5)
            };

            tripDuration.BindingContext = this.pageViewModel;
            tripDuration.SetBinding(Label.TextProperty, "LatestTrip.PrettyDuration");

            Label tripStatus = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle
            };

            tripStatus.BindingContext = this.pageViewModel;
            tripStatus.SetBinding(Label.TextProperty, "LatestTrip.PrettyStatus");

            Label tripScore = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Style = AppStyle.SettingSwitchInstructionStyle,
                TextColor = Color.White,
                FontSize = AppStyle.PageTitleFontSize
            };

            tripScore.BindingContext = this.pageViewModel;
            tripScore.SetBinding(Label.TextProperty, "LatestTrip.PrettyScore");

            Label StartLocation = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 5, 0, 0)
            };

            StartLocation.BindingContext = this.pageViewModel;
            StartLocation.SetBinding(Label.TextProperty, "LatestTrip.PrettyStartTimeLocation");

            // The larger top margin, 22 against 5 for the start label, pushes the end label toward
            // the lower part of the row, where the end dot image sits.
            Label EndLocation = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 22, 0, 0)
            };

            EndLocation.BindingContext = this.pageViewModel;
            EndLocation.SetBinding(Label.TextProperty, "LatestTrip.PrettyEndTimeLocation");

            StackLayout LocationStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { StartLocation, EndLocation }
            };

            StackLayout tripControls = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { 
                    new Label {
                        Text = "Latest Trip",
                        TextColor = Color.White,

                    }, 
                    tripDate,
                }
            };

            var tripOverviewDoubleClick = new TapGestureRecognizer();
            tripOverviewDoubleClick.Tapped += (s, e) =>
            {
                if (this.pageViewModel.LatestTrip != null)
                {
                }
            };
            tripOverviewDoubleClick.NumberOfTapsRequired = 2;

            tripDate.GestureRecognizers.Add(tripOverviewDoubleClick);

            // A three-by-three grid. Row 0 is the header, with the title and date across columns
            // 0-1 and the score in column 2. Row 1 holds the dot-and-line marker in column 0 and
            // the locations across columns 1-2. Row 2 has distance and duration across all three
            // columns.
            Grid LatestTripOverviewStack = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(0, 5, 0, 0)
            };

            // Fixed heights of 50, 65 and 35 give the card a height of 150 plus the grid's top
            // padding of 5.
            LatestTripOverviewStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            LatestTripOverviewStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(65) });
            LatestTripOverviewStack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

            LatestTripOverviewStack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            LatestTripOverviewStack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            LatestTripOverviewStack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });

            // The background boxes are added before the content; Grid draws later children on top,
            // so the labels and images appear over them.
            BoxView HeaderBackGround = new BoxView { Color = AppStyle.HeaderBackgroundColor };
            LatestTripOverviewStack.Children.Add(HeaderBackGround, 0, 0);
            Grid.SetColumnSpan(HeaderBackGround, 3);

            BoxView FullBackground = new BoxView { Color = Color.White };
            LatestTripOverviewStack.Children.Add(FullBackground, 0, 1);
            Grid.SetColumnSpan(FullBackground, 3);

            BoxView LineBackground = new BoxView { Color = Color.White };
            LatestTripOverviewStack.Children.Add(LineBackground, 0, 2);
            Grid.SetColumnSpan(LineBackground, 3);

            // Images are loaded by file name from the platform's bundled resources.
            var tripStartSource = ImageSource.FromFile("trip_start_dot.png");
            var tripLineSource = ImageSource.FromFile("trip_line.png");
            var tripEndSource = ImageSource.FromFile("trip_end_dot.png");

            // The marker column stacks with no spacing: the start dot's top margin of 5, plus
            // heights of 10, 32 and 10, comes to 57, which fits within the 65-high row.
            Image tripStart = new Image() { Source = tripStartSource, Margin = new Thickness(15, 5, 0, 0), HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center, HeightRequest = 10 };
            Image tripLine = new Image() { Source = tripLineSource, Margin = new Thickness(15, 0, 0, 0), HorizontalOptions = LayoutOptions.CenterAndExpand, HeightRequest = 32 };
            Image tripEnd = new Image() { Source = tripEndSource, Margin = new Thickness(15, 0, 0, 0), HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center, HeightRequest = 10 };

            // Spanning columns 0-1 gives the title and date the 50-wide column plus the star
            // column, leaving the fixed 55-wide column for the score.
            LatestTripOverviewStack.Children.Add(tripControls, 0, 0);
            Grid.SetColumnSpan(tripControls, 2);
            tripControls.Padding = new Thickness(14, 8);

            LatestTripOverviewStack.Children.Add(tripScore, 2, 0);

            LatestTripOverviewStack.Children.Add(new StackLayout() { HorizontalOptions = LayoutOptions.StartAndExpand, Spacing = 0, Children = { tripStart, tripLine, tripEnd } }, 0, 1);

            LatestTripOverviewStack.Children.Add(LocationStack, 1, 1);
            Grid.SetColumnSpan(LocationStack, 2);

            // A separate inner grid puts distance and duration side by side, one in each column,
            // without using the card's uneven column widths.
            Grid distanceDurationStack = new Grid();
            distanceDurationStack.Children.Add(tripDistance, 0, 0);
            distanceDurationStack.Children.Add(tripDuration, 1, 0);

            LatestTripOverviewStack.Children.Add(distanceDurationStack, 0, 2);
            Grid.SetColumnSpan(distanceDurationStack, 3);


            // The header-coloured background shows through the 0.5 padding as a thin border around
            // the whole card.
            return new ContentView
            {
                BackgroundColor = AppStyle.HeaderBackgroundColor,
                Padding = new Thickness(0.5, 0.5, 0.5, 0.5),
                Content = LatestTripOverviewStack
            };
        }


        /// <summary>
        /// Builds the stats card. It has three equal columns, each holding an icon, a fixed caption
        /// and a value bound to the view model. UpdateUI refreshes these values through
        /// PropertyChanged without rebuilding the card.
        /// </summary>
        private ContentView CreateDeviceOverview()
        {

            FontAwesomeIcon TimeIcon = new FontAwesomeIcon
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 45
            };

            Label TimeBottomLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle
            };

            Label TimeMiddleLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchLabelStyle
            };

            TimeIcon.Text = FontAwesomeIcon.Icon.FAClockO;
            TimeBottomLabel.Text = "Time";

            TimeMiddleLabel.BindingContext = this.pageViewModel;
            // Binds to the string property whose getter picks seconds, minutes or hours, so this
            // label shows words rather than a raw number.
            TimeMiddleLabel.SetBinding(Label.TextProperty, "DeviceStatsTotalValidDurationMinutes");

            StackLayout timeStack = new StackLayout()
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {TimeIcon, TimeBottomLabel, TimeMiddleLabel}
            };


            FontAwesomeIcon DistanceIcon = new FontAwesomeIcon
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 45
            };

            Label DistanceBottomLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle
            };

            Label DistanceMiddleLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchLabelStyle
            };

            DistanceIcon.Text = FontAwesomeIcon.Icon.FAArrowsH;
            DistanceBottomLabel.Text = "Distance";

            DistanceMiddleLabel.BindingContext = this.pageViewModel;
            // Shows the distance text with its unit, as formatted by the view model getter.
            DistanceMiddleLabel.SetBinding(Label.TextProperty, "DeviceStatsTotalValidDistanceKm");

            StackLayout distanceStack = new StackLayout()
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { DistanceIcon, DistanceBottomLabel, DistanceMiddleLabel }
            };


            FontAwesomeIcon TripCountIcon = new FontAwesomeIcon
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 45
            };

            Label TripCountBottomLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle
            };

            Label TripCountMiddleLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchLabelStyle
            };

            TripCountIcon.Text = FontAwesomeIcon.Icon.FAMapMarker;
            TripCountBottomLabel.Text = "Trips";

            TripCountMiddleLabel.BindingContext = this.pageViewModel;
            // The int property is bound to Label.Text, and the binding converts the number to
            // text.
            TripCountMiddleLabel.SetBinding(Label.TextProperty, "DeviceStatsTotalValidTripCount");

            StackLayout tripCountStack = new StackLayout()
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { TripCountIcon, TripCountBottomLabel, TripCountMiddleLabel }
            };


            Grid BackgroundBorder = new Grid();

            BackgroundBorder.Padding = new Thickness(0, 5, 0, 0);
            BackgroundBorder.RowSpacing = 0;
            BackgroundBorder.ColumnSpacing = 0;

            // A 30-high header row for the title and a 100-high row for the three stat columns.
            BackgroundBorder.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            BackgroundBorder.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100) });

            // Three star columns of weight 1 share the width equally, a third each.
            BackgroundBorder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BackgroundBorder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            BackgroundBorder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            BoxView HeaderBackGround = new BoxView { Color = AppStyle.HeaderBackgroundColor };
            BackgroundBorder.Children.Add(HeaderBackGround, 0, 0);
            Grid.SetColumnSpan(HeaderBackGround, 3);

            BoxView FullBackground = new BoxView { Color = Color.White };
            BackgroundBorder.Children.Add(FullBackground, 0, 1);
            Grid.SetColumnSpan(FullBackground, 3);


            StackLayout statsLabel = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = {
                    new Label {
                        Text = "Your Stats",
                        TextColor = Color.White,
                        Margin=new Thickness(0,0,0,0)

                    }
             }
            };
            // The title spans the first two columns.
            BackgroundBorder.Children.Add(statsLabel, 0, 0);
            Grid.SetColumnSpan(statsLabel, 2);
            statsLabel.Padding = new Thickness(14, 8);


            // From left to right, the columns are distance, time and trips, each stack named for
            // what it shows.
            BackgroundBorder.Children.Add(distanceStack, 0, 1);
            BackgroundBorder.Children.Add(timeStack, 1, 1);
            BackgroundBorder.Children.Add(tripCountStack, 2, 1);

            // Wrapped the same way as the latest trip card, giving the same thin header-coloured
            // border.
            return new ContentView
            {
                BackgroundColor = AppStyle.HeaderBackgroundColor,
                Padding = new Thickness(0.5, 0.5, 0.5, 0.5),
                Content = BackgroundBorder
            };
        }
    }

}
