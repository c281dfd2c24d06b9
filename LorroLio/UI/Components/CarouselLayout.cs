/*
 * Pages through a sequence of items by swiping, showing one template-made view at a time. A swipe
 * calls Move, which sets SelectedItem; that property's change handler, like ItemsSource's, calls
 * ShowSelectedItem, which puts the item's view in Content, making it on first use and reusing it
 * afterwards from pages. SelectedItem binds two-way by default, so swipes reach the bound model.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace LorroLio.UI.Components
{
    /// <summary>
    /// A horizontal pager: one page made from ItemTemplate per item of ItemsSource, showing the
    /// page of SelectedItem. A swipe left or right selects the next or previous item.
    /// </summary>
    public class CarouselLayout : ContentView
    {
        public enum IndicatorStyleEnum
        {
            None,
            Dots,
            Tabs
        }

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselLayout), null,
                propertyChanged: (bindable, oldValue, newValue) => ((CarouselLayout)bindable).ShowSelectedItem());

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CarouselLayout), null, BindingMode.TwoWay,
                propertyChanged: (bindable, oldValue, newValue) => ((CarouselLayout)bindable).ShowSelectedItem());

        /// <summary>
        /// The page made for each item, kept so that swiping back shows the same page.
        /// </summary>
        private readonly Dictionary<object, View> pages = new Dictionary<object, View>();

        public CarouselLayout()
        {
            var swipeLeft = new SwipeGestureRecognizer { Direction = SwipeDirection.Left };
            // A left swipe moves to the next item and a right swipe to the previous one.
            swipeLeft.Swiped += (sender, e) => Move(1);
            var swipeRight = new SwipeGestureRecognizer { Direction = SwipeDirection.Right };
            swipeRight.Swiped += (sender, e) => Move(-1);
            GestureRecognizers.Add(swipeLeft);
            GestureRecognizers.Add(swipeRight);
        }

        public IndicatorStyleEnum IndicatorStyle { get; set; }

        /// <summary>
        /// A plain property with no change handler: setting it alone shows nothing until
        /// ItemsSource or SelectedItem next changes.
        /// </summary>
        public DataTemplate ItemTemplate { get; set; }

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

        private void Move(int step)
        {
            if (ItemsSource == null)
                return;
            var items = ItemsSource.Cast<object>().ToList();
            // When SelectedItem is not in the list, IndexOf gives -1, so a left swipe selects the
            // first item and a right swipe does nothing.
            int index = items.IndexOf(SelectedItem) + step;
            // Out-of-range steps are dropped: with three items and index 2 selected, Move(1) gives
            // 3 and the selection stays.
            if (index >= 0 && index < items.Count)
                SelectedItem = items[index];
        }

        private void ShowSelectedItem()
        {
            var item = SelectedItem;
            // Any missing piece empties the view; the null test also keeps null out of the
            // dictionary, which rejects null keys.
            if (item == null || ItemTemplate == null || ItemsSource == null || !ItemsSource.Cast<object>().Contains(item))
            {
                Content = null;
                return;
            }
            View page;
            if (!pages.TryGetValue(item, out page))
            {
                // The template must make a View, or this cast throws InvalidCastException.
                page = (View)ItemTemplate.CreateContent();
                page.BindingContext = item;
                pages[item] = page;
            }
            Content = page;
        }
    }
}
