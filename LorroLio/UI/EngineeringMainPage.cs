/*
 * Builds the app's home screen in code and keeps it in step with trip tracking. The constructor
 * assembles a seven-row grid: four menu buttons that push other pages, a two-page carousel with
 * dot indicators, labels for the running trip's distance and duration, and a start/stop button.
 * The carousel pages show the latest completed trip and the stored totals. Those pages bind to the
 * nested MainPageViewModel, while UpdateUI writes the live labels and the button directly.
 * UpdateUI runs once at construction and again on each WAKEY_WAKEY, GO_TO_SLEEP or GPS_UPDATE
 * message, reloading the view-model and then reading the location singleton's trip state.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using LorroLio.UI.Components;
using Serilog;
using LorroLio.DataAccess;
using System.ComponentModel;

namespace LorroLio.UI
{
    /// <summary>
    /// Home page holding two separate binding sources: pageViewModel feeds the labels inside the
    /// carousel pages, and viewModel drives which carousel page is shown.
    /// </summary>
    public class EngineeringMainPage : ContentPage
    {
        /// <summary>
        /// These four controls are kept as fields because UpdateUI rewrites them on every refresh,
        /// outside the binding system.
        /// </summary>
        Button startStopButton;
        Label tripOdo;
        Label tripDuration;
        Label externalLabel;

        /// <summary>
        /// Binding context for every trip and stats label built by LatestTripOverview and
        /// CreateDeviceOverview. It must exist before those builders run, because each of them
        /// assigns it to its labels.
        /// </summary>
        MainPageViewModel pageViewModel;
        /// <summary>
        /// Source for the carousel's Pages and CurrentPage bindings, set as the BindingContext of
        /// the RelativeLayout that hosts the carousel and its dots.
        /// </summary>
        SwitcherPageViewModel viewModel;

        // Constructor
        //
        public EngineeringMainPage()
        {
            Style = AppStyle.NavigationPageStyle;

            // Created before the page list below because the two builder calls inside that list
            // bind their labels to this instance.
            pageViewModel = new MainPageViewModel();

            NavigationPage.SetHasNavigationBar(this, false);
            Title = "LorraNia";

            // Carousel pages in display order: index 0 is the latest trip card and index 1 is the
            // stats card.
            var pageItems = new List<HomeViewModel>
            {
                new HomeViewModel
                {
                    View = LatestTripOverview()
                },

                new HomeViewModel
                {
                    View = CreateDeviceOverview()
                },

            };
            viewModel = new SwitcherPageViewModel(pageItems);

            // The carousel and the dots bind to viewModel by path only. They pick up that context
            // when they are added to the RelativeLayout, which receives it just below.
            var carousel = CreatePagesCarousel();
            var indicatorContainer = CreatePagerIndicatorContainer();

            var relative = new RelativeLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            relative.BindingContext = viewModel;

            // The carousel fills the whole RelativeLayout: origin 0,0 and the parent's full width
            // and height.
            relative.Children.Add(carousel,
             Constraint.Constant(0),
                Constraint.Constant(0),
                Constraint.RelativeToParent(parent => { return parent.Width; }),
                Constraint.RelativeToParent(parent => { return parent.Height; }));

            // The dot strip is 18 units tall, full width, and its Y is the carousel's height. It
            // therefore starts exactly at the carousel's bottom edge, and the subtraction of 0
            // leaves room to shift it up.
            relative.Children.Add(indicatorContainer,
                    Constraint.Constant(0),
                    Constraint.RelativeToView(carousel, (parent, sibling) => { return sibling.Height - 0; }),
                    Constraint.RelativeToParent(parent => { return parent.Width; }),
                    Constraint.Constant(18));

            // Placeholder texts only. UpdateUI replaces both on its first run, using the unit
            // postfix from settings when no trip is running.
            tripOdo = new Label()
            {
                Text = "0.00 KM",
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Style = AppStyle.SettingSwitchLabelStyle,
                Margin = new Thickness(0, 10, 0, 0)
            };

            tripDuration = new Label()
            {
                Text = "00:00:00",
                HorizontalTextAlignment = TextAlignment.End,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Style = AppStyle.SettingSwitchLabelStyle,
                Margin = new Thickness(0, 10, 0, 0)
            };

            // Filled by UpdateUI with the last accelerometer reading from the location singleton,
            // under the "Tmp for Debug" step.
            externalLabel = new Label()
            {
                Text = "Not Connected",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.End,
                TextColor = Color.Black,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // Its text, colour and enabled state all change later in UpdateUI: START in green when
            // idle, STOP in red during a trip.
            startStopButton = new Button()
            {
                Text ="START",
                Style = AppStyle.PrimaryButton,
                VerticalOptions = LayoutOptions.End
            };
            // The handler disables the button, and only UpdateUI turns it back on. A tap therefore
            // leaves the button greyed until one of the three subscribed messages arrives.
            startStopButton.Clicked += OnStartClick;

            MainMenuButton tripListButton;
            tripListButton = new MainMenuButton("Trips", FontAwesomeIcon.Icon.FAList);
            tripListButton.Clicked += OnTripsClick;

            MainMenuButton achievementsListButton;
            achievementsListButton = new MainMenuButton("Achievements", FontAwesomeIcon.Icon.FATrophy);
            achievementsListButton.Clicked += OnAchievementsClick;

            MainMenuButton settingsButton;
            settingsButton = new MainMenuButton("Settings", FontAwesomeIcon.Icon.FACog);
            settingsButton.Clicked += OnSettingsClick;

            MainMenuButton sendFeedbackButton;
            sendFeedbackButton = new MainMenuButton("Feedback", FontAwesomeIcon.Icon.FAMicrophone);
            sendFeedbackButton.Clicked += OnFeedbackClick;

            // Top padding differs by platform through Device.OnPlatform(iOS, Android, WinPhone):
            // 20 on iOS, 10 on Android, 0 on Windows Phone.
            Padding = new Thickness(10, Device.OnPlatform(20, 10, 0), 10, 5);

            Grid pageGrid = new Grid
            {
                RowSpacing = 1,
                ColumnSpacing = 1
            };

            // Star heights add up to 10.2, and each row takes its share of the remaining height.
            // The carousel row (3.8) gets about 37% and the start button row (1.5) about 15%. The
            // two 0.2 rows are left empty as gaps.
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.2, GridUnitType.Star) });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3.8, GridUnitType.Star) });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.2, GridUnitType.Star) });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.5, GridUnitType.Star) });
            pageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.5, GridUnitType.Star) });

            pageGrid.ColumnDefinitions.Add(new ColumnDefinition());
            pageGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // Layout by row: rows 0 and 1 hold the 2×2 menu buttons, row 3 holds the carousel
            // spanning both columns, row 5 holds distance on the left and duration on the right,
            // and row 6 holds the full-width start/stop button.
            pageGrid.Children.Add(relative, 0, 3);
            Grid.SetColumnSpan(relative, 2);
            pageGrid.Children.Add(startStopButton, 0, 6);
            Grid.SetColumnSpan(startStopButton, 2);

            pageGrid.Children.Add(tripOdo, 0, 5);
            pageGrid.Children.Add(tripDuration, 1, 5);

            pageGrid.Children.Add(tripListButton, 0, 0);
            pageGrid.Children.Add(achievementsListButton, 1, 0);
            pageGrid.Children.Add(sendFeedbackButton, 0, 1);
            pageGrid.Children.Add(settingsButton, 1, 1);

            Content = pageGrid;

            // First refresh, so the button, live labels and view-model have real values before any
            // message arrives.
            UpdateUI();

            // All three messages trigger the same full refresh. The payload sender is ignored, and
            // subscribing with object matches senders of any type.
            MessagingCenter.Subscribe<object>(this, "WAKEY_WAKEY", (sender) =>
            {
                this.UpdateUI();
            });

            MessagingCenter.Subscribe<object>(this, "GO_TO_SLEEP", (sender) =>
            {
                this.UpdateUI();
            });

            MessagingCenter.Subscribe<object>(this, "GPS_UPDATE", (sender) =>
            {
                this.UpdateUI();
            });

        }

        // Lifecycle
        //
        protected override void OnAppearing()
        {
            // Neither lifecycle override refreshes anything. Returning to this page does not
            // update it by itself; only the constructor call and the subscribed messages do.
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Static, so it is read from TrackingDatabase.Instance once, when the class is first used,
        /// and shared by every instance of this page.
        /// </summary>
        private static Services.TrackingDatabase _db = Services.TrackingDatabase.Instance;

        /// <summary>
        /// Builds the latest-trip card. It has a header band with the icon, title and date, and a
        /// score on the right. A middle band pairs a start-dot/line/end-dot graphic with the start
        /// and end labels. A footer band shows distance and duration side by side.
        /// </summary>
        private Layout LatestTripOverview()
        {
            var latestDateLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Style = AppStyle.SettingSwitchInstructionStyle,
                TextColor = Color.White,
            };
            latestDateLabel.BindingContext = pageViewModel;
            // Each path goes through LatestTrip, so these labels refresh when the view-model
            // raises PropertyChanged for LatestTrip, i.e. when UpdateUI assigns a different trip
            // object.
            latestDateLabel.SetBinding(Label.TextProperty, "LatestTrip.PrettyStartDateAndRejectReason");

            var latestDistanceLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5),
            };
            latestDistanceLabel.BindingContext = pageViewModel;
            latestDistanceLabel.SetBinding(Label.TextProperty, "LatestTrip.PrettyDistance");

            var latestDurationLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5),
            };
            latestDurationLabel.BindingContext = pageViewModel;
            latestDurationLabel.SetBinding(Label.TextProperty, "LatestTrip.PrettyDuration");

            var latestStatusLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
            };
            latestStatusLabel.BindingContext = pageViewModel;
            latestStatusLabel.SetBinding(Label.TextProperty, "LatestTrip.PrettyStatus");

            var latestScoreLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Style = AppStyle.SettingSwitchInstructionStyle,
                TextColor = Color.White,
                FontSize = AppStyle.PageTitleFontSize,
            };
            latestScoreLabel.BindingContext = pageViewModel;
            latestScoreLabel.SetBinding(Label.TextProperty, "LatestTrip.PrettyScore");

            var startTimeLoc = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 5, 0, 0),
            };
            startTimeLoc.BindingContext = pageViewModel;
            startTimeLoc.SetBinding(Label.TextProperty, "LatestTrip.PrettyStartTimeLocation");

            var endTimeLoc = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 22, 0, 0),
            };

            endTimeLoc.BindingContext = pageViewModel;
            endTimeLoc.SetBinding(Label.TextProperty, "LatestTrip.PrettyEndTimeLocation");

            var tripTimesStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { startTimeLoc, endTimeLoc }
            };

            // Only an alias: the same StackLayout as tripTimesStack, placed under a second name.
            var latestTripStatsStack = tripTimesStack;

            var labelStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = {
                    new Label
                    {
                        Text="Latest Trip",
                        TextColor=Color.White,
                        Margin = new Thickness(0, 3, 0, 0),
                    },
                    latestDateLabel,
                }
            };

            // The trip detail page opens only on a double tap of the date label. Nothing opens
            // while no completed trip has been loaded, because the handler checks LatestTrip for
            // null.
            var tapGestureRecognizer = new TapGestureRecognizer();

            tapGestureRecognizer.Tapped += (s, e) => {
                if (pageViewModel.LatestTrip != null)
                {
                    var detailPage = new TripDetailPage(pageViewModel.LatestTrip);
                    // The trip object is read when the tap happens, not when the card was built,
                    // so it always opens the most recently loaded trip.
                    Navigation.PushAsync(detailPage);
                }
            };
            tapGestureRecognizer.NumberOfTapsRequired = 2;

            // Add the TapGestureRecognizer to the target view.
            latestDateLabel.GestureRecognizers.Add(tapGestureRecognizer);

            // Rows 50, 65 and 35 units high. Columns are a fixed 50 for the icon or graphic, the
            // remaining width for text, and a fixed 55 for the score.
            var tripGridLayout = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(0, 5, 0, 0),
            };

            tripGridLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            tripGridLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(65) });
            tripGridLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });

            tripGridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            tripGridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tripGridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55) });

            // Each colour band is a BoxView filling one row across all three columns. It is added
            // before that row's content so it draws behind it.
            var darkGreenSeperator = new BoxView
            {
                Color = Color.FromHex("4F6A73"),
            };
            tripGridLayout.Children.Add(darkGreenSeperator, 0, 0);
            Grid.SetColumnSpan(darkGreenSeperator, 3);

            var lightGreenSeperator = new BoxView
            {
                Color = Color.FromHex("849BA3"),
            };
            tripGridLayout.Children.Add(lightGreenSeperator, 0, 1);
            Grid.SetColumnSpan(lightGreenSeperator, 3);

            var footerLine = new BoxView
            {
                Color = Color.FromHex("849BA3"),
            };
            tripGridLayout.Children.Add(footerLine, 0, 2);
            Grid.SetColumnSpan(footerLine, 3);

            // Image files are looked up by name in each platform's resources.
            ImageSource tripStartDot = ImageSource.FromFile("trip_start_dot.png");
            ImageSource tripLine = ImageSource.FromFile("trip_line.png");
            ImageSource tripEndDot = ImageSource.FromFile("trip_end_dot.png");
            ImageSource iconLogo = ImageSource.FromFile("icon_trip.png");

            var tripStartDotImage = new Image
            {
                Source = tripStartDot,
                Margin = new Thickness(15, 5, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 10
            };

            var tripLineImage = new Image
            {
                Source = tripLine,
                Margin = new Thickness(15, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                HeightRequest = 32
            };

            var tripEndDotImage = new Image
            {
                Source = tripEndDot,
                Margin = new Thickness(15, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 10
            };

            var logoImage = new Image
            {
                Source = iconLogo,
                Margin = new Thickness(3, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit
            };

            // Logo, title stack and score share row 0 with the dark band, one per column.
            tripGridLayout.Children.Add(logoImage, 0, 0);

            tripGridLayout.Children.Add(labelStack, 1, 0);
            tripGridLayout.Children.Add(latestScoreLabel, 2, 0);

            // The dot, line and dot images stack with no spacing. Their heights (10, 32, 10) make
            // a 52-unit marker that fits the 65-unit middle row, so the start and end labels line
            // up beside it.
            tripGridLayout.Children.Add(new StackLayout{
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 0,
                Children = {
                    tripStartDotImage,
                    tripLineImage,
                    tripEndDotImage
                }
            }, 0, 1);

            // The start and end labels span the text and score columns, so longer location text
            // can use the full width right of the marker.
            tripGridLayout.Children.Add(latestTripStatsStack, 1, 1);
            Grid.SetColumnSpan(latestTripStatsStack, 2);

            // This inner Grid has no explicit definitions. Placing children at columns 0 and 1
            // creates two equal columns, which split distance and duration across the footer.
            var latestTripStatsStack2 = new Grid();
            latestTripStatsStack2.Children.Add(latestDistanceLabel, 0, 0);
            latestTripStatsStack2.Children.Add(latestDurationLabel, 1, 0);
            tripGridLayout.Children.Add(latestTripStatsStack2, 0, 2);
            Grid.SetColumnSpan(latestTripStatsStack2, 3);

            return tripGridLayout;
        }



        /// <summary>
        /// Builds the stats card: a header band with icon and "Your Stats", above three equal
        /// columns that each show an icon, a caption and a value bound to pageViewModel.
        /// </summary>
        private Layout CreateDeviceOverview()
        {

            // Each icon is created empty and given its glyph after its caption and value labels
            // are set up.
            var validTripTimeIcon = new FontAwesomeIcon(null)
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 45
            };

            var validTripTimeLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
            };

            var validTripTimeValue = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchLabelStyle,
            };

            validTripTimeIcon.Text = FontAwesomeIcon.Icon.FAClockO;
            validTripTimeLabel.Text = "Time";
            validTripTimeValue.BindingContext = pageViewModel;
            // Bound to the string property whose getter turns the stored minutes into text such as
            // "2 Hours 30 Minutes".
            validTripTimeValue.SetBinding(Label.TextProperty, "DeviceStatsTotalValidDurationMinutes");

            var validTripTimeStack = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                        {
                            validTripTimeIcon,
                            validTripTimeLabel,
                            validTripTimeValue
                        }
            };


            var validTripDistanceIcon = new FontAwesomeIcon(null)
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 45
            };

            var validTripDistanceLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
            };

            var validTripDistanceValue = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchLabelStyle,
            };

            validTripDistanceIcon.Text = FontAwesomeIcon.Icon.FAArrowsH;
            validTripDistanceLabel.Text = "Distance";
            validTripDistanceValue.BindingContext = pageViewModel;
            // The displayed string comes from the view-model getter, which formats the stored
            // number with the distance unit from settings.
            validTripDistanceValue.SetBinding(Label.TextProperty, "DeviceStatsTotalValidDistanceKm");

            var validTripDistanceStack = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                        {
                            validTripDistanceIcon,
                            validTripDistanceLabel,
                            validTripDistanceValue
                        }
            };

            var totalTripsIcon = new FontAwesomeIcon(null)
            {
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 45
            };

            var totalTripsLabel = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
            };

            var totalTripsValue = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchLabelStyle,
            };

            totalTripsIcon.Text = FontAwesomeIcon.Icon.FAMapMarker;
            totalTripsLabel.Text = "Trips";
            totalTripsValue.BindingContext = pageViewModel;
            // Bound to an int property, so the label shows the trip count converted to text.
            totalTripsValue.SetBinding(Label.TextProperty, "DeviceStatsTotalValidTripCount");

            var totalTripsStack = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                        {
                            totalTripsIcon,
                            totalTripsLabel,
                            totalTripsValue
                        }
            };

            var tripGridLayout = new Grid()
            {
                Padding = new Thickness(0, 5, 0, 0),
            };

            tripGridLayout.RowSpacing = 0;
            tripGridLayout.ColumnSpacing = 0;

            // Header row of 50 units and stat row of 100 units, with three equal star columns.
            tripGridLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
            tripGridLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100) });

            tripGridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tripGridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tripGridLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var darkGreenSeperator = new BoxView
            {
                Color = Color.FromHex("4F7354"),
            };
            tripGridLayout.Children.Add(darkGreenSeperator, 0, 0);
            Grid.SetColumnSpan(darkGreenSeperator, 3);

            var lightGreenSeperator = new BoxView
            {
                Color = Color.FromHex("84a388"),
            };
            tripGridLayout.Children.Add(lightGreenSeperator, 0, 1);
            Grid.SetColumnSpan(lightGreenSeperator, 3);


            var statsLabelStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = {
                    new Label {
                        Text = "Your Stats",
                        TextColor = Color.White,
                        Margin = new Thickness(0, 3, 0, 0),
                    }
                }
            };

            ImageSource iconLogo = ImageSource.FromFile("icon_stats.png");

            var logoImage = new Image
            {
                Source = iconLogo,
                Margin = new Thickness(3, 0, 0, 0),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit
            };

            tripGridLayout.Children.Add(logoImage, 0, 0);

            // The title spans columns 1 and 2 so it is not squeezed into one third of the width.
            tripGridLayout.Children.Add(statsLabelStack, 1, 0);
            Grid.SetColumnSpan(statsLabelStack, 2);

            // Left to right the columns are Distance, Time and Trips, which differs from the order
            // the stacks were built in.
            tripGridLayout.Children.Add(validTripDistanceStack, 0, 1);
            tripGridLayout.Children.Add(validTripTimeStack, 1, 1);
            tripGridLayout.Children.Add(totalTripsStack, 2, 1);

            return tripGridLayout;
        }


        /// <summary>
        /// Carousel whose items come from the "Pages" path and whose current item is two-way bound
        /// to "CurrentPage". Swiping therefore updates viewModel, and setting CurrentPage in code
        /// moves the carousel.
        /// </summary>
        private CarouselLayout CreatePagesCarousel()
        {
            var carousel = new CarouselLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,

                IndicatorStyle = CarouselLayout.IndicatorStyleEnum.Dots,

                ItemTemplate = new DataTemplate(typeof(HomeView)),
            };

            carousel.SetBinding(CarouselLayout.ItemsSourceProperty, "Pages");
            carousel.SetBinding(CarouselLayout.SelectedItemProperty, "CurrentPage", BindingMode.TwoWay);

            return carousel;
        }

        
        /// <summary>
        /// Wraps the dots in a StackLayout so the RelativeLayout positions the wrapper. The dots
        /// keep their own measured size inside it.
        /// </summary>
        private View CreatePagerIndicatorContainer()
        {
            var stack = new StackLayout();
            stack.Children.Add(CreatePagerIndicators());

            return stack;
        }

        private View CreatePagerIndicators()
        {
            var dots = new PagerIndicatorDots
            {
                DotSize = 5,
                DotColor = Color.Black
            };

            dots.SetBinding(PagerIndicatorDots.ItemsSourceProperty, "Pages");
            // Follows the same CurrentPage as the carousel, so the highlighted dot tracks the page
            // shown.
            dots.SetBinding(PagerIndicatorDots.SelectedItemProperty, "CurrentPage");

            return dots;
        }

        /// <summary>
        /// Toggles tracking on the shared location singleton based on its InTrip flag: it starts a
        /// trip with the Manual reason when idle and stops the running trip otherwise. The button
        /// text does not change here; UpdateUI sets it on a later refresh.
        /// </summary>
        void OnStartClick(object sender, EventArgs e)
        {
            var loc = NorderioCoreLocation.Instance;

            if (!loc.InTrip)
            {
                // Start Trip
                loc.StartTrip(Services.AutoStartReason.Manual);
            }
            else
            {
                // Stop Trip
                loc.ManualStopTrip();
            }

            startStopButton.IsEnabled = false;    // Need to wait for UpdateUI to re-enable
        }

        /// <summary>
        /// The four menu handlers read the last entry of NavigationStack, the page currently on
        /// top. They push a new page only when that page is not already of the target type, so a
        /// tap on a page of that type adds no second copy.
        /// </summary>
        void OnTripsClick(object sender, EventArgs e)
        {
            var navStack = this.Navigation.NavigationStack;
            if (navStack[navStack.Count - 1].GetType() != typeof(TripListPage))
                this.Navigation.PushAsync(new TripListPage());
        }

        void OnAchievementsClick(object sender, EventArgs e)
        {
            var navStack = this.Navigation.NavigationStack;
            if (navStack[navStack.Count - 1].GetType() != typeof(AchievementsListPage))
                this.Navigation.PushAsync(new AchievementsListPage());
        }

        void OnSettingsClick(object sender, EventArgs e)
        {
            var navStack = this.Navigation.NavigationStack;
            if (navStack[navStack.Count - 1].GetType() != typeof(SettingsPage))
                this.Navigation.PushAsync(new SettingsPage());
        }

        void OnFeedbackClick(object sender, EventArgs e)
        {
            var navStack = this.Navigation.NavigationStack;
            if (navStack[navStack.Count - 1].GetType() != typeof(FeedbackPage))
                this.Navigation.PushAsync(new FeedbackPage());
        }

        private void UpdateUI()
        {
            // Fetched before dispatching, so the lambda works with the instance current at call
            // time. The null case below leaves the button disabled.
            NorderioCoreLocation loc = NorderioCoreLocation.Instance;
            // The view-model fields (whose changes update the bound labels) and the button and
            // label changes are marshalled to the main thread because GPS_UPDATE and similar
            // messages can arrive from a background thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Add the last trip
                pageViewModel.LatestTrip = _db.GetLastCompleteTrip();

                // Device stats
                pageViewModel.DeviceStatsTotalValidTripCount = Helpers.Settings.DeviceStatsTotalValidTripCount;
                pageViewModel.DeviceStatsTotalValidDistanceKm = Helpers.Settings.DeviceStatsTotalValidDistanceKm.ToString();
                pageViewModel.DeviceStatsTotalValidDurationMinutes = Helpers.Settings.DeviceStatsTotalValidDurationMinutes.ToString();

                // Only when a location instance exists is the button re-enabled, and that
                // instance's trip state picks the branch.
                if (loc == null)
                {
                    startStopButton.IsEnabled = false;    // Need to wait for UpdateUI to re-enable
                }
                else if (loc.InTrip)
                {
                    // In trip, change stop button label
                    startStopButton.IsEnabled = true;
                    startStopButton.Text = "STOP";
                    startStopButton.BackgroundColor = Color.Red;

                    // TripOdo is divided by 1000 before it goes to the settings formatter, which
                    // appends the distance unit.
                    tripOdo.Text = Helpers.Settings.GetFormattedDistanceAndUnit(loc.TripOdo / 1000);
                    // Elapsed time is measured from loc.startedAt to the current UTC time. The
                    // label therefore advances only when a message triggers a refresh, not on its
                    // own.
                    TimeSpan runDur = DateTime.UtcNow - loc.startedAt;
                    // The hh specifier shows only the hours component of the TimeSpan, without
                    // days. A run of 25 hours 3 minutes 0 seconds displays as "01:03:00".
                    tripDuration.Text = runDur.ToString(@"hh\:mm\:ss");
                }
                else
                {
                    // Not In trip, change stop button label
                    startStopButton.Text = "START";
                    startStopButton.BackgroundColor = Color.Green;
                    startStopButton.IsEnabled = true;


                    // The idle reading pairs a zero with the unit postfix from settings, so it
                    // follows the unit setting instead of the constructor's fixed "KM".
                    tripOdo.Text = "0.00 " + Helpers.Settings.GetDistanceUnitPostfix();
                    tripDuration.Text = "00:00:00";
                }

                // Tmp for Debug
                if (loc != null)
                    externalLabel.Text = loc.lastAccel.Timestamp + " " + loc.lastAccel.IsOrientated.ToString() + " " + loc.lastAccel.AccelX.ToString();
            });
        }

        /// <summary>
        /// View-model for the carousel labels. Each setter raises PropertyChanged only when the
        /// stored value changes, and it checks for no subscribers before raising.
        /// </summary>
        public class MainPageViewModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public MainPageViewModel()
            {
            }

            private DataAccess.TripOverview _latestTrip;
            public DataAccess.TripOverview LatestTrip
            {
                get { return _latestTrip; }
                set
                {
                    // The comparison uses TripOverview's != operator. Assigning an equal value
                    // raises no event, so bound labels stay as they are.
                    if (_latestTrip != value)
                    {
                        _latestTrip = value;
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("LatestTrip"));
                        }
                    }
                }
            }

            /// <summary>
            /// Public backing fields: writing them directly bypasses PropertyChanged, so bound
            /// labels keep old values until the property setter is used.
            /// </summary>
            public int _deviceStatsTotalValidTripCount = 0;
            public int DeviceStatsTotalValidTripCount
            {
                get { return _deviceStatsTotalValidTripCount; }
                set
                {
                    if (_deviceStatsTotalValidTripCount != value)
                    {
                        _deviceStatsTotalValidTripCount = value;
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("DeviceStatsTotalValidTripCount"));
                        }
                    }
                }
            }

            public double _deviceStatsTotalValidDistanceKm = 0.0;
            /// <summary>
            /// The string property is not symmetric. The setter expects a bare number such as
            /// "12.5", which it parses and stores, while the getter returns that number formatted
            /// with the unit from settings.
            /// </summary>
            public string DeviceStatsTotalValidDistanceKm
            {
                get { return Helpers.Settings.GetFormattedDistanceAndUnit(_deviceStatsTotalValidDistanceKm); }
                set
                {
                    // double.Parse throws on null or non-numeric text, for example a value that
                    // already carries a unit. The exception reaches the caller, and the stored
                    // value stays unchanged.
                    if (_deviceStatsTotalValidDistanceKm != double.Parse(value))
                    {
                        _deviceStatsTotalValidDistanceKm = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("DeviceStatsTotalValidDistanceKm"));
                        }
                    }
                }
            }

            public double _deviceStatsTotalValidDurationMinutes = 0.0;
            /// <summary>
            /// Stores minutes as a double and shows them as a readable duration. The setter takes a
            /// bare number string and parses it the same way as the distance setter.
            /// </summary>
            public string DeviceStatsTotalValidDurationMinutes
            {
                get {
                    try {
                        // TimeSpan.FromMinutes throws for NaN or out-of-range values. The catch
                        // below then makes the label read "0".
                        TimeSpan t = TimeSpan.FromMinutes(_deviceStatsTotalValidDurationMinutes);

                        string durationLabel;

                        // Seconds are shown only under one minute. An input of 0.5 gives 30
                        // seconds, "30 Seconds", and an input of 0 gives "0 Second", because the
                        // plural is added only above 1.
                        if (t.TotalMinutes < 1)
                        {
                            durationLabel = String.Format("{0} Second", t.Seconds);
                            if (t.Seconds > 1)
                                durationLabel += "s";
                        }
                        else if (t.TotalHours < 1)
                        {
                            // Between one minute and one hour only whole minutes show. An input of
                            // 45.9 gives "45 Minutes", with the leftover seconds dropped.
                            durationLabel = String.Format("{0} Minute", t.Minutes);
                            if (t.Minutes > 1)
                                durationLabel += "s";

                        }
                        else
                        {
                            // Hours use TotalHours truncated to an int, so days are folded into
                            // the count. An input of 1500 minutes gives "25 Hours", and 150
                            // minutes gives "2 Hours".
                            durationLabel = String.Format("{0} Hour", (int)t.TotalHours);
                            if ((int)t.TotalHours > 1)
                                durationLabel += "s";

                            // Minutes are appended only when non-zero and padded to two digits. An
                            // input of 65 gives "1 Hour 05 Minutes", and 150 gives "2 Hours 30
                            // Minutes".
                            if (t.Minutes > 0)
                            {
                                durationLabel += String.Format(" {0:D2} Minute", t.Minutes);
                                if (t.Minutes > 1)
                                    durationLabel += "s";
                            }
                        }


                      return durationLabel;

                    } catch (Exception)
                    {
                        return "0";
                    }

                }
                set
                {
                    // double.Parse runs twice, once to compare and once to store. Both parse the
                    // same input, so they agree, and invalid text throws before any state changes.
                    if (_deviceStatsTotalValidDurationMinutes != double.Parse(value))
                    {
                        _deviceStatsTotalValidDurationMinutes = double.Parse(value);
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs("DeviceStatsTotalValidDurationMinutes"));
                        }
                    }
                }
            }
        }


    }
}
