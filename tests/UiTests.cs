/*
 * Drives the started app's Xamarin.Forms pages the way a user would, always on its main thread
 * through Phone.RunOnMainThread. Under flattens a page into its elements, and Type, Tap and Select
 * find a control there and act on it. Alert waits for a dialog by title so the test can answer it.
 * Because the app is shared for the whole run, every test begins from SignedOut or Home, which put
 * it into a known state whatever earlier tests left behind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using LorroLio.DataAccess;
using LorroLio.Helpers;
using LorroLio.UI;
using LorroLio.UI.Components;
using Xamarin.Forms;
using Xunit;

namespace LorroLio.Tests
{
    /// <summary>The pages as the started app shows them: typing, tapping and answering alerts on its main thread.</summary>
    public class UiTests
    {
        /// <summary>
        /// Yields the element, then its logical children depth first; table cells are not logical
        /// children, so each TableView's sections are walked too. A page holding a StackLayout with
        /// one Entry yields page, layout, entry.
        /// </summary>
        internal static IEnumerable<Element> Under(Element e) =>
            new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Under))
                .Concat(e is TableView t ? t.Root.SelectMany(s => s).SelectMany(Under) : Enumerable.Empty<Element>());

        /// <summary>
        /// Single throws when no Entry, or more than one, has this placeholder, so a changed form
        /// fails the test instead of typing into the wrong field.
        /// </summary>
        internal static Task Type(Element page, string placeholder, string text) =>
            Phone.RunOnMainThread(() => Under(page).OfType<Entry>().Single(x => x.Placeholder == placeholder).Text = text);

        /// <summary>Taps the button with this text, or the tile (a ContentButton) that shows it.</summary>
        internal static Task Tap(Element page, string text) => Phone.RunOnMainThread(() =>
        {
            // A plain Button with the text wins; otherwise the first ContentButton containing a
            // Label with that text is used, and it must hold exactly one Button. SendClicked
            // raises Clicked as a real tap does.
            var button = Under(page).OfType<Button>().FirstOrDefault(b => b.Text == text)
                ?? Under(Under(page).OfType<ContentButton>().First(c => Under(c).OfType<Label>().Any(l => l.Text == text))).OfType<Button>().Single();
            ((IButtonController)button).SendClicked();
        });

        internal static async Task<Android.Host.Alert> Alert(string title)
        {
            // Waits up to 20 seconds, then takes the latest alert with this title in case several
            // have been shown.
            Assert.True(await TheApp.Eventually(() => Phone.Alerts.Any(a => a.Title == title)), "no alert " + title);
            return Phone.Alerts.Last(a => a.Title == title);
        }

        /// <summary>Signed out, on the activation page: the app's own logout (as the settings page and the menu do it) when signed in.</summary>
        internal static async Task SignedOut()
        {
            await TheApp.StartAsync();
            if (DorvaTia.Instance.IsAuthenticated)
            {
                // The app's logout asks for confirmation, which is awaited and accepted below.
                await Phone.RunOnMainThread(() => SettingsPage.Logout(TheApp.CurrentPage));
                await Alert("Logout");
                Phone.AnswerAlert(true);
                TheApp.Idle();
            }
            else if (Application.Current.MainPage is NavigationPage nav)
                await Phone.RunOnMainThread(() => nav.PopToRootAsync());
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is NonAuthActivationCode));
        }

        /// <summary>Signed in, on a fresh home page, as the sign-in pages leave the app.</summary>
        internal static async Task<MasterDetailPage> Home()
        {
            await TheApp.StartAsync();
            TheApp.SignIn();
            // Showing the main page again replaces any navigation earlier tests left behind, even
            // if already signed in.
            await Phone.RunOnMainThread(() => ((ILoginManager)Application.Current).ShowMainPage());
            TheApp.Idle();
            Assert.IsType<EngineeringMainPage>(TheApp.CurrentPage);
            // The MasterDetailPage is returned so callers can open its menu.
            return (MasterDetailPage)Application.Current.MainPage;
        }

        [Fact]
        public async Task ActivationCodeLeadsThroughTermsAndRegistrationToHome()
        {
            await SignedOut();
            await Type(TheApp.CurrentPage, "Activation code", "LORRO-2024");
            await Tap(TheApp.CurrentPage, "Submit");
            // Navigation completes asynchronously, so each page change is polled for rather than
            // checked at once.
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is NonAuthWelcomeStep1));
            await Tap(TheApp.CurrentPage, "Accept");
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is NonAuthWelcomeStep2));
            await Type(TheApp.CurrentPage, "First name", "Ann");
            await Type(TheApp.CurrentPage, "Last name", "Lee");
            await Type(TheApp.CurrentPage, "Email", "ann@example.test");
            await Tap(TheApp.CurrentPage, "Register");
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is EngineeringMainPage));
            Assert.IsType<MenuPage>(((MasterDetailPage)Application.Current.MainPage).Master);
            Assert.True(DorvaTia.Instance.IsAuthenticated);
        }

        [Fact]
        public async Task WrongActivationCodeShowsTheErrorAndStays()
        {
            await SignedOut();
            var page = TheApp.CurrentPage;
            await Type(page, "Activation code", "NOT-A-CODE");
            await Tap(page, "Submit");
            Assert.Equal("Unknown activation code", (await Alert("Activation code")).Message);
            Phone.AnswerAlert(true);
            TheApp.Idle();
            // A wrong code must leave the user on the same activation page, with nothing pushed
            // onto its stack.
            Assert.Same(page, TheApp.CurrentPage);
            Assert.Single(page.Navigation.NavigationStack);
        }

        [Fact]
        public async Task CreatedAccountLogsInToHome()
        {
            await SignedOut();
            await Tap(TheApp.CurrentPage, "Log in");
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is LoginModalPage));
            var modal = (LoginModalPage)TheApp.CurrentPage;
            await Tap(modal.Children.OfType<LoginPage>().Single(), "Create account");
            var create = Assert.IsType<CreateAccountPage>(modal.SelectedItem);
            // A unique email keeps this account from clashing with ones already created on the
            // in-process portal during the run.
            var email = "driver-" + Guid.NewGuid().ToString("N") + "@example.test";
            await Type(create, "First name", "Bo");
            await Type(create, "Last name", "Dahl");
            await Type(create, "Email", email);
            await Type(create, "Activation code", "DEMO-CODE-1");
            await Tap(create, "Create account");
            await Alert("Create account");
            Phone.AnswerAlert(true);
            // After the confirmation is answered, the modal must switch back to its login page.
            Assert.True(await TheApp.Eventually(() => modal.SelectedItem is LoginPage));
            var login = (LoginPage)modal.SelectedItem;
            await Type(login, "Username", email);
            // The login uses the activation code given at creation as the password.
            await Type(login, "Password", "DEMO-CODE-1");
            await Tap(login, "Log in");
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is EngineeringMainPage));
            Assert.True(DorvaTia.Instance.IsAuthenticated);
        }

        [Fact]
        public async Task MenuReachesEachOfItsPagesAndLogsOut()
        {
            var md = await Home();
            // Both "Trip List" and "Trips" lead to the trip list; "Home" comes last so the loop
            // ends on the home page before logging out.
            var pages = new[]
            {
                ("Trip List", typeof(TripListPage)),
                ("Trips", typeof(TripListPage)),
                ("Settings", typeof(SettingsPage)),
                ("External Device", typeof(ExternalDeviceDetail)),
                ("Home", typeof(EngineeringMainPage)),
            };
            foreach (var item in pages)
            {
                await Open(md, item.Item1);
                // Choosing an item must also close the menu.
                Assert.False(md.IsPresented);
                Assert.IsType(item.Item2, ((NavigationPage)md.Detail).CurrentPage);
            }
            await Tap(md.Master, "Logout");
            await Alert("Logout");
            Phone.AnswerAlert(true);
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is NonAuthActivationCode));
            Assert.False(DorvaTia.Instance.IsAuthenticated);
        }

        /// <summary>Taps the table cell of this type that matches, as its table view does.</summary>
        internal static async Task Select<T>(Element page, Func<T, bool> match) where T : Cell
        {
            await Phone.RunOnMainThread(() =>
            {
                // Selection goes through the parent table view's model, as a tap on the row does;
                // Idle then waits for any navigation the selection queued.
                var cell = Under(page).OfType<T>().Single(match);
                ((ITableViewController)cell.Parent).Model.RowSelected(cell);
            });
            TheApp.Idle();
        }

        /// <summary>Opens the menu and taps its item.</summary>
        static async Task Open(MasterDetailPage md, string item)
        {
            // The menu is presented first, as a user opens it, before its cell is selected.
            await Phone.RunOnMainThread(() => md.IsPresented = true);
            await Select<MenuCell>(md.Master, c => c.Text == item);
        }

        [Fact]
        public async Task DebugNotificationsSwitchedOnInSettingsOpenTheDebugInfoPageOfTheDeveloperSection()
        {
            var md = await Home();
            var debug = Settings.DebugNotifications;
            // The flag is forced off so the Debug Info cell is known to be absent at first; the
            // finally block restores it and returns home for later tests.
            Settings.DebugNotifications = false;
            try
            {
                await Open(md, "Settings");
                var settings = TheApp.CurrentPage;
                Assert.DoesNotContain(Under(settings).OfType<TextCell>(), c => c.Text == "Debug Info");
                await Phone.RunOnMainThread(() => Under(settings).OfType<SettingsSwitchView>().Single(s => s.Text == "Show Debug Notifications").On = true);
                Assert.True(Settings.DebugNotifications);

                // Settings is opened again, and the Debug Info cell is looked up on the page that
                // is current after that.
                await Open(md, "Settings");
                settings = TheApp.CurrentPage;
                await Select<TextCell>(settings, c => c.Text == "Debug Info");
                var page = Assert.IsType<DebugPage>(TheApp.CurrentPage);
                // The debug page's single label must include the last geofence coordinates held in
                // Settings.
                Assert.Contains("LastGeoFence: " + Settings.LastGeofenceLatitude + "," + Settings.LastGeofenceLongitude, Under(page).OfType<Label>().Single().Text);
            }
            finally
            {
                Settings.DebugNotifications = debug;
                await Open(md, "Home");
            }
        }

        [Fact]
        public async Task HomeTileOpensItsPage()
        {
            await Home();
            // "Trips" is a home tile, so Tap falls back to the ContentButton that shows this
            // label.
            await Tap(TheApp.CurrentPage, "Trips");
            Assert.True(await TheApp.Eventually(() => TheApp.CurrentPage is TripListPage));
        }

        [Fact]
        public async Task StartAndStopOnHomeStartAndStopTheTrip()
        {
            await Home();
            var home = TheApp.CurrentPage;
            // The button is looked up afresh on each call because its text toggles between START
            // and STOP; Single also checks that only one of them is shown.
            Button Button() => Under(home).OfType<Button>().Single(b => b.Text == "START" || b.Text == "STOP");
            await Tap(home, "START");
            Assert.True(await TheApp.Eventually(() => NorderioCoreLocation.Instance.InTrip));
            Assert.True(await TheApp.Eventually(() => Button().Text == "STOP" && Button().IsEnabled));
            await Tap(home, "STOP");
            Assert.True(await TheApp.Eventually(() => !NorderioCoreLocation.Instance.InTrip));
            Assert.True(await TheApp.Eventually(() => Button().Text == "START" && Button().IsEnabled));
        }

        [Fact]
        public async Task HomeFiguresChangeOnTheMainThreadWhenASyncEndsOnAPoolThread()
        {
            await Home();
            // A recorded trip gives the sync something to upload, so the model has figures to
            // change.
            await TheApp.RecordTrip();
            TheApp.Idle();
            // The view model is found through the binding contexts of the home page's elements,
            // read on the main thread.
            var model = TheApp.OnMain(() => Under(TheApp.CurrentPage).Select(e => e.BindingContext).OfType<EngineeringMainPage.MainPageViewModel>().First());
            var onMain = new ConcurrentQueue<bool>();
            // Each property change records whether it was raised on the main thread.
            PropertyChangedEventHandler changed = (s, e) => onMain.Enqueue(Phone.IsMainThread);
            model.PropertyChanged += changed;
            try
            {
                // The core syncs on the thread pool once a trip ends (its SERVER_UPDATE message).
                await Task.Run(() => TripManagement.PerformServerComms(true, "test"));
                TheApp.Idle();
                // NotEmpty proves the sync changed the model at all; All then requires every
                // change to have come on the main thread.
                Assert.NotEmpty(onMain);
                Assert.All(onMain, Assert.True);
            }
            finally
            {
                // The handler is removed so it does not stay on the shared model after this test.
                model.PropertyChanged -= changed;
            }
        }

        [Fact]
        public async Task ScoreStarsShowTheDefaultStatusIconAndRedrawTheStarsWhenTheRatingChanges()
        {
            await TheApp.StartAsync();
            var (icon, stars) = TheApp.OnMain(() =>
            {
                var control = new ScoreStars();
                // The icon is read before any status or rating is set, so it shows what a new
                // control displays.
                var shown = Under(control).OfType<FontAwesomeIcon>().SingleOrDefault()?.Text;
                control.TripStatus = TripOverview.ServerStatus.None;
                control.Rating = 7;
                // The star images are file sources; their file names give the drawn stars in
                // order.
                return (shown, Under(control).OfType<Image>().Select(i => ((FileImageSource)i.Source).File).ToList());
            });
            Assert.Equal(FontAwesomeIcon.Icon.FAUpload, icon);
            // A rating of 7 must draw three full stars, one half star and one blank star.
            Assert.Equal(new[] { "rating_star.png", "rating_star.png", "rating_star.png", "rating_star_half.png", "rating_star_blank.png" }, stars);
        }
    }
}
