/*
 * Holds a form field's type, page index and two rectangles: one in native page units and one in
 * screen units. Parse builds a location from a comma-separated "page,left,top,right,bottom"
 * string. The SetRectDrawFromNativeRect overloads scale the native rectangle and shift it by a
 * margin. One of them also applies a rotation and the other a scroll offset.
 * SetRectNativeFromDrawRect inverts the rotating overload. A zero scale is logged and replaced by
 * 1 in each of them.
 */
using System;
using System.Globalization;

using PointManVS.utils;

namespace PointManVS.model
{ 
	public class FormLocation
	{
		public const int TYPE_MAP				=  0;
		public const int TYPE_PHOTO				=  2;
		public const int TYPE_PUSHBUTTON		=  3;
		public const int TYPE_CHECKBOX			=  4;
		public const int TYPE_RADIOBUTTON		=  5;
		public const int TYPE_COMBOBOX			=  6;
		public const int TYPE_LISTBOX			=  7;
		public const int TYPE_TEXTFIELD			=  8;


		public int			m_nType;
		public int			m_nPageIndex;	
		/// <summary>
		/// Rectangle in page units, unscaled and unrotated; it is the source for the draw rectangle
		/// and the target when mapping back from the screen.
		/// </summary>
		public	RectF		m_oRectNative;	
		/// <summary>
		/// Screen rectangle written by the SetRectDrawFromNativeRect overloads and read by
		/// SetRectNativeFromDrawRect.
		/// </summary>
		public	RectF		m_oRectDraw;	
		/// <summary>
		/// Export value of one radio option; FormField.fromJSON sets it on each radio location.
		/// </summary>
		public string		m_szExportValue = "";


		public FormLocation()
		{
			m_oRectNative = new RectF();
			m_oRectDraw = new RectF();
		}

		/// <summary>
		/// Needs exactly five comma-separated parts, e.g. "0,10.5,20,110.5,40". The coordinates are
		/// parsed with the invariant culture, so '.' is the decimal point whatever the device
		/// locale. Any other part count, or any part that fails to parse, returns null.
		/// </summary>
		public static FormLocation Parse( int nType, string szLocation )
		{
			try
			{
				string[] aop = StrUtils.split( szLocation, ',' );
				if( aop.Length != 5 )
				{
					return null;
				}
				FormLocation oLocation = new FormLocation();
				oLocation.m_nType = nType;
				oLocation.m_nPageIndex = int.Parse( aop[0] );
				oLocation.m_oRectNative.Left	= float.Parse( aop[1], CultureInfo.InvariantCulture );
				oLocation.m_oRectNative.Top		= float.Parse( aop[2], CultureInfo.InvariantCulture );
				oLocation.m_oRectNative.Right	= float.Parse( aop[3], CultureInfo.InvariantCulture );
				oLocation.m_oRectNative.Bottom	= float.Parse( aop[4], CultureInfo.InvariantCulture );

				return oLocation;
			}
			catch( Exception )
			{
			}
			return null;
		}

		//nNativeWidth and nNativeHeight are native (unscaled and unrotated) width and height
		public void SetRectDrawFromNativeRect( RectF oMarginRect, double dScale, int nRotate, int nNativeWidth, int nNativeHeight )
		{
			// A zero scale would collapse every edge onto the margin, so 1 is used instead.
			if( dScale == 0.0 )
			{
				dScale = 1.0;
				App.e( "FormLocation.SetRectDrawFromNativeRect", "Scale is 0!" );
			}

			// Only 0, 90, 180 and 270 are handled; any other angle leaves m_oRectDraw unchanged.
			// Each mapped edge is multiplied by dScale and shifted by the margin's top or left.
			if( nRotate == 0 )
			{
				m_oRectDraw.Top	  	= (float)(m_oRectNative.Top * dScale) + oMarginRect.Top;
				m_oRectDraw.Bottom	= (float)(m_oRectNative.Bottom * dScale) + oMarginRect.Top;
				m_oRectDraw.Left		= (float)(m_oRectNative.Left * dScale) + oMarginRect.Left;
				m_oRectDraw.Right	= (float)(m_oRectNative.Right * dScale) + oMarginRect.Left;
			}
			else if( nRotate == 90 )
			{
				// Native x becomes draw y, and native y, measured back from the native height,
				// becomes draw x. E.g. with height 792, scale 1, no margin and native L10 T20 R110
				// B40, the draw rectangle is Top 10, Bottom 110, Left 752, Right 772.
				m_oRectDraw.Top	  	= (float)(m_oRectNative.Left * dScale) + oMarginRect.Top;
				m_oRectDraw.Bottom	= (float)(m_oRectNative.Right * dScale) + oMarginRect.Top;
				m_oRectDraw.Left		= (float)((nNativeHeight - m_oRectNative.Bottom) * dScale) + oMarginRect.Left;
				m_oRectDraw.Right	= (float)((nNativeHeight - m_oRectNative.Top) * dScale) + oMarginRect.Left;
			}
			else if( nRotate == 180 )
			{
				// Both axes are mirrored: draw top comes from the native bottom measured back from
				// the height, and draw left comes from the native right measured back from the
				// width.
				m_oRectDraw.Top	  	= (float)((nNativeHeight - m_oRectNative.Bottom) * dScale) + oMarginRect.Top;
				m_oRectDraw.Bottom	= (float)((nNativeHeight - m_oRectNative.Top) * dScale) + oMarginRect.Top;
				m_oRectDraw.Left		= (float)((nNativeWidth - m_oRectNative.Right) * dScale) + oMarginRect.Left;
				m_oRectDraw.Right	= (float)((nNativeWidth - m_oRectNative.Left) * dScale) + oMarginRect.Left;
			}
			else if( nRotate == 270 )
			{
				// Draw y comes from native x measured back from the native width, and draw x is
				// native y unchanged.
				m_oRectDraw.Top	  	= (float)((nNativeWidth - m_oRectNative.Right) * dScale) + oMarginRect.Top;
				m_oRectDraw.Bottom	= (float)((nNativeWidth - m_oRectNative.Left) * dScale) + oMarginRect.Top;
				m_oRectDraw.Left		= (float)(m_oRectNative.Top * dScale) + oMarginRect.Left;
				m_oRectDraw.Right	= (float)(m_oRectNative.Bottom * dScale) + oMarginRect.Left;
			}
		}

