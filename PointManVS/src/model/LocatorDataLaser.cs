using System;
using PointManVS.utils;

namespace PointManVS.model
{ 
	/// <summary>
	/// A laser rangefinder reading. The base locator fields are fixed to zero with direction -1, so
	/// getDirection returns an empty string.
	/// </summary>
	public class LocatorDataLaser : LocatorData
	{
		public double m_dHorizontalDistance;
		public double m_dSlopeDistance;
		public double m_dAzimuth;
		public double m_dIncline;

		public LocatorDataLaser(double dHorizontalDistance,
			double dSlopeDistance,
			double dAzimuth,
			double dIncline,
			bool bLogged):base(0, 0, -1, 0, bLogged)
		{
			m_dHorizontalDistance = dHorizontalDistance;
			m_dSlopeDistance = dSlopeDistance;
			m_dAzimuth = dAzimuth;
			m_dIncline = dIncline;
		}

		public double getAccuracy( double dGpsAccuracy )
		{
			//these values were derived from testing
			const double laser_error = 0.15; //base laser error
			// This distance offset and the angle offset below are added to the reading to estimate
			// how much the computed height can shift.
			const double laser_dist = 0.1; //the distance of test base laser error amounts
			const double angle_delta = 0.5; //the angle of incidence added

			// Uses the incline reading as the angle fed to the height calculation.
			double dLaserIncline = Math.Abs( m_dIncline ); //absolute val of the laser angle
			double dLaserHeight = GeoUtils.Height( dLaserIncline, m_dHorizontalDistance );  //the height of the object

			//the difference in height given a change in angle and a change in base distance
			double dLaserHeightErroring = GeoUtils.Height( dLaserIncline + angle_delta, m_dHorizontalDistance + laser_dist ) - dLaserHeight;
			//build the final accuracy with gps accuracy and the laser accuracy
			double dVertError = Math.Sqrt( dGpsAccuracy * dGpsAccuracy + laser_error * laser_error + dLaserHeightErroring * dLaserHeightErroring );

			App.e( "debug", "Accuracy was: " + dGpsAccuracy );
			App.e( "debug", "Accuracy now: " + dVertError );
			return dVertError;
		}

		//calculate vert accuracy from incline and given GPS vert accuracy in meters
		public double getVertAccuracy( double dGpsVertAccuracy )
		{
			//these values were derived from testing
			const double laser_error = 0.15; //base laser error
			const double laser_dist = 0.1; //the distance of test base laser error amounts
			// Half the angle offset used in getAccuracy.
			const double angle_delta = 0.25; //the angle of incidence added

			double dLaserIncline = Math.Abs( m_dIncline ); //absolute val of the laser angle
			double dLaserHeight = GeoUtils.Height( dLaserIncline, m_dHorizontalDistance );  //the height of the object

			//the difference in height given a change in angle and a change in base distance
			double dLaserHeightErroring = GeoUtils.Height( dLaserIncline + angle_delta, m_dHorizontalDistance + laser_dist ) - dLaserHeight;
			//build the final vert accuracy with gps accuracy, given vert accuracy and the laser requirements
			double dVertError = Math.Sqrt( dGpsVertAccuracy * dGpsVertAccuracy + laser_error * laser_error + dLaserHeightErroring * dLaserHeightErroring );

			App.e( "debug", "VertAccuracy was: " + dGpsVertAccuracy );
			App.e( "debug", "VertAccuracy now: " + dVertError );
			return dVertError;
		}
	}
}
