/*
 * Carousel of login and account-creation pages; any ContentPage sending the "Login" or "Create"
 * message switches the visible page.
 */
using System;
using Xamarin.Forms;

namespace LorroLio.UI {
	class LoginModalPage : CarouselPage {
		private ContentPage login, create;

		public LoginModalPage (ILoginManager ilm) {
			login = new LoginPage (ilm);
			create = new CreateAccountPage (ilm);
			Children.Add (login);
			Children.Add (create);
			MessagingCenter.Subscribe<ContentPage> (this, "Login", (sender) => {
				SelectedItem = login;
			});

			MessagingCenter.Subscribe<ContentPage> (this, "Create", (sender) => {
				SelectedItem = create;
			});
		}
	}
}
