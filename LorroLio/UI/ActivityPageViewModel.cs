/*
 * Holds the setup page's status text and button state; both setters notify bindings on every
 * assignment, even when the value is unchanged.
 */
namespace LorroLio.UI {
	public class ActivityPageViewModel : BaseViewModel {
		private string _labelText;
		private bool _buttonEnabled;

		public string LabelText {
			get { return _labelText; }
			set {
				_labelText = value;
				OnPropertyChanged ("LabelText");
			}
		}

		public bool ButtonEnabled {
			get { return _buttonEnabled; }
			set {
				_buttonEnabled = value;
				OnPropertyChanged ("ButtonEnabled");
			}
		}
	}
}
