/*
 * Lists the trips from the last 30 days and opens a detail page when one is selected. The list
 * reloads every time the page appears. The database read runs on a background task, and the result
 * is handed to the main thread, which shows or hides the "No Trips Recorded" label and replaces
 * the list's items.
 */
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using LorroLio.Services;
using LorroLio.DataAccess;
using LorroLio.UI.Components;
using System.Xml.Serialization;
using System.Linq;

namespace LorroLio.UI
{
    class TripListPage : ContentPage
    {

        ListView listView;
        Label noDataLabel;

        public TripListPage()
        {

            this.Style = AppStyle.NavigationPageStyle;
            Title = "Recent Trips";

            // Device.OnPlatform takes iOS, Android and Windows Phone values in that order, giving
            // a top padding of 20, 10 or 0.
            Padding = new Thickness(10, Device.OnPlatform(20, 10, 0), 10, 5);

            noDataLabel = new Label
            {
                Text = "No Trips Recorded",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false,
                Style = AppStyle.PageTitleLabelStyle
            };

            // HasUnevenRows lets each TripListItemCell size its own height.
            listView = new ListView
            {
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(typeof(TripListItemCell)),
                SeparatorColor = Color.FromHex("#ddd")
            };
            listView.ItemSelected += (sender, e) =>
            {
                var item = (TripOverview)e.SelectedItem;

                TripDetailPage page = new TripDetailPage(item);


                // Pushes only when the top of the navigation stack is not already a
                // TripDetailPage, so rapid repeat selections do not stack several detail pages.
                if (Navigation.NavigationStack[Navigation.NavigationStack.Count - 1].GetType() != typeof(TripDetailPage))
                    Navigation.PushAsync((page));

            };



            StackLayout layout = new StackLayout
            {
                Children = { noDataLabel, listView },
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            this.Content = layout;


        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Reads on a thread-pool thread so the query does not block the UI. The views are then
            // updated on the main thread.
            Task.Run(() =>{
                var db = Services.TrackingDatabase.Instance;
                var data = db.GetAllTripsForLastDays(30);

                Device.BeginInvokeOnMainThread(()=>{

                    // The label shows only while there are no trips, and the list always shows
                    // the trips just read, so it empties when they are gone.
                    if (data.Count() == 0)
                    {
                        noDataLabel.IsVisible = true;
                    }
                    else{


                        noDataLabel.IsVisible = false;
                    }
                    listView.ItemsSource = data;
                  
                });
            });
        }
    }
}
