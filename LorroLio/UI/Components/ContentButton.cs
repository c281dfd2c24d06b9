/*
 * Makes any view clickable by stacking a nearly transparent Button over a ContentView in the one
 * cell of a Grid. The button covers the content, so every tap lands on the button and raises
 * Clicked. Content reads and writes the inner container, not the view's own content, which stays
 * the grid.
 */
using System;
using System.Linq;

using Xamarin.Forms;

namespace LorroLio.UI.Components
{
	[ContentProperty("Content")]
	public class ContentButton : ContentView
	{
		protected Grid ContentGrid;
		protected ContentView ContentContainer;

		public Xamarin.Forms.View Content
		{
			get { return ContentContainer.Content; }
			set
			{
				// Setting Content to the container or the button would nest a grid child inside
				// the container, so those values are ignored.
				if (ContentGrid.Children.Contains(value))
					return;
				ContentContainer.Content = value;
			}
		}

		public ContentButton()
		{
			ContentGrid = new Grid
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			ContentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

			ContentContainer = new ContentView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			ContentGrid.Children.Add(ContentContainer);

			var button = new Button
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.FromHex("#01000000")
			};
			button.Clicked += (sender, e) => OnClicked();
			// The button is added after the container, so it sits on top in the shared cell and
			// takes the taps.
			ContentGrid.Children.Add(button);

			// The Content property here hides the inherited one, so base is needed to make the
			// grid the actual view.
			base.Content = ContentGrid;
		}

		public event EventHandler Clicked;

		public void OnClicked()
		{
			if (Clicked != null)
				Clicked(this, new EventArgs());
		}
	}
}
