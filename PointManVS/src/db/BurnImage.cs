/*
 * Holds one lazily created image-burning object, a BurnImageDroid, behind get(). The base burn,
 * resize, PDF and JDF-to-PDF methods take their parameters but do nothing, so every effect comes
 * from the object that get() returns.
 */
using System.Collections.Generic;

using Xamarin.Forms;

using PointManVS.auth;
using PointManVS.model;
using PointManVS.utils;

namespace PointManVS.db {
	class BurnImage {
		private static BurnImage g_oThis;
		public static BurnImage get ()
		{
			if (g_oThis == null) {
				g_oThis = new PointManVS.Droid.db.BurnImageDroid ();
			}
			return g_oThis;
		}

		public virtual void Burn (int nFileIndex, PlaceMarkData oData, string szImageFileIn, string szImageFileOut, int nWidth)
		{
		}

		public virtual void SizeBurn (string szImageFileIn, string szImageFileOut, int nWidth)
		{
		}

		/// <summary>
		/// Callback that receives progress text during the PDF-related burns.
		/// </summary>
		public delegate void BurnImage_OnProgress (string szMsg);
		public virtual void BurnPdf (string szProgFileName, string szPdfFile, string szImageBaseFileOut, int nWidth, List<string> aOutFiles, BurnImage_OnProgress oCallback)
		{
		}

		public virtual void BurnJdf2Pdf (string szProg, string szDir, string szPdfFile, string szJdfFile, string szHtmlFile, BurnImage_OnProgress oCallback)
		{
		}
	}
}
