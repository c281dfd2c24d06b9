/*
 * Shows a trip's state in one row: a single FontAwesome icon for several server statuses, and
 * otherwise five star images filled from an integer rating. Changing TripStatus rebuilds Content
 * through GenerateDisplay. Changing Rating only refreshes the star images through
 * updateStarsDisplay. The five Image objects are created once and reused by every rebuild, so a
 * rating set while an icon is showing is already applied when the stars next appear.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using static LorroLio.DataAccess.TripOverview;

namespace LorroLio.UI.Components
{
    public class ScoreStars : ContentView
    {
        /// <summary>
        /// These are loaded once and shared by every ScoreStars; GetStarSource returns one of the
        /// three.
        /// </summary>
        private static ImageSource FullStar = ImageSource.FromFile("rating_star.png");
        private static ImageSource HalfStar = ImageSource.FromFile("rating_star_half.png");
        private static ImageSource BlankStar = ImageSource.FromFile("rating_star_blank.png");

        /// <summary>
        /// The default of 0 gives five blank stars. The change callback only resets image sources;
        /// it never switches between the icon and star layouts.
        /// </summary>
        public static BindableProperty RatingProperty =
            BindableProperty.Create<ScoreStars, int>(ctrl => ctrl.Rating, 0, BindingMode.OneWay, null, (bindable, oldValue, newValue) =>
            {
                ScoreStars thisControl = (ScoreStars)bindable;
                thisControl.updateStarsDisplay();
            });

		/// <summary>
		/// Each change replaces Content with a newly built layout, whichever branch of
		/// GenerateDisplay applies.
		/// </summary>
		public static BindableProperty TripStatusProperty =
			BindableProperty.Create<ScoreStars, ServerStatus>(ctrl => ctrl.TripStatus, ServerStatus.Finalized, BindingMode.OneWay, null, (bindable, oldValue, newValue) =>
			{
				ScoreStars thisControl = (ScoreStars)bindable;
                thisControl.GenerateDisplay();
			});

        /// <summary>
        /// Holds exactly five images, indexed 0 to 4 from left to right in the star row.
        /// </summary>
        private List<Image> StarImages { get; set; }

        public ScoreStars()
        {
            StarImages = new List<Image>();
            for (int i = 0; i < 5; i++)
            {
                StarImages.Add(new Image());
                StarImages[i].Source = BlankStar;
            }
            // The default TripStatus raises no change, so its display is built here.
            GenerateDisplay();
        }

        /// <summary>
        /// Tests the statuses in order. Each icon branch builds the same right-padded horizontal
        /// stack around one glyph, and only the glyph differs. Any status not named in a branch
        /// falls through to the star row.
        /// </summary>
        private void GenerateDisplay()
        {
            if (this.TripStatus == ServerStatus.Canceled)
            {
                FontAwesomeIcon icon = new FontAwesomeIcon { Style = AppStyle.SettingSwitchLabelStyle, HorizontalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.StartAndExpand };
                icon.Text = FontAwesomeIcon.Icon.FACircleO;
                StackLayout layout = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 25, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    Spacing = 0,
                    Children =
                    {
                        icon
                    }
                }; 
                this.Content = layout;
            }
            else if (this.TripStatus == ServerStatus.Finalized)
            {
                FontAwesomeIcon icon = new FontAwesomeIcon { Text = FontAwesomeIcon.Icon.FACheckCircle, Style = AppStyle.SettingSwitchLabelStyle, HorizontalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.StartAndExpand };
                // This overwrites the Text set in the initializer, so Finalized shows the upload
                // glyph.
                icon.Text = FontAwesomeIcon.Icon.FAUpload;
                StackLayout layout = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 25, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    Spacing = 0,
                    Children =
                    {
                        icon
                    }
                };
                this.Content = layout;
            }
            else if (this.TripStatus == ServerStatus.Completed)
            {
                FontAwesomeIcon icon = new FontAwesomeIcon { Text = FontAwesomeIcon.Icon.FACheckCircle, Style = AppStyle.SettingSwitchLabelStyle, HorizontalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.StartAndExpand };
                icon.Text = FontAwesomeIcon.Icon.FATrain;
                StackLayout layout = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 25, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    Spacing = 0,
                    Children =
                    {
                        icon
                    }
                };
                this.Content = layout;
            }
            else if (this.TripStatus == ServerStatus.Incomplete || this.TripStatus == ServerStatus.Ready || this.TripStatus == ServerStatus.Unknown)
            {
                FontAwesomeIcon icon = new FontAwesomeIcon { Text = FontAwesomeIcon.Icon.FACheckCircle, Style = AppStyle.SettingSwitchLabelStyle, HorizontalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.StartAndExpand};
                icon.Text = FontAwesomeIcon.Icon.FASignal;
                StackLayout layout = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 25, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    Spacing = 0,
                    Children =
                    {
                        icon
                    }
                };
                this.Content = layout;
            }
            else if (this.TripStatus == ServerStatus.Manual || this.TripStatus == ServerStatus.Transfer)
            {
                FontAwesomeIcon icon = new FontAwesomeIcon { Text = FontAwesomeIcon.Icon.FACheckCircle, Style = AppStyle.SettingSwitchLabelStyle, HorizontalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.StartAndExpand};
                icon.Text = FontAwesomeIcon.Icon.FAArrowsH;
                StackLayout layout = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 25, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    Spacing = 0,
                    Children =
                    {
                        icon
                    }
                };
                this.Content = layout;
            }
            else
            {
                // Takes the same five Image objects from StarImages, which move into each new
                // stack rather than being recreated.
                StackLayout layout = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 25, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Start,
                    Spacing = 0,
                    Children =
                    {
                        StarImages[0], StarImages[1], StarImages[2], StarImages[3], StarImages[4]
                    }
                };
                updateStarsDisplay();
                this.Content = layout;
            }
        }

        /// <summary>
        /// Public, and runs whichever layout is current, so images stay in step with Rating even
        /// while an icon is shown.
        /// </summary>
        public void updateStarsDisplay()
        {
            for (int i = 0; i < StarImages.Count; i++)
            {
                StarImages[i].Source = GetStarSource(i);
            }
        }

        /// <summary>
        /// Rating is read as two points per star. The star at position p is full when Rating is at
        /// least 2(p+1), half when Rating is one less, and blank otherwise. With Rating 7,
        /// positions 0 to 2 need 2, 4 and 6 and are full; position 3 needs 8, so it is half;
        /// position 4 needs 10, so it is blank. That shows three and a half stars.
        /// </summary>
        private ImageSource GetStarSource(int position)
        {
            int count = (position + 1) * 2;
            // Values of 10 or more give five full stars; zero or negative values give five blank
            // ones.
            if (this.Rating >= count)
            {
                return FullStar;
            }
            else if (this.Rating >= count - 1)
            {
                return HalfStar;
            }
            else
            {
                return BlankStar;
            }
        }

        public int Rating
        {
            get { return (int)GetValue(RatingProperty); }
            set { SetValue(RatingProperty, value); }
        }

        /// <summary>
        /// Setting a different value runs GenerateDisplay through the change callback on
        /// TripStatusProperty.
        /// </summary>
        internal ServerStatus TripStatus
        {
            get { return (ServerStatus)GetValue(TripStatusProperty); }
            set { SetValue(TripStatusProperty, value); }
        }
    }
}
