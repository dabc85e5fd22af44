/*
 * Supplies the device and type lists for GPS, locator and tag-reader choices through one lazily
 * created RemoteDevicesDroid object, and classifies GPS type strings. In the base class the lists
 * hold only Internal or None, the GPS device list is empty, and RefreshLists does nothing.
 */
using System;
using System.Collections.Generic;

using PointManVS.db;

namespace PointManVS.db {
	public class RemoteDevices {
		private static RemoteDevices g_oThis;
		public static RemoteDevices get ()
		{
			if (g_oThis == null) {
				g_oThis = new PointManVS.Droid.db.RemoteDevicesDroid ();
			}
			return g_oThis;
		}

		public virtual void RefreshLists ()
		{
		}

		public virtual List<string> getGpsDevices ()
		{
			return new List<string> ();
		}

		/// <summary>
		/// By default only the Internal type is offered.
		/// </summary>
		public virtual List<string> getGpsTypes ()
		{
			List<string> aResult = new List<string> ();
			try {
				aResult.Add ("Internal");
			} catch (Exception e) {
				App.e ("RemoteDevices.getGpsTypes", e);
			}
			return aResult;
		}

		public virtual List<string> getLocatorDevices ()
		{
			List<string> aResult = new List<string> ();
			try {
				aResult.Add ("None");
			} catch (Exception e) {
				App.e ("RemoteDevices.getLocatorDevices", e);
			}
			return aResult;
		}

		public virtual List<string> getLocatorTypes ()
		{
			List<string> aResult = new List<string> ();
			try {
				aResult.Add ("None");
			} catch (Exception e) {
				App.e ("RemoteDevices.getLocatorTypes", e);
			}
			return aResult;
		}

		public virtual List<string> getTagReaderDevices ()
		{
			List<string> aResult = new List<string> ();
			try {
				aResult.Add ("None");
			} catch (Exception e) {
				App.e ("RemoteDevices.getTagReaderDevices", e);
			}
			return aResult;
		}

		public virtual List<string> getTagReaderTypes ()
		{
			List<string> aResult = new List<string> ();
			try {
				aResult.Add ("None");
			} catch (Exception e) {
				App.e ("RemoteDevices.getTagReaderTypes", e);
			}
			return aResult;
		}

		/// <summary>
		/// Returns true for any string except the three listed names. This includes null, an empty
		/// string, or a listed name in different letter case, because == compares ordinally.
		/// </summary>
		public bool isGpsTypeBT (string szGpsType)
		{
			bool bResult = false;

			try {
				if (szGpsType != "Internal" &&
					szGpsType != "Brimeto DA1" &&
					szGpsType != "Mock Location") {
					bResult = true;
				}
			} catch (Exception e) {
				App.e ("RemoteDevices.isGpsTypeBT", e);
			}

			return bResult;
		}

		/// <summary>
		/// True only for the four exact names listed. The first of them is also one of the names
		/// excluded by isGpsTypeBT.
		/// </summary>
		public bool isGpsTypeBrimeto (string szGpsType)
		{
			bool bResult = false;

			try {
				if (szGpsType == "Brimeto DA1" ||
					szGpsType == "Brimeto R-Series" ||
					szGpsType == "Brimeto SPS" ||
					szGpsType == "Spectra Precision") {
					bResult = true;
				}
			} catch (Exception e) {
				App.e ("RemoteDevice.isGpsTypeBrimeto", e);
			}

			return bResult;
		}
	}
}
