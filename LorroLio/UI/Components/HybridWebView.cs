/*
 * A view that carries a bindable Uri string and holds at most one string callback. InvokeAction
 * forwards data to whichever callback was registered last.
 */
using Xamarin.Forms;
using System;

namespace LorroLio.UI.Components
{
    public class HybridWebView : View
    {
		public static readonly BindableProperty UriProperty = BindableProperty.Create("Uri", typeof(string), typeof(HybridWebView), default(string));

		public string Uri
		{
			get { return (string)GetValue(UriProperty); }
			set { SetValue(UriProperty, value); }
		}

		Action<string> action;

		public void RegisterAction(Action<string> callback)
		{
			action = callback;
		}

		public void Cleanup()
		{
			action = null;
		}

		public void InvokeAction(string data)
		{
			// With no callback (never registered, or removed by Cleanup) or with null data, the
			// call is dropped silently.
			if (action == null || data == null)
			{
				return;
			}
			action(data);
		}

        public HybridWebView()
        {

        }

		public EventHandler LoadFinished;
    }
}
