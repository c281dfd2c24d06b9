/*
 * Base for the page view models, raising PropertyChanged so Xamarin.Forms bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorroLio.UI {
	public class BaseViewModel : INotifyPropertyChanged {
		private bool _isBusy;

		public bool IsBusy {
			get { return _isBusy; }
			set {
				_isBusy = value;
				OnPropertyChanged ("IsBusy");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void OnPropertyChanged ([CallerMemberName] string propertyName = null) {
			PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
		}

		/// <summary>
		/// Assigns and notifies only when the value differs by the default equality comparer, so
		/// setting the same value raises no event.
		/// </summary>
		protected void SetObservableProperty<T> (ref T field, T value, [CallerMemberName] string propertyName = "") {
			if (EqualityComparer<T>.Default.Equals (field, value))
				return;
			field = value;
			OnPropertyChanged (propertyName);
		}
	}
}
