/*
 * Builds an achievements page from two JSON text files read through ISaveAndLoad. One file maps
 * section names to achievement lists, and the other lists the achievements already earned. The
 * constructor parses both files once, then stacks one grid per section inside a white scroll view.
 * Each tile is checked against the earned list by type and value, and that check sets its image
 * variant, opacity and text colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using LorroLio.Helpers;
using LorroLio.DataAccess;
using LorroLio.Services;


namespace LorroLio.UI
{
    class AchievementsListPage: ContentPage
    {
        ILoggingService _logger = Xamarin.Forms.DependencyService.Get<ILoggingService>();
        /// <summary>
        /// Maps each section name to its achievements. It stays empty if allAch.txt can't be loaded
        /// or parsed, and then no sections are rendered.
        /// </summary>
        Dictionary<string, List<AchievementRecord>> allAch = new Dictionary<string, List<AchievementRecord>>();
        /// <summary>
        /// Earned achievements that BuildTile searches. It stays an empty list unless
        /// obtainedAch.txt parses as a JSON array.
        /// </summary>
        List<AchievementRecord> obtainedAch = new List<AchievementRecord>();

        public AchievementsListPage()
        {
            Title = "Achievements";
            //String all achievements from local file
            try
            {
                // Load and parse failures are logged. If allAch.txt fails, the page stays
                // empty; if only obtainedAch.txt fails, every tile shows as not earned.
                String allAchString = Xamarin.Forms.DependencyService.Get<ISaveAndLoad>().LoadText("allAch.txt");
                String obtainedAchString = Xamarin.Forms.DependencyService.Get<ISaveAndLoad>().LoadText("obtainedAch.txt");

                // allAch.txt must hold a JSON object whose property names are sections and whose
                // values are arrays of records. obtainedAch.txt must hold a top-level array.
                JObject json = JObject.Parse(allAchString);
                allAch = json.ToObject<Dictionary<string, List<AchievementRecord>>>();

                var obtainedJson = JArray.Parse(obtainedAchString);
                obtainedAch = obtainedJson.ToObject<List<AchievementRecord>>();
            }

            catch (Exception e)
            {
                _logger.ReportException(e);
            }

            var stack = new StackLayout
            {
            };
            foreach (KeyValuePair<String, List<AchievementRecord>> kvp in allAch)
            {
                stack.Children.Add(AchievementSection(kvp.Key, kvp.Value));
            }

            ScrollView view = new ScrollView
            {
                BackgroundColor = Color.White,
                Content = stack
            };

            Content = view;
            Content = view;
        }

        /// <summary>
        /// Row 0 is a fixed 50-unit header that layers a coloured box under the centred section
        /// title. The achievement tiles are placed two per row beneath it.
        /// </summary>
        Layout AchievementSection(String SectionName, List<AchievementRecord> achievements)
        {
            Grid grid = new Grid()
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
            };
            grid.Padding = new Thickness(0, 5, 0, 0);
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(50) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });


            BoxView headerBackground = new BoxView() { Color = AppStyle.HeaderBackgroundColor };
            grid.Children.Add(headerBackground, 0, 0);
            Grid.SetColumnSpan(headerBackground, 2);

            var section = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor =  Color.White,
                Style = AppStyle.PageTitleLabelStyle,
                Margin = new Thickness(2, 10, 0, 10),
                Text = SectionName,
            };

            grid.Children.Add(section, 0, 0);
            Grid.SetColumnSpan(section, 2);

            for (int i = 0; i < achievements.Count; i++)
            {
                // Grid.Children.Add takes column then row, so the column is i % 2 (0 or 1) and
                // i / 2 + 1 the row. For example, i = 5 goes to column 1, row 3.
                int column = i % 2;
                int row = (int)Math.Floor((float)i / 2);
                AchievementRecord ach = achievements[i];

                grid.Children.Add(BuildTile(ach), column, row+1);
            }

            return grid;
        }

        View BuildTile(AchievementRecord ach)
        {
            // A tile counts as earned only when a record matches both its type and its value.
            // FirstOrDefault gives null when nothing matches, and duplicate earned records change
            // nothing.
            AchievementRecord matchAch = obtainedAch.Where(x => x.AchievementType == ach.AchievementType).Where(x => x.Value == ach.Value).FirstOrDefault();

            var label = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromRgb(100, 100, 100),
                Style = AppStyle.SettingSwitchInstructionStyle,
                Margin = new Thickness(0, 5, 0, 0),
                Text = ach.Message,
            
            };

            // Unearned tiles use the "off" image at 20% opacity. Earned tiles switch to "on" at
            // full opacity.
            String offOn = "off";
            double opac = .2;
            if (matchAch != null)
            {
                //Mark as obtained
                opac = 1;
                offOn = "on";
            }

            // The image path is built from type, value and suffix, so type T, value 10 and earned
            // give .../T/10_on.png. That string goes through Settings.ServerUrl before becoming
            // the Uri. Each URL is cached for ten minutes.
            ImageSource imageSource = new UriImageSource()
            {
                CachingEnabled = true,
                CacheValidity = TimeSpan.FromMinutes(10),
                Uri = new Uri(Settings.ServerUrl("https://portal.fleet-app.example/mobile_content/achievements/" + ach.AchievementType + "/" + ach.Value + "_" + offOn + ".png")),
            };

            var image = new Image
            {
                Source = imageSource,
                Margin = new Thickness(5, 10, 5, 5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                Opacity = opac


            };

            // Earned tiles also change their message text from grey to black.
            if (matchAch != null)
            {
                label.TextColor = Color.Black;
            }

            // Each tile stacks the image above its message in a white ContentView that fills its
            // grid cell vertically.
            return new ContentView
            {
                BackgroundColor = Color.White,
                Content = new StackLayout
                {
                    Children =
                    {
                        image,
                        label,
                    },
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                },
                VerticalOptions = LayoutOptions.FillAndExpand
            };
        }


        /// <summary>
        /// Only the base call runs here. The data is not reloaded when the page reappears, so newly
        /// earned achievements show only on a new page instance.
        /// </summary>
        protected override  void  OnAppearing()
        {

            base.OnAppearing();

        }
    }
}
