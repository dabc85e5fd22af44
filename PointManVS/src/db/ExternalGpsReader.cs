/*
 * Base external GPS reader with default answers: start reports success without doing anything, the
 * reader is never connected or paused, and PauseFeed refuses.
 */
using PointManVS.utils;
using System.Net.Sockets;
using Xamarin.Essentials;

namespace PointManVS.db
{
	public class ExternalGpsReader
	{
		protected string m_szDevName = "External GPS";
		protected string m_szLastError = "";

		public ExternalGpsReader ()
		{
		}

		public virtual string getDeviceName ()
		{
			return m_szDevName;
		}

		public virtual string GetLastError ()
		{
			// A null error text is returned as an empty string.
			if (m_szLastError == null) {
				return "";
			}
			return m_szLastError;
		}
		public virtual bool start (LocationListener oListener)
		{
			return true;
		}

		public virtual bool isConnected ()
		{
			return false;
		}

		public virtual bool isPausedFeed ()
		{
			return false;
		}

		public virtual bool PauseFeed (bool bPauseFeed)
		{
			return false;
		}

		public virtual void stop ()
		{
		}
	}
}
