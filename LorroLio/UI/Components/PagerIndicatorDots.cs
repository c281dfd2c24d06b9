/*
 * Shows a row of dots that marks which item of a list is selected, for use beside a pager. A
 * change to either ItemsSource or SelectedItem rebuilds every dot from scratch.
 */
using System.Collections;
using Xamarin.Forms;

namespace LorroLio.UI.Components
{
    /// <summary>
    /// One dot per item of ItemsSource; the dot of SelectedItem is opaque, the others faded.
    /// </summary>
    public class PagerIndicatorDots : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(PagerIndicatorDots), null,
                propertyChanged: (bindable, oldValue, newValue) => ((PagerIndicatorDots)bindable).CreateDots());

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(PagerIndicatorDots), null,
                propertyChanged: (bindable, oldValue, newValue) => ((PagerIndicatorDots)bindable).CreateDots());

        public PagerIndicatorDots()
        {
            Orientation = StackOrientation.Horizontal;
            HorizontalOptions = LayoutOptions.Center;
            Spacing = 5;
        }

        /// <summary>
        /// Read only while the dots are built, so set DotSize and DotColor before ItemsSource;
        /// later changes show at the next rebuild.
        /// </summary>
        public double DotSize { get; set; }

        public Color DotColor { get; set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        private void CreateDots()
        {
            // Clearing first keeps old dots from piling up; a null ItemsSource leaves the row
            // empty.
            Children.Clear();
            if (ItemsSource == null)
                return;
            // object.Equals compares with the item's Equals and copes with a null SelectedItem,
            // which matches no dot unless the list holds null.
            foreach (var item in ItemsSource)
            {
                // CornerRadius at half the size rounds each box into a circle: DotSize 10 gives
                // radius 5.
                Children.Add(new BoxView
                {
                    Color = DotColor,
                    WidthRequest = DotSize,
                    HeightRequest = DotSize,
                    CornerRadius = DotSize / 2,
                    VerticalOptions = LayoutOptions.Center,
                    Opacity = Equals(item, SelectedItem) ? 1 : 0.3
                });
            }
        }
    }
}
