/*
 * Shows one trip: a summary header, a web view with its score and points, and buttons to mark the
 * trip as driver or passenger and to choose its travel mode. The constructor stores the trip and
 * starts LoadContent on a background task. LoadContent waits for the trip's key and then builds
 * the page on the main thread. If the key is null or empty, the page shows only the header and an
 * error label. Button taps go through UpdateTripTypeAndMode, which saves changed values to the
 * tracking database, clears Uploaded and refreshes which buttons are highlighted.
 */
using System;
using Xamarin.Forms;
using LorroLio.DataAccess;
using LorroLio.UI.Components;
using System.Threading.Tasks;

namespace LorroLio.UI
{
    class TripDetailPage : ContentPage
    {

        bool _IsWorking = true;

        /// <summary>
        /// This is the trip being shown and edited. Its Type, Mode and Uploaded values are changed
        /// in place and saved by the button handlers.
        /// </summary>
        TripOverview _trip = null;
        internal TripDetailPage(TripOverview trip)
        {
            Style = AppStyle.NavigationPageStyle;
            _trip = trip;

            // Runs LoadContent on a thread-pool thread so the constructor returns without waiting
            // for the key lookup. Task.Delay(0) completes immediately.
            Task.Run(async () =>{
                await Task.Delay(0);
                LoadContent();
            });

            // Device.OnPlatform gives 0 for every platform here, so the top padding is zero
            // everywhere.
            Padding = new Thickness(0, Device.OnPlatform(0, 0, 0), 0, 0);

        }

        void LoadContent()
        {
            // .Result blocks the calling thread until the lookup finishes. When LoadContent is
            // started from the constructor, that thread is the background task, not the UI thread.
            string magicKey = DataAccess.TripManagement.GetTripMagicKey(_trip).Result;
            // Views must be created and attached on the main thread, so all page building happens
            // inside this callback.
            Device.BeginInvokeOnMainThread(() =>{
                
                // A null or empty key means no score URL can be built. The page then falls back to
                // the header plus an error message, without the web view or the trip buttons.
                if (string.IsNullOrEmpty(magicKey))
                {
                    Label messageLabel = new Label { Text = "Error Loading Data" };


                    StackLayout _mainLayout = new StackLayout();
                    _mainLayout.Children.Add(OverviewSection());
                    _mainLayout.Children.Add(messageLabel);

                    this.Content = _mainLayout;
                }
                else
                {
                    StackLayout _mainLayout = new StackLayout();
                    // The request path ends with the trip's key and is passed through
                    // Settings.ServerUrl before being used as the web view's source.
                    WebView webView = new WebView
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Source = LorroLio.Helpers.Settings.ServerUrl("https://portal.trips.example/MobileApi/GetTripScoreAndPoints/" + magicKey),
                        BackgroundColor = Color.Red
                    };

                    Label messageLabel = new Label { Text = "Loading....", HorizontalOptions = LayoutOptions.CenterAndExpand };

                    var activityIndicator = new ActivityIndicator { IsRunning = true };
                    StackLayout loadingLayout = new StackLayout { Children = { activityIndicator, messageLabel }, HorizontalOptions = LayoutOptions.CenterAndExpand };

                    // The spinner and "Loading...." label stay visible until the web view finishes
                    // navigating.
                    loadingLayout.IsVisible = true;

                    // Navigated is raised when navigation ends, whatever its result, so the
                    // loading block is hidden even when the page fails to load.
                    webView.Navigated += (s, e) =>
                    {

                        activityIndicator.IsRunning = false;
                        loadingLayout.IsVisible = false;
                    };


                    // Children stack top to bottom: header, loading block, web view, then the
                    // driver/passenger and mode grid.
                    StackLayout box = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
                    box.Children.Add(OverviewSection());
                    box.Children.Add(loadingLayout);
                    box.Children.Add(webView);
                    box.Children.Add(DriverPassengerSection());

                    this.Content = box;
                }
            });
        }

