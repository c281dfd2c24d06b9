/*
 * Draws one trip summary row as a three-column grid over two coloured bands. The header band holds
 * the date, distance, duration and score. The white band holds a start-dot, line and end-dot
 * marker beside the start and end time-and-location texts. The constructor builds this layout once
 * and keeps the labels in fields, and OnBindingContextChanged refills them from the bound
 * TripOverview. Reusing the cell for another trip therefore only swaps the texts.
 */
using Xamarin.Forms;
using LorroLio.UI;
using LorroLio.DataAccess;

namespace LorroLio.UI.Components
{
    /**
     * The TripListItemCell(this) class includes the constructor and components necessary to produce
     * The trip view for the History tab. This is the small section that appears on the main
     * Screen to show a synopsis of the data contained in a trip.
     **/
    class TripListItemCell : ViewCell
    {
        /// <summary>
        /// Holds the bound trip, taken from BindingContext on each change; it is null when no trip
        /// is bound.
        /// </summary>
        TripOverview viewModel;
        Label labelDate;
        Label labelDistance;
        Label labelDuration;
        Label labelTitle;
        Label labelStartTimeLocation;
        Label labelTripScore;
        Label labelEndTimeLocation;

        /// <summary>
        /// The cast means a binding context of any other type throws InvalidCastException. A null
        /// context returns early and leaves the previous trip's texts on screen.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            viewModel = (TripOverview)this.BindingContext;
            if (viewModel == null)
            {
                return;
            }
            labelDate.Text = viewModel.PrettyStartDateAndRejectReason;
            labelDistance.Text = viewModel.PrettyDistance;
            labelDuration.Text = viewModel.PrettyDuration;
            labelTitle.Text = viewModel.PrettyStatus;
            labelStartTimeLocation.Text = viewModel.PrettyStartTimeLocation;
            labelTripScore.Text = viewModel.PrettyScore;
            labelEndTimeLocation.Text = viewModel.PrettyEndTimeLocation;

        }

        /// <summary>
        /// The label fields are assigned only inside OverviewSection, so OnBindingContextChanged
        /// depends on this constructor having run it first.
        /// </summary>
        public TripListItemCell()
        {
            View = OverviewSection();
        }

        /// <summary>
        /// Returns a grid with fixed row heights of 43, 47 and 5 units, and columns of 50 fixed,
        /// the remaining width, and 55 fixed. Row 0 has the date, distance and duration stack
        /// across columns 0 and 1, with the score in column 2. Row 1 has the dot-line-dot marker in
        /// column 0 and the start and end texts across columns 1 and 2. Row 2 holds no view and
        /// leaves a 5-unit gap.
        /// </summary>
        Layout OverviewSection()
        {
            labelDate = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                Style = AppStyle.SettingSwitchInstructionStyle,
                TextColor = Color.White,
                Margin = new Thickness(5, 0, 0, 0),
            };
            labelDistance = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5),
            };
            labelDuration = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 0, 0, 5),
            };

            labelTitle = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
            };

            // The score alone overrides the style's font size, using the page title size instead.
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
                Margin = new Thickness(0, 5, 0, 0),
            };
            labelEndTimeLocation = new Label()
            {
                HorizontalTextAlignment = TextAlignment.Start,
                TextColor = Color.Black,
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 5, 0, 0),
            };

            

            // Start sits above end, in the same order as the start dot above the end dot in column
            // 0.
            StackLayout startEndLabelLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children = { labelStartTimeLocation, labelEndTimeLocation }
            };

            // The date is on top, with an inner grid below it that places distance in column 0 and
            // duration in column 1 of row 0.
            StackLayout dateDistanceDurationLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Margin = new Thickness(5, 5, 0, 0),
                Children = { labelDate, new Grid
                {
                    Children = {
                        {labelDistance,0,0},{labelDuration,1,0}
                    }
                }
                }
            };

            // The header-colour and white BoxViews paint the backgrounds of rows 0 and 1. They are
            // added before any other child so that later views draw on top of them.
            Grid backgroundImageGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(0,0,0,0),
                RowDefinitions = {
                                    new RowDefinition{Height = new GridLength(43,GridUnitType.Absolute)},
                                    new RowDefinition{Height = new GridLength(47,GridUnitType.Absolute)},
                                    new RowDefinition{Height = new GridLength(5,GridUnitType.Absolute)},
                                    },
                ColumnDefinitions = {
                                    new ColumnDefinition() { Width = new GridLength (50, GridUnitType.Absolute)},
                                    new ColumnDefinition() { Width = new GridLength (1, GridUnitType.Star) },
                                        new ColumnDefinition() { Width = new GridLength (55, GridUnitType.Absolute)},

                },
                Children = {
                                {new BoxView{Color=AppStyle.HeaderBackgroundColor},0,0}
                ,               {new BoxView{Color=Color.White},0,1 }
                }

            };

            // At this point Children[0] and [1] are the two BoxViews. Spanning each over 3 columns
            // stretches the bands across the full width, so this must happen before other children
            // are added.
            Grid.SetColumnSpan(backgroundImageGrid.Children[0], 3);
            Grid.SetColumnSpan(backgroundImageGrid.Children[1], 3);

            // These images are loaded by file name from the app's bundled platform resources.
            ImageSource startDotImage = ImageSource.FromFile("trip_start_dot.png");
            ImageSource lineImage = ImageSource.FromFile("trip_line.png");
            ImageSource EndDotImage = ImageSource.FromFile("trip_end_dot.png");

            Image startDotImg = new Image { Source = startDotImage, Margin = new Thickness(15, 5, 0, 0), HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center, HeightRequest = 10 };
            Image lineImg = new Image { Source = lineImage, Margin = new Thickness(15, 0, 0, 0), HorizontalOptions = LayoutOptions.CenterAndExpand, HeightRequest = 15 };
            Image endDotImg = new Image { Source = EndDotImage, Margin = new Thickness(15, 0, 0, 0), HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center, HeightRequest = 10 };


            // Span across and add it to the layout
            backgroundImageGrid.Children.Add(dateDistanceDurationLayout, 0, 0);
            // Spanning columns 0 and 1 leaves column 2 free for the score.
            Grid.SetColumnSpan(dateDistanceDurationLayout, 2);

            //Trip rating in far right column
            backgroundImageGrid.Children.Add(labelTripScore, 2, 0);

            // With zero spacing the three images join into one marker. The heights 10 + 15 + 10
            // plus the first dot's 5-unit top margin make 40 units, which fits the 47-unit row.
            backgroundImageGrid.Children.Add(new StackLayout()
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Spacing = 0,
                Children = { startDotImg, lineImg, endDotImg }
            },0,1);

            // Start and end locations in bottom middle
            backgroundImageGrid.Children.Add(startEndLabelLayout, 1, 1);
            // Spanning columns 1 and 2 lets the texts also use the 55-unit column under the score.
            Grid.SetColumnSpan(startEndLabelLayout, 2);

            return backgroundImageGrid;
        }
    }
}
