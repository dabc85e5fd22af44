/*
 * Holds one locator reading: current, depth, direction code, frequency and a logged flag. The
 * one-argument constructor instead builds an object that only marks whether a read is in progress.
 * getDirection turns the direction code into text, and getFujiFrequency maps a code to a
 * frequency.
 */
using PointManVS.utils;

namespace PointManVS.model
{ 
	public class LocatorData
	{
		public const int DIRECTION_FORWARD 		= 0;
		public const int DIRECTION_BACKWARD 	= 1;
		public const int DIRECTION_FLASHING 	= 2;
		public const int DIRECTION_NONE 		= -1;

		public const string DIRECTION_FORWARD_TXT 		= "Forward";
		public const string DIRECTION_BACKWARD_TXT 		= "Backward";
		public const string DIRECTION_FLASHING_TXT 		= "Flashing";
		public const string DIRECTION_NONE_TXT 		    = "";

		public double m_dCurrent;
		public double m_dDepth;
		public int m_nDirection;
		public int m_nFrequency;
		public bool m_bLogged;
		public bool m_bReadInProgress;
		public ListHash<string> m_oMetaData; //key value pairs to add to log for record keeping


		public LocatorData(double dCurrent, double dDepth, int nDirection, int nFrequency, bool bLogged)
		{
			m_dCurrent		= dCurrent;
			m_dDepth 		= dDepth;
			m_nDirection 	= nDirection;
			m_nFrequency 	= nFrequency;
			m_bLogged 		= bLogged;
		}

		/// <summary>
		/// Leaves the other fields at their defaults: m_nDirection stays 0, so getDirection returns
		/// "Forward". Neither constructor creates m_oMetaData, so it stays null until set.
		/// </summary>
		public LocatorData(bool bReadInProgress)
		{
			m_bReadInProgress = bReadInProgress;
		}

		/// <summary>
		/// Codes other than 0, 1 and 2, including DIRECTION_NONE, give an empty string.
		/// </summary>
		public string getDirection()
		{
			switch( m_nDirection )
			{
				case DIRECTION_FORWARD:
					return DIRECTION_FORWARD_TXT;
				case DIRECTION_BACKWARD:
					return DIRECTION_BACKWARD_TXT;
				case DIRECTION_FLASHING:
					return DIRECTION_FLASHING_TXT;
				default:
					return DIRECTION_NONE_TXT;
			}
		}

		/// <summary>
		/// Code 0 gives 83000, code 4 gives 27000, and any other code gives 0.
		/// </summary>
		public static int getFujiFrequency( int nCode )
		{
			switch( nCode )
			{
				case 0:		//high freq
					return 83000;
				case 4:		//low freq
					return 27000;
				default:		//unknown
					return 0;
			}
		}
	}
}
