/*
 * Builds HTTP requests for the authentication, email-confirmation and registration services, sends
 * them in the background, and reports the parsed JSON reply through a callback. It also keeps
 * login names and passwords in the Android AccountManager. Each run method pairs a get method with
 * a RequestAsyncJSON task: the get method builds a ZalbeZoAuthRequest holding the request and any
 * body, the task's RunInBackground calls SendRequest, and its OnPostExecute calls the callback.
 * The service URLs are static fields shared by all requests, so setApiUrl must run first, because
 * until then they hold bare names that System.Uri rejects as relative.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Android.Accounts;
using Android.OS;
using PointManVS.json;
using PointManVS.Droid.auth;
using PointManVS.model;
using PointManVS.utils;
using AsyncTask = PointManVS.utils.AsyncTask;
using HttpWebRequest = System.Net.HttpWebRequest;
using HttpWebResponse = System.Net.HttpWebResponse;
using StreamReader = System.IO.StreamReader;
using WebException = System.Net.WebException;
using WebRequest = System.Net.WebRequest;

namespace PointManVS.auth
{
	/// <summary>
	/// This class contains the login credentials returned by the page authentication.
	/// </summary>
	public class ZalbeZoAuthPageResult:BasePageResult
	{
		public String Login { get; set; }
		/// <summary>
		/// szLogin defaults to an empty string, so a result built from a PageResult alone carries
		/// an empty Login.
		/// </summary>
		public ZalbeZoAuthPageResult(PageResult oResult, String szLogin = "") : base(oResult)
		{
			Login = szLogin;
		}
	}

	/// <summary>
	/// Pairs a prepared request with the bytes SendRequest writes to its request stream.
	/// m_aPostData stays null for the email-confirmation requests, whose parameters travel in the
	/// query string, and SendRequest then writes no body.
	/// </summary>
	public class ZalbeZoAuthRequest
	{
		public HttpWebRequest	m_oRequest;
		public byte[]			m_aPostData;
	}

	/// <summary>
	/// This class implements the data transfer for authentication.
	/// </summary>
	public class ZalbeZoAuthData
	{
		protected const String	MIME_JSON = "application/json";
		protected const String	HTTP_POST = "POST";
		protected const String	APP_SERVER_LOCAL				= "Local";
		/// <summary>
		/// The callback gets a parsed JSONObject with false on HTTP 200. It gets null with false
		/// when SendRequest recognised a rejected login or a failed registration. It gets null with
		/// true when sending or reading threw, or when runAuthenticate could not build the request.
		/// </summary>
		public delegate void OnAuthListener_onAuthComplete(JSONObject oReturn, Boolean bNetworkError);
		/// <summary>
		/// URLs for authentication and registration services
		/// </summary>
		protected static String AUTH_URL						= "AuthX";
		protected static String GEOSERVER_API_URL				= "";
		protected static String LOCAL_REGISTRATION_URL			= "RegisterPointMan";
		protected static String LOCAL_SEND_EMAIL_CONFIRMATION_URL = "SendRegisterEmail";
		protected static String LOCAL_VERIFY_EMAIL_CONFIRMATION_URL = "VerifyRegisterEmail";
		public	const String ACCOUNT_TYPE = "com.zenletix.auth.te";
		public	const String AUTHTOKEN_TYPE = "com.zenletix.auth.te";

		/// <summary>
		/// Each path is appended directly to szUrl, so szUrl should end with a separator: a base
		/// ending in "/" gives base/geo/AuthX for authentication and base/Local/RegisterPointMan
		/// for registration.
		/// </summary>
		public static void setApiUrl(String szUrl)
		{
			GEOSERVER_API_URL = szUrl + "geo/";
			AUTH_URL = GEOSERVER_API_URL + "AuthX";
			LOCAL_REGISTRATION_URL = szUrl + "Local/RegisterPointMan";
			LOCAL_SEND_EMAIL_CONFIRMATION_URL = szUrl + "Local/SendRegisterEmail";
			LOCAL_VERIFY_EMAIL_CONFIRMATION_URL = szUrl + "Local/VerifyRegisterEmail";
		}
		/// <summary>
		/// A case-sensitive comparison with "Local"; a null szServer throws.
		/// </summary>
		public static Boolean isLocalServer(String szServer)
		{
			return szServer.CompareTo (APP_SERVER_LOCAL) == 0;
		}

		/// <summary>
		/// Gets the TE server name in the full account name.
		/// </summary>
		/// <returns>The server name.</returns>
		/// <param name="szFullAccountName">Full account name containing ESERVER\username.</param>
		public static String getServerName(String szFullAccountName)
		{
			String szServerName = "";
			String szAccountName = szFullAccountName;
			// Splits at the first backslash: "SRV\bob" gives "SRV", "\bob" gives "", and a name
			// with no backslash also gives "".
			int iPos = szAccountName.IndexOf ('\\');
			if (iPos >= 0)
			{
				szServerName = szAccountName.Substring(0, iPos);
			}
			return szServerName;
		}

		/// <summary>
		/// Gets the TE user name in the full account name.
		/// </summary>
		/// <returns>The user name.</returns>
		/// <param name="szFullAccountName">Full account name containing ESERVER\username.</param>
		public static String getUserName(String szFullAccountName)
		{
			String szUserName = "";
			String szAccountName = szFullAccountName;
			// Takes everything after the first backslash: "SRV\bob\x" gives "bob\x". Without a
			// backslash the result is empty rather than the whole name.
			int iPos = szAccountName.IndexOf ('\\');
			if (iPos >= 0)
			{
				szUserName = szAccountName.Substring(iPos + 1);
			}
			return szUserName;
		}

		/// <summary>
		/// Handles the authentication service asynchronously.
		/// </summary>
		/// <param name="szServer">Server name.</param>
		/// <param name="szUserName">User name.</param>
		/// <param name="szPassword">Password.</param>
		/// <param name="fnCallback">callback function.</param>
		public static void runAuthenticate (string szServer, string szUserName, string szPassword, OnAuthListener_onAuthComplete fnCallback )
		{
			try
			{
				RequestAsyncJSON rd = new RequestAsyncJSON (getAuthenticate (szServer, szUserName, szPassword), fnCallback);
				rd.start();
			}
			catch (Exception ex)
			{
				App.e ("ZalbeZoAuthData.runAuthenticate", ex);
				// Only failures while building or starting the task reach here, since the request
				// itself runs later in the task. The callback is then called at once with null and
				// the network-error flag, so the caller still gets a reply.
				fnCallback.Invoke (null, true);	// network-connection-error
			}
		}

		public static void runSendEmailConfirmation(string szEmail, OnAuthListener_onAuthComplete fnCallback)
		{
			try
			{
				RequestAsyncJSON rd = new RequestAsyncJSON(getSendEmailConfirmation(szEmail), fnCallback);
				rd.start();
			}
			catch (Exception ex)
			{
				// Errors while building this request are passed to App.e, and the callback is not
				// called.
				App.e("ZalbeZoAuthData.runSendEmailConfirmation", ex);
			}
		}

		public static void runVerifyEmailConfirmation(string szEmail, string szCode, OnAuthListener_onAuthComplete fnCallback)
		{
			try
			{
				RequestAsyncJSON rd = new RequestAsyncJSON(getVerifyEmailConfirmation(szEmail, szCode), fnCallback);
				rd.start();
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.runVerifyEmailConfirmation", ex);
			}
		}

		public static void runLocalRegistration(string szUser, string szFirstName, string szLastName, string szEmail, string szPhone, string szCompany, string szReferral,
												OnAuthListener_onAuthComplete fnCallback)
		{
			try
			{
				RequestAsyncJSON rd = new RequestAsyncJSON (getLocalRegistration(szUser, szFirstName, szLastName, szEmail, szPhone, szCompany, szReferral), fnCallback);
				rd.start();
			}
			catch (Exception ex)
			{
				App.e ("ZalbeZoAuthData.runLocalRegistration", ex);
			}
		}

		public static ListHash<UserAccount> getAccounts()
		{
			ListHash<UserAccount> oAccounts = new ListHash<UserAccount> ();
			try
			{
				// Any exception is passed to App.e, and the accounts added before it are still
				// returned.
				AccountManager am = AccountManager.Get(App.get().getContext());
				if (am != null)
				{
					Account[] aAccounts = am.GetAccountsByType(ACCOUNT_TYPE);
					for (int i = 0; i < aAccounts.Length; i++)
					{
						// Accounts of this type whose names start with NTRIP\ are left out of the
						// list.
						if (!aAccounts[i].Name.StartsWith("NTRIP\\"))		// Ignore NTRIP accounts
						{
							UserAccount oAccount = new UserAccount();
							oAccount.m_szName = aAccounts[i].Name;
							// Keyed by the full account name, which getServerName and getUserName
							// can split.
							oAccounts.put(oAccount.m_szName, oAccount);
						}
					}
				}
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.getAccounts", ex);
			}
			return oAccounts;
		}

		public static bool putSecAccount(String szID, String szPass)
		{
			bool bResult = false;
			try
			{
				AccountManager am = AccountManager.Get(App.get().getContext());
				if (am != null)
				{
					// The password is stored in the form returned by ZalbeZoAuthCrypto.encrypt,
					// for both new and existing accounts.
					String szEncPass = ZalbeZoAuthCrypto.encrypt(szPass);
					Account accNew = new Account(szID, ACCOUNT_TYPE);
					Bundle options = new Bundle();
					bool bExisting = false;
					// Looks for an account of this type named exactly szID (case-sensitive
					// CompareTo) to choose between adding and updating.
					Account[] aAccounts = am.GetAccountsByType(ACCOUNT_TYPE);
					for (int i = 0; i < aAccounts.Length; i++)
					{
						if (szID.CompareTo(aAccounts[i].Name) == 0)
						{
							bExisting = true;
							break;
						}
					}

					if (!bExisting)
					{
						// bResult comes from AddAccountExplicitly, so it is false if the account
						// could not be added. options is an empty Bundle, so no user data is
						// stored.
						bResult = am.AddAccountExplicitly(accNew, szEncPass, options);
					}
					else
					{
						// An existing account only has its password replaced. accNew can stand for
						// it because Android accounts compare equal by name and type.
						am.SetPassword(accNew, szEncPass);
						bResult = true;
					}
				}
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.putSecAccount", ex);
			}
			// false also covers a null AccountManager and any exception.
			return bResult;
		}

		public static UserAccount getSecAccount(String szAccountName)
		{
			return null;
		}
		public static ZalbeZoAuthRequest getAuthenticate(String szServer, String szUserName, String szPassword)
		{
			try
			{
				JSONObject body = new JSONObject ();
				// The body is a UTF-8 JSON object with user and password. ContentLength is set
				// from its byte count, which SendRequest must then write in full.
				body.Put ("user", szUserName);
				body.Put ("password", szPassword);
				byte[] postdata = System.Text.Encoding.UTF8.GetBytes(body.ToString());
				App.e ("ZalbeZoAuthData.getAuthenticate", AUTH_URL);
				HttpWebRequest webrequest;
				webrequest			= (HttpWebRequest)WebRequest.Create(new System.Uri(AUTH_URL));
				webrequest.Method		= HTTP_POST;
				webrequest.ContentType	= MIME_JSON;
				webrequest.ContentLength= postdata.Length;
				return new ZalbeZoAuthRequest () { m_oRequest = webrequest, m_aPostData = postdata };
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.getAuthenticate", ex);
				throw ex;
			}
		}
		public static ZalbeZoAuthRequest getSendEmailConfirmation(String szEmail)
		{
			try
			{
				// Email and device id go in the query string, each through StrUtils.encodeUrl.
				// ContentLength 0 and a null m_aPostData make this a POST with an empty body.
				HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new System.Uri(LOCAL_SEND_EMAIL_CONFIRMATION_URL
					+ "?szEmail=" + StrUtils.encodeUrl(szEmail)+ "&szDeviceID=" + StrUtils.encodeUrl(UidUtils.deviceUid()) ));
				oRequest.Method = HTTP_POST;
				oRequest.ContentLength = 0;
				return new ZalbeZoAuthRequest() { m_oRequest = oRequest };
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.getSendEmailConfirmation", ex);
				throw ex;
			}
		}
		public static ZalbeZoAuthRequest getVerifyEmailConfirmation(String szEmail, string szCode)
		{
			try
			{
				// Same shape as getSendEmailConfirmation, with szCode added as a third encoded
				// query parameter.
				HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(new System.Uri(LOCAL_VERIFY_EMAIL_CONFIRMATION_URL
					+ "?szEmail=" + StrUtils.encodeUrl(szEmail) + "&szDeviceID=" + StrUtils.encodeUrl(UidUtils.deviceUid())+ "&szCode=" + StrUtils.encodeUrl(szCode)));
				
				oRequest.Method = HTTP_POST;
				oRequest.ContentLength = 0;
				return new ZalbeZoAuthRequest() { m_oRequest = oRequest };
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.getSendEmailConfirmation", ex);
				throw ex;
			}
		}

		public static ZalbeZoAuthRequest getLocalRegistration(String szUser, String szFirstName, String szLastName, String szEmail,
																String szPhone, String szCompany, String szReferral)
		{
			try
			{
				JSONObject oData = new JSONObject ();
				oData.Put ("username", szUser);
				oData.Put ("firstname", szFirstName);
				oData.Put ("lastname", szLastName);
				oData.Put ("email", szEmail);
				oData.Put ("phone", szPhone);
				oData.Put ("company", szCompany);
				oData.Put ("referral", szReferral);
				// The id from UidUtils.deviceUid is sent with the user's details, as the
				// szDeviceID parameter is in the email-confirmation requests.
				oData.Put ("deviceid", UidUtils.deviceUid ());
				byte[] postdata = Encoding.UTF8.GetBytes(oData.ToString());
				HttpWebRequest request	= (HttpWebRequest)WebRequest.Create(new System.Uri(LOCAL_REGISTRATION_URL));
				request.Method			= HTTP_POST;
				request.ContentType		= MIME_JSON;
				request.ContentLength	= postdata.Length;
				return new ZalbeZoAuthRequest () { m_oRequest = request, m_aPostData = postdata };
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.getLocalRegistration", ex);
				throw ex;
			}
		}

		/// <summary>
		/// Synchronous counterpart of runAuthenticate: it calls SendRequest on the calling thread,
		/// so its return follows the same rules, including null for rejected credentials.
		/// </summary>
		public static JSONObject Authenticate(ZalbeZoAuthRequest oRequest)
		{
			try
			{
				App.e ("ZalbeZoAuthData.Authenticate", "Sending authentication request.");
				return SendRequest (oRequest);
			}
			catch (Exception ex)
			{
				App.e("ZalbeZoAuthData.Authenticate", ex);
				throw ex;
			}
		}

		protected static JSONObject SendRequest(ZalbeZoAuthRequest oDataRequest)
		{
			JSONObject	oResult			= null;
			try
			{
				Stream				sStream		= null;
				HttpWebResponse		response	= null;
				string				msg			= "";
				// The body must be written before GetResponse. With no body nothing is written,
				// and the request goes out with its ContentLength of 0.
				if (oDataRequest.m_aPostData != null)
				{
					Stream s = oDataRequest.m_oRequest.GetRequestStream();
					s.Write(oDataRequest.m_aPostData, 0, oDataRequest.m_aPostData.Length);
					s.Close();
				}
				try
				{
					// GetResponse throws WebException for HTTP error statuses. For a protocol
					// error the attached response is kept so its error body can be read below; any
					// other failure, such as no connection, is rethrown.
					response = (HttpWebResponse)oDataRequest.m_oRequest.GetResponse();
				}
				catch (WebException e2){
					if (e2.Status == WebExceptionStatus.ProtocolError){
						response = e2.Response as HttpWebResponse;
						msg = e2.Message;
					}
					if (response == null){
						throw e2;
					}
				}
				// Only status 200 counts as success. The body must be a single JSON object, or the
				// cast throws and RequestAsyncJSON reports a network error.
				if ((int) response.StatusCode == 200)
				{
					sStream = response.GetResponseStream();
					JSONTokener tok = new JSONTokener(new StreamReader(sStream).ReadToEnd());
					oResult = (JSONObject) tok.NextValue();
					sStream.Close();
				}
				else
				{
					sStream = response.GetResponseStream();
					if (sStream != null)
					{
						try
						{
							String szErrorData = new StreamReader(sStream).ReadToEnd();
							App.e ("Auth", szErrorData);
							JSONTokener oToken = new JSONTokener(szErrorData);
							// Expects an error body shaped like
							// {"error":{"code":401,"errors":[{"message":...,"reason":"authError"}]}}.
							// Any exception while reading it is passed to App.e, and the reply is
							// then handled as unrecognised.
							JSONObject oError = JsonUtils.getChild ((JSONObject)oToken.NextValue (), "error");
							int iCode = JsonUtils.getInt (oError, "code");
							JSONObject oErrors = JsonUtils.getChild (JsonUtils.getArray (oError, "errors"), 0);
							String szMessage = JsonUtils.getString (oErrors, "message");
							String szReason = JsonUtils.getString (oErrors, "reason");
							// Code 401 or 221 with reason authError means rejected credentials:
							// null is returned instead of throwing, so the callback gets null with
							// the network-error flag still false.
							if ((iCode == 401 || iCode == 221) && "authError".Equals (szReason))
							{
								App.e ("Auth.SendRequest", "Invalid user name or password");
								sStream.Close();
								response.Close();
								return null;
							}
							else if ("invalid".Equals (szReason) && "PointMan user registration failed".Equals (szMessage))
							{
								App.e ("Auth.SendRequest", "PointMan user registration failed");
								sStream.Close();
								response.Close();
								return null;
							}
						}
						catch (Exception ex)
						{
							App.e("Auth.SendRequest", ex);
						}
						sStream.Close();
					}
					App.e ("Auth.SendRequest", oDataRequest.m_oRequest.RequestUri.ToString ());
					App.e ("Auth.SendRequest", msg);
					// Every other non-200 reply ends in an exception carrying the WebException
					// message. That message is empty when the response did not come through a
					// WebException.
					throw new Exception(msg);
				}
			}
			catch (Exception ex)
			{
				App.e ("Auth.SendRequest", ex);
				throw ex;
			}
			return oResult;
		}
		/// <summary>
		/// Runs one prepared request through SendRequest and hands the result to the callback. The
		/// fields carry the result and the error flag from RunInBackground to OnPostExecute.
		/// </summary>
		private class RequestAsyncJSON : AsyncTask
		{
			public JSONObject		m_oReturn;
			public Boolean			m_bNetworkError;
			protected OnAuthListener_onAuthComplete	m_fnCallback;
			protected ZalbeZoAuthRequest	m_oDataRequest;

			public RequestAsyncJSON (ZalbeZoAuthRequest oDataRequest, OnAuthListener_onAuthComplete fnCallback)
			{
				m_oDataRequest = oDataRequest;
				m_fnCallback	= fnCallback;
			}

			public void start()
			{
				Execute ();
			}

			override protected Boolean RunInBackground()
			{
				try
				{
					m_oReturn = ZalbeZoAuthData.SendRequest(m_oDataRequest);
					return true;
				}
				catch (Exception ex)
				{
					// Any exception from SendRequest sets this flag, so a non-200 reply that
					// SendRequest did not recognise is reported the same way as a lost connection.
					m_bNetworkError = true;
					App.e ("Auth.RequestAsyncJSON.doInBackground", ex);
				}
				return false;
			}

			override protected void OnPostExecute(Boolean bResult)
			{
				try
				{
					// The callback gets the stored fields rather than bResult. An exception it
					// throws is passed to App.e and goes no further.
					m_fnCallback (m_oReturn, m_bNetworkError);
				}
				catch (Exception ex)
				{
					App.e ("Auth.RequestAsyncJSON.onPostExecute", ex);
				}
			}
		}
	}

	public class ConfirmAccountPageArgs
	{
		public List<BasePage> 	m_aPrevPages;
	}
}