        /// <summary>
        /// Builds a tappable tile with an image above a text label. The tap handler receives this
        /// stack layout as sender. DriverPassengerClickHandler relies on the label being child
        /// index 1.
        /// </summary>
        StackLayout TransportButton(string imageSource, string labelText, EventHandler clickHandler)
        {
            Image transportImage = new Image
            {
                
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Source = ImageSource.FromFile("icon.png"),
                HeightRequest = 30
            };

            Label transportTypeLabel = new Label
            {
                Text = labelText,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                Style = AppStyle.SettingSwitchLabelStyle
            };

            StackLayout layout = new StackLayout
            {
                Padding = 0,
                Margin = 0,
                Children = { transportImage,transportTypeLabel }            
            };


            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += clickHandler;
            layout.GestureRecognizers.Add(tapGestureRecognizer);

            return layout;
        }

        /// <summary>
        /// Works only on tiles shaped like TransportButton's: it casts the sender to StackLayout
        /// and its second child to Label. Text exactly "Driver" sets Driver, and any other text
        /// sets Passenger. It saves even when the type is unchanged, and it does not refresh the
        /// button highlights.
        /// </summary>
        void DriverPassengerClickHandler(object sender,EventArgs e)
        {
            StackLayout layout = (StackLayout)sender;
            Label label = (Label)layout.Children[1];

            if (label.Text == "Driver")
            {
                _trip.Type = TripOverview.TripType.Driver;
            }
            else {
                _trip.Type = TripOverview.TripType.Passenger;
            }

            // Marks the edited trip as not uploaded.
            _trip.Uploaded = false;

            var db = Services.TrackingDatabase.Instance;
            // Writes the edited trip row through the static database field.
            Services.TrackingDatabase.database.Update(_trip);
        }

        /// <summary>
        /// Saves only when the type or mode actually differs, so tapping the button that is already
        /// active writes nothing. The highlights are refreshed on every call. Example: for a trip
        /// set to Driver/Car, tapping Bike passes (Driver, Bike). The mode differs, so the trip is
        /// saved with Uploaded false. Then Driver is made active, Passenger inactive, all four mode
        /// buttons are cleared, and Bike is made active.
        /// </summary>
        void UpdateTripTypeAndMode(TripOverview.TripType type,TripOverview.TripMode mode)
        {
            
            
            if(type != _trip.Type || mode != _trip.Mode)
            {
                _trip.Type = type;
                _trip.Mode = mode;
                _trip.Uploaded = false;

                var db = Services.TrackingDatabase.Instance;
                Services.TrackingDatabase.database.Update(_trip);
            }


            // Any type other than Driver highlights Passenger.
            if (_trip.Type == TripOverview.TripType.Driver)
            {
                driverLayout.MakeActive();
                passengerLayout.MakeInactive();
            }else{
                driverLayout.MakeInactive();
                passengerLayout.MakeActive();
            }

            // All mode buttons are cleared first so at most one ends up active. A mode outside the
            // four cases leaves none highlighted.
            car.MakeInactive();
            bike.MakeInactive();
            motorbike.MakeInactive();
            publicTransport.MakeInactive();

            switch(_trip.Mode){
                case TripOverview.TripMode.Car:
                    car.MakeActive();
                    break;
                case TripOverview.TripMode.Bike:
                    bike.MakeActive();
                    break;
                case TripOverview.TripMode.Motorbike:
                    motorbike.MakeActive();
                    break;
                case TripOverview.TripMode.PublicTransport:
                    publicTransport.MakeActive();
                    break;
            }
        }

