/*
 * Extends Xamarin.Forms controls with press/release hooks, image resource names and a popup list
 * picker. ButtonEx, EntryEx and ImageEx have OnPressed and OnReleased methods that only raise
 * matching events, so whatever calls them decides when a press happens. PickerEx replaces the
 * native picker list with a ListView overlay laid over the active page, and SearchPickerEx
 * overrides that release to show a dialog instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace PointManVS.ui
{
	public class ViewCellEx : ViewCell
	{
		public ViewCellEx ()
			: base ()
		{
		}
	}

	public class LabelEx : Label
	{
		/// <summary>
		/// The new keyword hides Label.Padding with a plain property, so values set here do not
		/// reach the Label's own bindable padding.
		/// </summary>
		public new Thickness Padding { get; set; } = new Thickness (0, 0, 0, 0);
	}

    public class ButtonEx : Button
    {
        public event EventHandler PressedEx;
        public event EventHandler ReleasedEx;

        public string ID { get; set; }
        /// <summary>
        /// Backed by ImageRCProperty so it can be bound; ImagePressedRC and DisabledOpacity are
        /// plain properties.
        /// </summary>
        public string ImageRC { get { return (string)GetValue( ImageRCProperty ); } set { SetValue( ImageRCProperty, value ); } }
		public string ImagePressedRC { get; set; }
		public float DisabledOpacity { get; set; } = 0.5f;

		public static readonly BindableProperty ImageRCProperty = BindableProperty.Create (
			propertyName: "ImageRC",
			returnType: typeof(string),
			declaringType: typeof(ButtonEx),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay
		);

		public virtual void OnPressed ()
		{
			PressedEx?.Invoke (this, EventArgs.Empty);
		}

		public virtual void OnReleased ()
		{
			ReleasedEx?.Invoke (this, EventArgs.Empty);
		}
    }

	public class EntryEx : Entry
	{
		public event EventHandler Pressed;
		public event EventHandler Released;

		public string ImageRC { get { return (string)GetValue ( ImageRCProperty ); } set { SetValue ( ImageRCProperty, value ); } }
		public string ImagePressedRC { get; set; }
		public float DisabledOpacity { get; set; } = 0.5f;

		public static readonly BindableProperty ImageRCProperty = BindableProperty.Create (
			propertyName: "ImageRC",
			returnType: typeof (string),
			declaringType: typeof (ButtonEx),
			defaultValue: null,
			defaultBindingMode: BindingMode.OneWay
		);

		public virtual void OnPressed ()
		{
			Pressed?.Invoke (this, EventArgs.Empty);
		}

		public virtual void OnReleased ()
		{
			Released?.Invoke (this, EventArgs.Empty);
		}
	}

	public class ImageEx : Image
	{
		public event EventHandler Pressed;
		public event EventHandler Released;

		public virtual void OnPressed ()
		{
			Pressed?.Invoke (this, EventArgs.Empty);
		}

		public virtual void OnReleased ()
		{
			Released?.Invoke (this, EventArgs.Empty);
		}
	}

	public class SearchPickerEx : PickerEx
	{
		/// <summary>
		/// Instead of opening the item list, shows an AppDlg titled "Search Pick List".
		/// </summary>
		public override void OnReleased (float x, float y)
		{
			try {
				AppDlg oDlg = new AppDlg ("Search Pick List", "TODO:");

				oDlg.Show ();

			} catch (Exception e) {
				App.e ("SearchPickerEx.OnReleased", e);
			}
		}
	}

	public class PickerEx : Picker
	{
		public string ImageRC { get; set; }
		public string ImagePressedRC { get; set; }
		public float DisabledOpacity { get; set; } = 0.5f;

		public virtual void OnPressed ()
		{
		}

		/// <summary>
		/// Builds and shows the item list at (x, y). The active page's Content must be a
		/// RelativeLayout; otherwise oView is null and the resulting exception is logged through
		/// App.e.
		/// </summary>
		public virtual void OnReleased (float x, float y)
		{
			try {
				PickerEx oThis = this;
				RelativeLayout oView = App.get ().getActivePage ().Content as RelativeLayout;
				ListView oItemView = new ListView {
					BackgroundColor = Color.FromRgb (240, 240, 240),
					SeparatorColor = Color.FromRgb (225, 225, 225),
					ItemTemplate = new DataTemplate (() => {
						TextCell oCell = new TextCell {
							Height = 40,
							TextColor = Color.Black
						};

						oCell.SetBinding (TextCell.TextProperty, "Name");

						return oCell;
					})
				};
				// Each item carries its position in Items, so a selection maps back to
				// SelectedIndex even when names repeat.
				int nIndex = 0;
				int nSelectedIndex = SelectedIndex;
				ObservableCollection<ItemEx> aItemList = new ObservableCollection<ItemEx> ();

				foreach (string o in Items) {
					ItemEx oItem = new ItemEx (nIndex, o);

					aItemList.Add (oItem);

					nIndex++;
				}

				oItemView.ItemsSource = aItemList;

				// Create modal
				RelativeLayout oModal = new RelativeLayout {
					BackgroundColor = Color.FromRgba (0, 0, 0, 0.01)
				};
				// The modal covers the whole page (see the Children.Add constraints below), and
				// its tap gesture dismisses the popup when the user taps outside the list.
				PopupLayout oPopup = new PopupLayout {
					Content = oModal
				};

				// Select item from ListView
				oItemView.ItemSelected += ( object sender, SelectedItemChangedEventArgs e ) => {
					// Selection writes the item's index back to SelectedIndex, then closes the
					// popup and removes it from the page.
					oThis.SelectedIndex = (e.SelectedItem as ItemEx).Index;

					oPopup.DismissPopup ();
					oView.Children.Remove (oPopup);

					oThis.Unfocus ();
				};

				// Remove modal from main view by clicking on modal
				var oGesture = new TapGestureRecognizer ();

				oGesture.Tapped += ( object s, EventArgs e ) => {
					oPopup.DismissPopup ();
					oView.Children.Remove (oPopup);
				};

				oModal.GestureRecognizers.Add (oGesture);

				// Add modal view to main view
				oView.Children.Add (oPopup,
					Constraint.Constant (0),
					Constraint.Constant (0),
					Constraint.RelativeToParent ((oParent) => { return oParent.Width; }),
					Constraint.RelativeToParent ((oParent) => { return oParent.Height; })
				);

				// Show item list
				y += (float) Height;
				// y has been moved down by the picker's Height so the list opens below it; x is
				// shifted 2 units right.
				x += 2;

				oPopup.ShowPopup (oItemView,
						Constraint.Constant (x),
						Constraint.Constant (y),
						Constraint.RelativeToParent ((oParent) => {
							// The list takes the picker's own width, narrowed to keep 5 units from
							// the parent's right edge.
							return Math.Min (oParent.Width - x - 5, Width);
						}),
						Constraint.RelativeToParent ((oParent) => {
							// Height is 44 per item, capped to the space below y less 10: 5 items
							// want 220, but with parent height 600 and y 420 the list gets 170.
							return Math.Min (oParent.Height - y - 10, aItemList.Count * 44);
						})
				);

			} catch (Exception e) {
				App.e ("PickerEx.OnReleased", e);
			}
		}

		/// <summary>
		/// ToString returns Name, so the item shows its text wherever it is converted to a string.
		/// </summary>
		public class ItemEx
		{
			public string Name { get; private set; }
			public int Index { get; private set; }

			public ItemEx ( int nIndex, string szName )
			{
				Index = nIndex;
				Name = szName;
			}

			public override string ToString ()
			{
				return Name;
			}
		}
	}
}