		/// <summary>
		/// No rotation here: the scroll offset is taken off in native units before scaling. E.g.
		/// native Top 100, dScrollY 40, scale 2 and margin top 10 give draw Top 130.
		/// </summary>
		public void SetRectDrawFromNativeRect( RectF oMarginRect, double dScale, float dScrollX, float dScrollY )
		{
			if( dScale == 0.0 )
			{
				dScale = 1.0;
				App.e( "FormLocation.SetRectDrawFromNativeRect", "Scale is 0!" );
			}

			m_oRectDraw.Top	  	= (float)((m_oRectNative.Top-dScrollY) * dScale) + oMarginRect.Top;
			m_oRectDraw.Bottom	= (float)((m_oRectNative.Bottom-dScrollY) * dScale) + oMarginRect.Top;
			m_oRectDraw.Left		= (float)((m_oRectNative.Left-dScrollX) * dScale) + oMarginRect.Left;
			m_oRectDraw.Right	= (float)((m_oRectNative.Right-dScrollX) * dScale) + oMarginRect.Left;
		}



		//nNativeWidth and nNativeHeight are native (unscaled and unrotated) width and height
		public void SetRectNativeFromDrawRect( RectF oMarginRect, double dScale, int nRotate, int nNativeWidth, int nNativeHeight )
		{
			// A zero scale would divide by zero below, so 1 is used instead.
			if( dScale == 0.0 )
			{
				dScale = 1.0;
				App.e( "FormLocation.SetRectNativeFromDrawRect", "Scale is 0!" );
			}

			// Each branch inverts the matching branch of the rotating SetRectDrawFromNativeRect.
			// Using the 90 example there, draw Left 752 gives back native Bottom 792 - 752 = 40.
			if( nRotate == 0 )
			{
				m_oRectNative.Top	 	= (float)((m_oRectDraw.Top - oMarginRect.Top) / dScale);
				m_oRectNative.Bottom	= (float)((m_oRectDraw.Bottom - oMarginRect.Top) / dScale);
				m_oRectNative.Left		= (float)((m_oRectDraw.Left - oMarginRect.Left) / dScale);
				m_oRectNative.Right	= (float)((m_oRectDraw.Right - oMarginRect.Left) / dScale);
			}
			else if( nRotate == 90 )
			{
				m_oRectNative.Top	  	= (float)(nNativeHeight - ((m_oRectDraw.Right - oMarginRect.Left) / dScale));
				m_oRectNative.Bottom	= (float)(nNativeHeight - ((m_oRectDraw.Left - oMarginRect.Left) / dScale));
				// W - (W - x) reduces to x, so native Left is just the unshifted, unscaled draw
				// Top.
				m_oRectNative.Left		= (float)(nNativeWidth - (nNativeWidth - ((m_oRectDraw.Top - oMarginRect.Top) / dScale)));
				m_oRectNative.Right	= (float)(nNativeWidth - (nNativeWidth - ((m_oRectDraw.Bottom - oMarginRect.Top) / dScale)));
			}
			else if( nRotate == 180 )
			{
				m_oRectNative.Top	  	= (float)(nNativeHeight - ((m_oRectDraw.Bottom - oMarginRect.Top) / dScale));
				m_oRectNative.Bottom	= (float)(nNativeHeight - ((m_oRectDraw.Top - oMarginRect.Top) / dScale));
				m_oRectNative.Left		= (float)(nNativeWidth - ((m_oRectDraw.Right - oMarginRect.Left) / dScale));
				m_oRectNative.Right	= (float)(nNativeWidth - ((m_oRectDraw.Left - oMarginRect.Left) / dScale));
			}
			else if( nRotate == 270 )
			{
				m_oRectNative.Bottom	= (float)(nNativeHeight - (nNativeHeight - ((m_oRectDraw.Right - oMarginRect.Left) / dScale)));
				m_oRectNative.Top	  	= (float)(nNativeHeight - (nNativeHeight - ((m_oRectDraw.Left - oMarginRect.Left) / dScale)));
				m_oRectNative.Right	= (float)(nNativeWidth - ((m_oRectDraw.Top - oMarginRect.Top) / dScale));
				m_oRectNative.Left		= (float)(nNativeWidth - ((m_oRectDraw.Bottom - oMarginRect.Top) / dScale));
			}	
		}
	}
}
