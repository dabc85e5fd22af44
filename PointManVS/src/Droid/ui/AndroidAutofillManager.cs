/*
 * Asks the Android autofill service to commit its current autofill session, and is registered as
 * the Xamarin.Forms dependency for CrossAutofillManager. Any failure is logged through App.e
 * rather than thrown.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Autofill;
using Java.Lang;
using Application = Android.App.Application;
using PointManVS.ui;
using AutofillManager = Android.Views.Autofill.AutofillManager;
using Class = Java.Lang.Class;

[assembly: Xamarin.Forms.Dependency(typeof(PointManVS.Droid.ui.AndroidAutofillManager))]

namespace PointManVS.Droid.ui
{
	public class AndroidAutofillManager : CrossAutofillManager
	{
		public AndroidAutofillManager()
		{
			
		}
		public void Commit()
		{
			try
			{
				// AutofillManager exists only from API 26 (Oreo), so older devices skip the lookup
				// entirely.
				if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
				{
					AutofillManager oManager = (AutofillManager)Application.Context.GetSystemService(Class.FromType(typeof(AutofillManager)));
					oManager.Commit();
				}
			}
			catch (System.Exception e)
			{
				App.e("AndroidAutofillManager.Commit", e);
			}
		}
	}
}
