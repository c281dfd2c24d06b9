/*
 * Side menu for a MasterDetailPage, built as a table of MenuCells (each with this page as Host)
 * plus a Logout button; Selected swaps the master's detail page according to the item text.
 */
using Xamarin.Forms;
using LorroLio.UI.Components;
namespace LorroLio.UI {
	class MenuPage : ContentPage {
		private MasterDetailPage master;

		private TableView tableView;
		private ContentPage home, tripList;
		public MenuPage (MasterDetailPage m) {
			master = m;
			// SplitOnPortrait shows the menu beside the detail in portrait orientation.
			master.MasterBehavior = MasterBehavior.SplitOnPortrait;
			Title = "LoginPattern";
			TableSection section = new TableSection { 
           new MenuCell {
						Text = "Home",
						Icon = FontAwesomeIcon.Icon.FAHome,
						Host = this
					},
				new MenuCell{
					Text = "Trip List",
					Icon = FontAwesomeIcon.Icon.FAList,
					Host = this
				},
				new MenuCell {
					Text = "Trips",
					Icon = FontAwesomeIcon.Icon.FAList,
					Host = this
				},
				new MenuCell{
					Text = "Settings",
					Icon = FontAwesomeIcon.Icon.FACog,
					Host = this
				},
				new MenuCell{
					Text = "External Device",
					Icon = FontAwesomeIcon.Icon.FABolt,
					Host = this
				}

			};

			TableRoot root = new TableRoot { 	
				section
		};

			tableView = new TableView { Root = root, Intent = TableIntent.Menu };

            var logout = new Button {
                Text = "Logout"
            };

            // The same logout as on the settings page.
            logout.Clicked += (sender, e) => {
               SettingsPage.Logout(this);
            };

			Content = new StackLayout {
				BackgroundColor = new Color(.2, .2, .2),
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children = {
					tableView,
					logout
				},
			};
		}

		/// <summary>
		/// Shows the chosen page as the detail, in its own NavigationPage, and closes the menu.
		/// </summary>
		public void Selected(string item) {
			// Each choice builds a new page, so earlier detail state is not kept; unmatched text
			// leaves the detail unchanged.
			switch (item) {
			case "Home":
				master.Detail = new NavigationPage (new EngineeringMainPage ());
				break;
			case "Trip List":
			// "Trip List" and "Trips" both open the trip list.
			case "Trips":
				master.Detail = new NavigationPage (new TripListPage ());
				break;
			case "Settings":
				master.Detail = new NavigationPage (new SettingsPage ());
				break;
			case "External Device":
				master.Detail = new NavigationPage (new ExternalDeviceDetail ());
				break;
			}
			master.IsPresented = false;
		}
	}
}
