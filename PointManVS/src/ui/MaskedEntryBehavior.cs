/*
 * Formats an Entry's text against a mask in which each 'X' is a slot for typed input and every
 * other character is a literal placed automatically. The constructor turns the mask into a
 * position-to-literal map once. The TextChanged handler attached in OnAttachedTo uses that map to
 * insert or strip literals as the user types.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace PointManVS.ui
{
	public class MaskedEntryBehavior : Behavior<Entry>
	{
		public MaskedEntryBehavior (string szMask)
		{
			m_szMask = szMask;

			SetPositions ();
		}

		protected override void OnAttachedTo (Entry oEntry)
		{
			try {
				oEntry.TextChanged += OnEntryTextChanged;

				base.OnAttachedTo (oEntry);

			} catch (Exception e) {
				App.e ("MaskedEntryBehavior.OnAttachedTo", e);
			}
		}

		protected override void OnDetachingFrom (Entry oEntry)
		{
			try {
				oEntry.TextChanged -= OnEntryTextChanged;

				base.OnDetachingFrom (oEntry);

			} catch (Exception e) {
				App.e ("MaskedEntryBehavior.OnDetachingFrom", e);
			}
		}

		private void SetPositions ()
		{
			try {
				if (string.IsNullOrWhiteSpace (m_szMask)) {
					m_aPositions = null;
					return;
				}

				Dictionary<int, char> aKeyValues = new Dictionary<int, char> ();

				for (int i = 0; i < m_szMask.Length; i++) {
					char cChar = m_szMask [i];

					// With mask "XXX-XX" the map becomes {3: '-'}.
					if (cChar != 'X')
						aKeyValues.Add (i, cChar);
				}

				m_aPositions = aKeyValues;
			} catch (Exception e) {
				App.e ("MaskedEntryBehavior.SetPositions", e);
			}
		}

		private void OnEntryTextChanged (object oSender, TextChangedEventArgs oArgs)
		{
			try {
				Entry oEntry = oSender as Entry;
				string szText = oEntry.Text;

				if (string.IsNullOrWhiteSpace (szText) || (m_aPositions == null))
					return;

				// Input longer than the mask loses its last character.
				if (szText.Length > m_szMask.Length) {
					oEntry.Text = szText.Remove (szText.Length - 1);

					return;
				} else if ((oArgs.OldTextValue?.Length ?? 0) <= oArgs.NewTextValue.Length) {
					foreach (KeyValuePair<int, char> oPair in m_aPositions) {
						if (szText.Length >= oPair.Key + 1) {
							string szValue = oPair.Value.ToString ();

							if (szText.Substring (oPair.Key, 1) != szValue)
								szText = szText.Insert (oPair.Key, szValue);
						}
					}
				} else {
					// Shrinking: a literal left as the last character is dropped, so deleting "4"
					// from "123-4" leaves "123" rather than "123-".
					foreach (KeyValuePair<int, char> oPair in m_aPositions) {
						if ((oPair.Key == szText.Length - 1) && (oPair.Value == szText [szText.Length - 1]))
							szText = szText.Remove (szText.Length - 1);
					}
				}

				// Assigning Text raises TextChanged again; the next pass finds the literals in
				// place and changes nothing, which ends the cycle.
				if (oEntry.Text != szText)
					oEntry.Text = szText;

			} catch (Exception e) {
				App.e ("MaskedEntryBehavior.OnEntryTextChanged", e);
			}
		}

		private Dictionary<int, char> m_aPositions;
		private string m_szMask = "";
	}
}
