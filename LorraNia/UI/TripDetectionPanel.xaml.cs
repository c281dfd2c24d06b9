/*
 * Exposes the XAML-declared start/stop button and the distance and duration labels as public
 * fields so outside code can update them, and gives the button a red background and the primary
 * button style.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using LorroLio.UI;
using LorroLio;
using LorroLio.Services;

namespace LorraNia.UI
{
    public partial class TripDetectionPanel: ContentView
    {
        public Button PubStartStopButton;
        public Label PubDistanceLabel;
        public Label PubDurationLabel;
        public TripDetectionPanel()
        {
            // InitializeComponent must run first because it creates the named elements; the field
            // copies below would read null before it.
            InitializeComponent();
            PubDistanceLabel = DistanceLabel;
            PubDurationLabel = DurationLabel;
            PubStartStopButton = StartStopButton;
            PubStartStopButton.BackgroundColor = Color.Red;
            PubStartStopButton.Style = AppStyle.PrimaryButton;
        }
    }
}