        /// <summary>
        /// These fields are assigned in DriverPassengerSection and read by UpdateTripTypeAndMode.
        /// The grid must therefore be built before any highlight update runs.
        /// </summary>
        TripTypeButton driverLayout;
        TripTypeButton passengerLayout;
        TripTypeButton car;
        TripTypeButton bike;
        TripTypeButton motorbike;
        TripTypeButton publicTransport;
        /// <summary>
        /// Each button passes the trip's current value for the half it does not change. A type
        /// button keeps the mode, and a mode button keeps the type.
        /// </summary>
        Layout DriverPassengerSection()
        {
            driverLayout = new TripTypeButton("Driver",FontAwesomeIcon.Icon.FAUser);
            driverLayout.Clicked += (sender,e) =>{
                UpdateTripTypeAndMode(TripOverview.TripType.Driver,_trip.Mode);
            };

            passengerLayout = new TripTypeButton("Passenger",FontAwesomeIcon.Icon.FAUsers);
            passengerLayout.Clicked += (sender, e) => {
                UpdateTripTypeAndMode(TripOverview.TripType.Passenger, _trip.Mode);
            };

            car = new TripTypeButton("Car", FontAwesomeIcon.Icon.FACar);
            car.Clicked += (sender, e) => {
                UpdateTripTypeAndMode(_trip.Type, TripOverview.TripMode.Car);
            };

            bike = new TripTypeButton("Bike", FontAwesomeIcon.Icon.FABicycle);
            bike.Clicked += (sender, e) => {
                UpdateTripTypeAndMode(_trip.Type, TripOverview.TripMode.Bike);
            };

            motorbike = new TripTypeButton("Motorbike", FontAwesomeIcon.Icon.FAMotorbike);
            motorbike.Clicked += (sender, e) => {
                UpdateTripTypeAndMode(_trip.Type, TripOverview.TripMode.Motorbike);
            };

            publicTransport = new TripTypeButton("Public Transport", FontAwesomeIcon.Icon.FATrain);
            publicTransport.Clicked += (sender, e) => {
                UpdateTripTypeAndMode(_trip.Type, TripOverview.TripMode.PublicTransport);
            };

            // Runs after all six buttons exist so the first highlight matches the stored trip.
            // Since the values equal the trip's, nothing is saved.
            UpdateTripTypeAndMode(_trip.Type, _trip.Mode);

            // The grid has two 60-unit rows and four equal star columns. Driver and Passenger each
            // span two columns in row 0. The four mode buttons take one column each in row 1.
            Grid _buttonStackLayout = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(0, 0, 0, 0)
            };

