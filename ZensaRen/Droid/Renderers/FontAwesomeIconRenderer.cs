/*
 * Gives FontAwesomeIcon labels on Android the FontAwesome.ttf typeface from the app assets, set
 * once when the renderer is first attached to an element.
 */
using Android.Graphics;
using ZensaRen.Droid;
using ZensaRen.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(FontAwesomeIcon), typeof(FontAwesomeIconRenderer))]

namespace ZensaRen.Droid.Renderers
{
    public class FontAwesomeIconRenderer : LabelRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement == null)
                Control.Typeface = Typeface.CreateFromAsset(Forms.Context.Assets, "FontAwesome.ttf");


        }
    }
}
