/*
 * HomeView shows whatever view its bound HomeViewModel exposes. SwitcherPageViewModel holds a list
 * of such view models and tracks which one is current.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace LorroLio.UI.Components
{
	internal class HomeView : ContentView
	{
		public HomeView()
		{
			BackgroundColor = Color.White;
			// The "View" path resolves against the BindingContext, so a HomeViewModel context puts
			// its View on screen.
			this.SetBinding(ContentView.ContentProperty, "View");
		}
	}

	public class HomeViewModel : BaseViewModel, ITabProvider
	{
		public HomeViewModel()
		{
		}

		public Xamarin.Forms.View View { get; set; }
	}

	public class SwitcherPageViewModel : BaseViewModel
	{
		public SwitcherPageViewModel(List<HomeViewModel> listPage)
		{
			Pages = listPage;
			// The Pages setter has already picked the first page; First() also throws on an empty
			// list.
			CurrentPage = Pages.First();
		}

		private IEnumerable<HomeViewModel> _pages;
		public IEnumerable<HomeViewModel> Pages
		{
			get { return _pages; }
			set
			{
				SetObservableProperty(ref _pages, value);
				// Changing the list resets the selection to its first page, or to null when the
				// list is empty.
				CurrentPage = Pages.FirstOrDefault();
			}
		}

		private HomeViewModel _currentPage;
		public HomeViewModel CurrentPage
		{
			get { return _currentPage; }
			set { SetObservableProperty(ref _currentPage, value); }
		}
	} 
}//namespace LorroLio.UI.Components