            _buttonStackLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });
            _buttonStackLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });

            _buttonStackLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _buttonStackLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _buttonStackLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _buttonStackLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The grey boxes fill each row across all four columns as backgrounds. They are added
            // before the buttons so the buttons draw on top of them.
            BoxView topBorder = new BoxView
            {
                Color = Color.FromHex("888888")                
            };
            _buttonStackLayout.Children.Add(topBorder,0,0);
            Grid.SetColumnSpan(topBorder,4);

            BoxView bottomBorder = new BoxView
            {
                Color = Color.FromHex("888888")
            };
            _buttonStackLayout.Children.Add(bottomBorder, 0, 1);
            Grid.SetColumnSpan(bottomBorder, 4);


            _buttonStackLayout.Children.Add(driverLayout,0 , 0);
            _buttonStackLayout.Children.Add(passengerLayout, 2, 0);

            Grid.SetColumnSpan(driverLayout, 2);
            Grid.SetColumnSpan(passengerLayout, 2);


            _buttonStackLayout.Children.Add(car,0, 1);
            _buttonStackLayout.Children.Add(motorbike, 1, 1);
            _buttonStackLayout.Children.Add(bike, 2, 1);
            _buttonStackLayout.Children.Add(publicTransport, 3, 1);

            return _buttonStackLayout;
        }

        /// <summary>
        /// These labels are recreated each time OverviewSection runs and are filled from the trip
        /// at its end.
        /// </summary>
        Label labelDate;
        Label labelDistance;
        Label labelDuration;

        Label labelTitle;

        Label labelStartTimeLocation;
        Label labelTripScore;
        Label labelEndTimeLocation;


        /// <summary>
        /// Builds the header grid. Row 0 (43 units) has the header colour, with the date, distance
        /// and duration on the left across two columns and the score in the 55-unit right column.
        /// Row 1 (47 units) is white, with the start, line and end marker images in the 50-unit
        /// left column beside the start and end time and location text. Row 2 is a 5-unit strip
        /// with no content.
        /// </summary>
        Layout OverviewSection()
        {

            labelDate = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                Style = AppStyle.SettingSwitchInstructionStyle,
                TextColor = Color.White,
                Margin = new Thickness(5, 0, 0, 0)

            };

            labelDistance = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5)
            };

            labelDuration = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5)
            };

            labelTitle = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
            };

            labelTripScore = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Style = AppStyle.SettingSwitchInstructionStyle,
                TextColor = Color.White,
                FontSize = AppStyle.PageTitleFontSize,
            };

            labelStartTimeLocation = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 5, 0, 0)
            };

            labelEndTimeLocation = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 5, 0, 0)
            };

            StackLayout tripLocationsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { labelStartTimeLocation, labelEndTimeLocation }
            };

            // The grid has no column definitions, so the children are placed by index alone:
            // distance in column 0 and duration in column 1.
            Grid _durationDistanceLayout = new Grid();

            _durationDistanceLayout.Children.Add(labelDistance, 0, 0);
            _durationDistanceLayout.Children.Add(labelDuration, 1, 0);

            StackLayout _leftHeaderLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(5, 5, 0, 0),
                Children = { labelDate, _durationDistanceLayout }
            };

            Grid tripOverviewLayout = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(0, 0, 0, 0)
            };

            tripOverviewLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(43, GridUnitType.Absolute) });
            tripOverviewLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(47, GridUnitType.Absolute) });
            tripOverviewLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Absolute) });

            tripOverviewLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Absolute) });
            tripOverviewLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tripOverviewLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55, GridUnitType.Absolute) });

            BoxView _topBorder = new BoxView
            {
                Color = LorroLio.UI.AppStyle.HeaderBackgroundColor
            };
            // The background boxes are added before the content in the same cells so the content
            // draws over them.
            tripOverviewLayout.Children.Add(_topBorder, 0, 0);
            Grid.SetColumnSpan(_topBorder, 3);


            BoxView _bottomBorder = new BoxView
            {
                Color = Color.White
            };
            tripOverviewLayout.Children.Add(_bottomBorder, 0, 1);
            Grid.SetColumnSpan(_bottomBorder, 3);

            // The left header spans the 50-unit and star columns, leaving the right column free
            // for the score.
            tripOverviewLayout.Children.Add(_leftHeaderLayout, 0, 0);
            Grid.SetColumnSpan(_leftHeaderLayout, 2);

            tripOverviewLayout.Children.Add(labelTripScore, 2, 0);


            ImageSource _startImageSource = ImageSource.FromFile("trip_start_dot.png");
            ImageSource _lineImageSource = ImageSource.FromFile("trip_line.png");
            ImageSource _endImageSource = ImageSource.FromFile("trip_end_dot.png");


            Image _startMarker = new Image
            {
                Source = _startImageSource,
                Margin = new Thickness(15, 5, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 10
            };

            Image _lineMarker = new Image
            {
                Source = _lineImageSource,
                Margin = new Thickness(15, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = 15
            };

            Image _endMarker = new Image
            {
                Source = _endImageSource,
                Margin = new Thickness(15, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 10
            };


            // Three images stack with no spacing to draw a start dot, a connecting line and an end
            // dot. They line up with the two location labels to the right.
            tripOverviewLayout.Children.Add(new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 0,
                Children = { _startMarker, _lineMarker, _endMarker }
            }, 0, 1);

            tripOverviewLayout.Children.Add(tripLocationsLayout, 1, 1);
            Grid.SetColumnSpan(tripLocationsLayout,2);



            //Trip Overview Layout
            TripOverview trip = _trip;

            // The text comes from the trip's formatted properties and is assigned once, not bound.
            // Later changes to the trip do not update these labels until OverviewSection runs
            // again.
            labelDate.Text = trip.PrettyStartDateAndRejectReason;
            labelDistance.Text = trip.PrettyDistance;
            labelDuration.Text = trip.PrettyDuration;
            labelTitle.Text = trip.PrettyStatus;
            labelStartTimeLocation.Text = trip.PrettyStartTimeLocation;
            labelTripScore.Text = trip.PrettyScore;
            labelEndTimeLocation.Text = trip.PrettyEndTimeLocation;

            return tripOverviewLayout;
        }


    }
}
