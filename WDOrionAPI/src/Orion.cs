using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Threading;
using System.Reflection;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using WDHttpHelper;

using WDOrionAPI.Serializable;
using WDOrionAPI.Concrete;

namespace WDOrionAPI
{
	/// <summary>
	/// Orion is a class that provides methods to communicate with a Orion device.
	/// Methods provided include the authentication process as well as REST
	/// support for all major directory and file IO.
	/// </summary>
	/// <remarks>
	/// AcceptEULA and SetRemoteAccess are generally called in sequence during initial provisioning of the device.
	/// </remarks>
	[Orion("default")]
	public class Orion : IOrion, IDisposable
	{
		#region Enumerations
		/// <summary>
		/// Enumeration of possible results of a "create user" opertaion.
		/// </summary>
		public enum CreateOrRenameUserResult
		{
			Successful = 0,
			FailedBecauseUsernameAlreadyExists = 1,
			FailedBecauseUnknownError = 2
		};

		/// <summary>
		/// Enumeration of possible results of a "create remote user account" opertaion.
		/// </summary>
		public enum CreateRemoteUserAccountResult
		{
			NewAccountCreated = 0,
			AccountAlreadyExists = 1,
			AccountCreationFailed = 2
		}
		#endregion  Enumerations

		#region Public constants
		/// <summary>
		/// The trailing '/' lets relative names such as "login" resolve under this path. The same
		/// text is part of the hashed string in GetDownloadURL.
		/// </summary>
		protected const string API_VERSION = "/api/1.0/rest/";
		protected const string RESULT_STATUS_TRUE = "true";
		protected const string RESULT_STATUS_SUCCESS = "success";
		protected const string RESULT_STATUS_YES = "yes";
		#endregion  Public constants

		#region Protected/private constants
		protected const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
		protected const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
		protected const uint SEVERITY_ERROR = 1;
		protected const uint FACILITY_WIN32 = 7;
		protected const uint FILE_END = 2;
		#endregion  Protected/private constants

		#region Protected fields
		protected string _deviceUserID;
		protected string _deviceUserAuthCode;
		protected string _authParams = string.Empty;
		#endregion  Protected fields

		#region Static
		static private WDLog.Logger _logger;
		#endregion  Static

		#region Public properties
		public Boolean UseCookies { get; set; }
		public string LocalUsername { get; set; }
		public string LocalPassword { get; set; }
		public Boolean LogoutOnDispose { get; set; }

		/// <summary>
		/// Gets the last poll time.
		/// </summary>
		/// <value>The last poll time.</value>
		public uint LastPollTime { get; protected set; }

		/// <summary>
		/// Gets and sets the web request timeout (in millisecond).  Default value -1 represents infinite timeout.
		/// </summary>
		/// <value>The timeout.</value>
		public int Timeout
		{
			get { return _httpHelper.WebRequestTimeout; }
			set { _httpHelper.WebRequestTimeout = value; }
		}

		/// <summary>
		/// Returns the HTTP status code of the last server invocation.
		/// </summary>
		/// <value>HTTP status code of last server invocation.</value>
		public HttpStatusCode LastHttpStatusCode
		{
			get { return _httpHelper.LastHttpStatusCode; }
		}

		/// <summary>
		/// Gets or sets the URI to the Orion device.
		/// </summary>
		/// <value>URI of the Orion device.</value>
		public Uri URLToUse { get; set; }

		/// <summary>
		/// Gets or sets the device user id.
		/// </summary>
		/// <value>The device user id.</value>
		public string DeviceUserID 
		{
			get { return _deviceUserID; }
			set
			{
				_deviceUserID = GetString(value);

				// Compose the auth parameters string for later use.
				if (!string.IsNullOrEmpty(DeviceUserID) && !string.IsNullOrEmpty(DeviceUserAuthCode))
					_authParams = string.Format("device_user_id={0}&device_user_auth_code={1}", DeviceUserID, DeviceUserAuthCode);
			}
		}

		/// <summary>
		/// Gets or sets the device user authentication code.
		/// </summary>
		/// <value>The device user auth code.</value>
		public string DeviceUserAuthCode 
		{ 
			get { return _deviceUserAuthCode; }
			set
			{
				_deviceUserAuthCode = GetString(value);

				// Compose the auth parameters string for later use.
				if (!string.IsNullOrEmpty(DeviceUserID) && !string.IsNullOrEmpty(DeviceUserAuthCode))
					_authParams = string.Format("device_user_id={0}&device_user_auth_code={1}", DeviceUserID, DeviceUserAuthCode);
			}
		}
		public bool LoginSuccess { get; set; }
		#endregion  Public properties

		#region Public methods

		/// <summary>
		/// Gets the firmware version
		/// </summary>
		/// <returns></returns>
		public Version GetFirmwareVersion()
		{
			Version fwVersion = null;
			string param = "version";

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, null, true);
			FWVersion fwVersionObj = _httpHelper.GetResponseObject(request, typeof(FWVersion), null, null, true) as FWVersion;
			if (fwVersionObj != null && !string.IsNullOrEmpty(fwVersionObj.Firmware))
			{
				string [] fwVersions = fwVersionObj.Firmware.Split(new char[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
				if (fwVersions.Length >= 4)
				{
					fwVersion = new Version(string.Format("{0}.{1}.{2}.{3}", fwVersions[0], fwVersions[1], fwVersions[2], fwVersions[3]));
				}
				else if (fwVersions.Length >= 3)
				{
					fwVersion = new Version(string.Format("{0}.{1}.{2}.0", fwVersions[0], fwVersions[1], fwVersions[2]));
				}
			}
			return fwVersion;
		}

		/// <summary>
		/// Retrieve all the firmware update information from the Update Server.
		/// 
		/// </summary>
		/// <returns>true on case of success; or false on case of failure</returns>
		/// <remarks>
		/// This API need to be called to check for update information.
		/// Once the update information is retreived from the update server, an update can be
		/// initiated by calling the API StartFirmwareUpdate().
		/// </remarks>
		public bool RetrieveFirmwareUpdateInformationFromUpdateServer()
		{
			const string param = "firmware_info";

			var request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			var doc = _httpHelper.GetResponseXmlDocument(request);

			if (doc != null)
			{
				var statusNode = doc.SelectSingleNode("/firmware_info/status");
				if (statusNode != null)
				{
					return (IsSuccess(statusNode.InnerText));
				}
			}

			return false;
		}

		/// <summary>
		/// Gets cached firmware update information
		/// </summary>
		/// <returns></returns>
		public FirmwareUpdateInformation GetCachedFirmwareUpdateInformation()
		{
			FirmwareUpdateInformation firmwareInfo = null;

			const string param = "firmware_info";

			var request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			firmwareInfo = _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateInformation), verboseBody: true) as FirmwareUpdateInformation;

			return firmwareInfo;
		}

		/// <summary>
		/// Starts the firmware update.
		/// </summary>
		/// <param name="urlToFirmwareImage">Url for the firmware image</param>
		/// <returns>true on case of success; or false on case of failure</returns>
		/// <remarks>
		/// This API will start an update only if a firmware update information/details have
		/// already been downloaded from the update server.  The update can be monitored by using the API GetFirmwareUpdateProgress().
		/// </remarks>
		public bool StartFirmwareUpdate(string urlToFirmwareImage)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("image", urlToFirmwareImage);

			string param = string.Format("firmware_update?{0}", _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			var request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			var doc = _httpHelper.GetResponseXmlDocument(request);

			if (doc != null)
			{
				var statusNode = doc.SelectSingleNode("/firmware_update/status");
				if (statusNode != null)
				{
					return (IsSuccess(statusNode.InnerText));
				}
			}

			return false;
		}

		/// <summary>
		/// Gets the firmware update progress in percentages. 
		/// </summary>
		/// <returns>FirmwareUpdateProgress object containing status, status description and progress in percentage if successful; null otherwise</returns>
		public FirmwareUpdateProgress GetFirmwareUpdateProgress()
		{
			FirmwareUpdateProgress progress = null;
			string param = "firmware_update";
			param = GetAuthParams(param);

			var request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			progress = _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateProgress), verboseBody: true) as FirmwareUpdateProgress;

			return progress;
		}

		/// <summary>
		/// Gets the system information
		/// </summary>
		/// <returns>System information if successful; null otherwise</returns>
		public SystemInformation GetSystemInformation()
		{
			SystemInformation systemInfo = null;
			const string param = "system_information";

			var request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			var doc = _httpHelper.GetResponseXmlDocument(request);
			if (doc != null)
			{
				systemInfo = new SystemInformation();
				systemInfo.Manufacturer = GetFieldData(doc, "/system_information/manufacturer");
				systemInfo.ManufacturerUrl = GetFieldData(doc, "/system_information/manufacturer_url");
				systemInfo.ModelDescription = GetFieldData(doc, "/system_information/model_description");
				systemInfo.ModelName = GetFieldData(doc, "/system_information/model_name");
				systemInfo.ModelUrl = GetFieldData(doc, "/system_information/model_url");
				systemInfo.ModelNumber = GetFieldData(doc, "/system_information/model_number");
				systemInfo.HostName = GetFieldData(doc, "/system_information/host_name");
				systemInfo.Capacity = GetFieldData(doc, "/system_information/capacity");
				systemInfo.SerialNumber = GetFieldData(doc, "/system_information/serial_number");
				systemInfo.MasterDriveSerialNumber = GetFieldData(doc, "/system_information/master_drive_serial_number");
				systemInfo.MacAddress = GetFieldData(doc, "/system_information/mac_address");
				systemInfo.Uuid = GetFieldData(doc, "/system_information/uuid");
				systemInfo.WD2GoServer = GetFieldData(doc, "/system_information/wd2go_server");
				systemInfo.DLNAServer = GetFieldData(doc, "/system_information/dlna_server");
			}
			return systemInfo;
		}

		/// <summary>
		/// Gets the system state such as build stamp, drive status
		/// </summary>
		/// <returns>complete drive status if successful; null otherwise</returns>
		public SystemState GetSystemState()
		{
			SystemState systemState = null;
			const string param = "system_state";

			var request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			systemState = _httpHelper.GetResponseObject(request, typeof(SystemState), verboseBody: true) as SystemState;

			return systemState;
		}

		/// <summary>
		/// Gets Internet access status
		/// </summary>
		/// <param name="destination">URL destination to test connectivity; default is empty</param>
		/// <returns>true if device is connected to the Inernet; false otherwise</returns>
		public bool GetInternetAccess(string destination = "")
		{
			Boolean connected = false;
			// An empty destination still leaves a trailing slash: "internet_access/".
			string param = "internet_access/" + destination;

			var request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);
			if (doc != null)
			{
				XmlNode connectivityNode = doc.SelectSingleNode("/internet_access/connectivity");
				if (connectivityNode != null)
				{
					connected = IsTrue(connectivityNode.InnerText);
				}
			}
			return connected;
		}

		/// <summary>
		/// Gets the owner configuration details
		/// </summary>
		/// <returns></returns>
		public OwnerConfiguration GetOwnerConfiguration()
		{
			OwnerConfiguration ownerConfiguration = null;
			string param = "owner_configuration";

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			ownerConfiguration = _httpHelper.GetResponseObject(request, typeof(OwnerConfiguration), verboseBody: true) as OwnerConfiguration;

			return ownerConfiguration;
		}

		/// <summary>
		/// Gets the indication if the EULA has been accepted.
		/// </summary>
		/// <returns>true if EULA accepted; false otherwise</returns>
		public Boolean IsEULAAccepted()
		{
			// Once seen as accepted, the result is cached and the device is not asked again.
			if (_isEULAAAccepted)
				return true;

			string addr = "eula_acceptance";
			addr = GetAuthParams(addr);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, addr, verboseBody: true);

			// 404 is passed as an expected status. A null result means "not accepted".
			EulaAcceptance eulaResult = _httpHelper.GetResponseObject(request, typeof(EulaAcceptance), new HttpStatusCode[] { HttpStatusCode.NotFound }, verboseBody: true) as EulaAcceptance;

			if (eulaResult != null && IsYes(eulaResult.Accepted))
			{
				_isEULAAAccepted = true;
			}
			return _isEULAAAccepted;
		}

		/// <summary>
		/// Accepts the EULA.
		/// </summary>
		public virtual void AcceptEULA()
		{
			if (IsEULAAccepted())
				return;

			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("accepted", RESULT_STATUS_YES);

			string addr = string.Format("eula_acceptance?{0}", _httpHelper.GetParameters(parameters));

			addr = GetAuthParams(addr);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, addr, "POST", verboseBody: true);

			 _httpHelper.GetResponseObject(request, verboseBody: true);
			// The flag is set once the POST returns without throwing; the response body is not
			// checked.
			_isEULAAAccepted = true;
		}

		/// <summary>
		/// Gets the storage usage info.
		/// </summary>
		/// <returns></returns>
		public StorageUsage GetStorageUsage()
		{
			StorageUsage storageUsage= null;
			string param = "storage_usage";
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);
			storageUsage = _httpHelper.GetResponseObject(request, typeof(StorageUsage), verboseBody: true) as StorageUsage;

			return storageUsage;
		}

		/// <summary>
		/// Gets the auto update firmware.
		/// </summary>
		/// <returns></returns>
		public FirmwareUpdateConfig GetAutoUpdateFirmware()
		{
			FirmwareUpdateConfig firmwareUpdateConfig = null;

			// No adminUserName or adminPassword
			string param = "firmware_update_configuration";
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);
			firmwareUpdateConfig = _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateConfig), verboseBody: true) as FirmwareUpdateConfig;

			return firmwareUpdateConfig;
		}

		/// <summary>
		/// Sets the auto update firmware.
		/// </summary>
		/// <param name="enabled"></param>
		/// <param name="adminUserName"></param>
		/// <param name="adminPassword"></param>
		/// <param name="day"></param>
		/// <param name="hour"></param>
		public virtual void SetAutoUpdateFirmware(bool enabled, string adminUserName, string adminPassword, string day, string hour)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			// enabling autoupdate
			parameters.Add("auto_install", (enabled) ? "enable" : "disable");

			// Setting auto update day
			parameters.Add("auto_install_day", day);

			// Setting auto update hour
			parameters.Add("auto_install_hour", hour);

			string param = string.Format("firmware_update_configuration?{0}", _httpHelper.GetParameters(parameters));
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);
			FirmwareUpdateStatus firmwareUpdateConfigStatus = _httpHelper.GetResponseObject(request, typeof(FirmwareUpdateStatus), verboseBody: true) as FirmwareUpdateStatus;
			if (firmwareUpdateConfigStatus == null || !IsSuccess(firmwareUpdateConfigStatus.Status))
			{
				throw new System.Exception(string.Format("Set auto firmware update to {0} - failed", (enabled) ? bool.TrueString : bool.FalseString ));
			}
		}

		/// <summary>
		/// Returns true if remote access is enabled; false otherwise
		/// </summary>
		/// <returns>true if remote access is enabled; false otherwise</returns>
		public bool IsRemoteAccessEnabled()
		{
			string param = "device";
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			DeviceInfo deviceInfo = _httpHelper.GetResponseObject(request, typeof(DeviceInfo), verboseBody: true) as DeviceInfo;

			return (deviceInfo != null && IsTrue(deviceInfo.RemoteAccess));
		}

		/// <summary>
		/// Sets the remote access to on or off.
		/// </summary>
		/// <param name="allow">if set to <c>true</c> [allow].</param>
		public void SetRemoteAccess(bool allow)
		{
			// Only the enable case is skipped when already on. Disabling always sends the request.
			if (allow && IsRemoteAccessEnabled())
				return;

			Dictionary<string, string> parameters = new Dictionary<string, string>();
			// bool.ToString gives "True" or "False", lower-cased here to "true" or "false".
			parameters.Add("remote_access", allow.ToString().ToLower());

			string param = string.Format("device?{0}", _httpHelper.GetParameters(parameters));
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);
			DeviceStatus deviceStatus = _httpHelper.GetResponseObject(request, typeof(DeviceStatus), verboseBody: true) as DeviceStatus;
			if (deviceStatus == null || !IsSuccess(deviceStatus.Status))
			{
				// Throws on a missing response as well as on a non-success status.
				throw new System.Exception(string.Format("Set remote access to {0} - failed", allow));
			}
		}

		/// <summary>
		/// Gets the Device User Authentication Code (DAC).
		/// </summary>
		/// <returns>Device User Authentication Code</returns>
		public DeviceUserDAC GetDAC()
		{
			// Check if we are configured and remote access is enabled
			if ((URLToUse.HostNameType != UriHostNameType.Dns))
			{
				AcceptEULA();
				SetRemoteAccess(true);
			}

			DeviceUserDAC dac = null;

			// Get DAC + DeviceUserID (if it exists)
			string param = "device_user";
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "POST", verboseBody: true);

			dac = _httpHelper.GetResponseObject(request, typeof(DeviceUserDAC), verboseBody: true) as DeviceUserDAC;

			return dac;
		}

		/// <summary>
		/// Sets the device user.
		/// </summary>
		public void SetDeviceUser(uint type, string name, string application)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("type", type.ToString());
			parameters.Add("name", name);
			parameters.Add("application", application);

			// _authParams is put in by hand here, so GetAuthParams finds it already present and
			// adds nothing more.
			string param = string.Format("device_user/{0}?{1}&{2}", DeviceUserID, _authParams, _httpHelper.GetParameters(parameters));
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			_httpHelper.GetResponseObject(request, verboseBody:true);
		}

		/// <summary>
		/// Creates the remote user account.
		/// </summary>
		/// <param name="email">The email.</param>
		/// <param name="userID">The user ID.</param>
		/// <param name="fullName">The full name.</param>
		/// <returns></returns>
		public virtual CreateRemoteUserAccountResult CreateWD2goDeviceUser(string email, string userID = "", string fullName = "")
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("email", email);
			parameters.Add("user_id", userID);

			if (!string.IsNullOrEmpty(fullName))
			{
				// The full name is sent as "sender", and only when non-empty.
				parameters.Add("sender", fullName);
			}

			string param = string.Format("device_user?{0}", _httpHelper.GetParameters(parameters));
			param = GetAuthParams(param, true);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "POST", verboseBody: true);

			// In this class, any reply that does not throw counts as a new account.
			return GetResponseForCreateWD2goDeviceUser(request);
		}

		/// <summary>
		/// Gets the device description.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">The password.</param>
		/// <returns></returns>
		public DeviceDescription GetDeviceDescription(string userName, string password)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("owner", userName);

			// The password is trimmed, then Base64-encoded as ASCII.
			string param = GetString(password);
			parameters.Add("pw", EncodeToBase64(param));

			param = string.Format("device_description?{0}", _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			var request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);
			var deviceDescription = _httpHelper.GetResponseObject(request, typeof(DeviceDescription), verboseBody: true) as DeviceDescription;
			return deviceDescription;
		}

		/// <summary>
		/// Renames the hostname
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">The password.</param>
		/// <param name="newName">The new name.</param>
		/// <param name="newDescription">The new description.</param>
		/// <returns></returns>
		/// <exception cref="System.Exception">Rename hostname failed</exception>
		public virtual void RenameHostname(string userName, string password, string newName, string newDescription)
		{
			var request = GetRenameHostnameRequest(userName, password, newName, newDescription);

			_httpHelper.GetResponseObject(request, verboseBody: true);
		}

		public bool IsDeviceRegistered()
		{
			Boolean isRegistered = false;

			string param = "device_registration";
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);
			XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);

			if (doc != null)
			{
				XmlNode regNode = doc.SelectSingleNode("/device_registration/registered");
				if (regNode != null)
				{
					string reg = regNode.InnerText;
					isRegistered = (IsYes(reg) || IsTrue(reg));
				}
			}
			return isRegistered;
		}

		public void RegisterDevice(List<string> parameters)
		{
			// Values are positional: country, lang, first, last, email, option. Items past the
			// sixth are ignored.
			if (parameters.Count < 6)
			{
				throw new ArgumentException("Need 6 parameters");
			}

			Dictionary<string, string> param = new Dictionary<string, string>();

			param.Add("country", parameters[0]);
			param.Add("lang", parameters[1]);
			param.Add("first", parameters[2]);
			param.Add("last", parameters[3]);
			param.Add("email", parameters[4]);
			param.Add("option", parameters[5]);

			string request = string.Format("device_registration?{0}", _httpHelper.GetParameters(param));

			request = GetAuthParams(request);

			HttpWebRequest webRequest = _httpHelper.GetRequest(URLToUse, request, "POST", verboseBody: true);

			XmlDocument doc = null;

			try
			{
				doc = _httpHelper.GetResponseXmlDocument(webRequest);
			}
			catch (Exception e)
			{
				HttpStatusCode status;
				string response;

				_httpHelper.GetWebExceptionResponse(e, out response, out status);

				if (response.TrimStart().StartsWith("<"))
				{
					doc = new XmlDocument() { XmlResolver = null };
					doc.LoadXml(response);
				}

				if (doc != null)
				{
					XmlNode statusNode = doc.SelectSingleNode("/device_registration/error_message");
					if (statusNode != null && statusNode.InnerText.Contains("Device already registered"))
					{
						// Device is already registered
						return;
					}

					throw new Exception("Registration failed, HTTP status = " + this.LastHttpStatusCode);
				}

				throw e;
			}
		}

		public void LocalLogin(string userName, string password, TextWriter metrics = null)
		{
			// Both values are trimmed; null becomes empty.
			var adminUserName = GetString(userName);
			var adminPassword = GetString(password);

			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("username", adminUserName);
			parameters.Add("password", adminPassword);

	        var requestUrl = string.Format("local_login?{0}", _httpHelper.GetParameters(parameters));
			var request = _httpHelper.GetRequest(URLToUse, requestUrl, verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

			    var data = _httpHelper.GetResponseObject(request, typeof (LocalLogin), verboseBody: true) as LocalLogin;
			    // Failure throws, and the credentials below are stored only after a successful
			    // reply.
			    if (data == null || !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
			    // Metrics are written even when the call throws. stopWatch exists exactly when
			    // metrics is non-null.
			    if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}

			// Update login information
			LocalUsername = adminUserName;
			LocalPassword = adminPassword;
			LoginSuccess = true;
		}

		public string LocalLogin(TextWriter metrics = null)
		{
			return Login(URLToUse, metrics);
		}

		public string RemoteLogin(TextWriter metrics = null)
		{
			return Login(URLToUse, metrics);
		}

		public string Login(TextWriter metrics = null)
		{
			return Login(URLToUse, metrics);
		}

		public string Login(Uri url, TextWriter metrics = null)
		{
			string loginUserID = string.Empty;

			// new Uri(base, "/api/...") replaces any path on url, so the version is added only
			// when the url does not already contain it.
			Uri loginUrl = (url.ToString().Contains(API_VERSION)) ? url : new Uri(url, API_VERSION);

			string param = "login";
			// Login is always forced to carry credentials on the query, because no session cookie
			// exists yet.
			param = GetAuthParams(param, true);

			HttpWebRequest request = _httpHelper.GetRequest(loginUrl, param, verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				Login data = _httpHelper.GetResponseObject(request, typeof(Login), verboseBody: true) as Login;
				if (data != null && IsSuccess(data.Status))
				{
					loginUserID = data.UserId;
					LoginSuccess = true;
				}

				// Returns an empty string on a failed login instead of throwing; LoginSuccess
				// stays as it was.
				return loginUserID;
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void Logout(TextWriter metrics = null)
		{
			// Nothing is sent unless a login succeeded. Credentials are cleared only after a
			// successful reply.
			if (!LoginSuccess)
				return;

			string param = "logout";
			param = GetAuthParams(param, true);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				Logout data = _httpHelper.GetResponseObject(request, typeof(Logout), verboseBody: true) as Logout;
				if (data == null || !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}

			// Update login information
			LocalUsername = string.Empty;
			LocalPassword = string.Empty;
			LoginSuccess = false;
		}

		public uint UpdateFileModifiedTime(string path, uint modifiedTime, TextWriter metrics = null)
		{
			uint modifiedTimeResult = modifiedTime;

			// Preparations
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("mtime", modifiedTime.ToString());
			path = SetPath(path);

			string param = string.Format("file/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				FileMTime data = _httpHelper.GetResponseObject(request, typeof(FileMTime), verboseBody: true) as FileMTime;
				// Here a missing response throws, unlike the move, copy and delete calls, which
				// accept a null result.
				if (data == null || !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }

				modifiedTimeResult = data.MTime;

				return modifiedTimeResult;
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void MoveFile(string existingFile, string newFile, TextWriter metrics = null)
		{
			MoveFile(existingFile, newFile, true, metrics);
		}

		public void MoveFile(string existingFile, string newFile, bool overwrite, TextWriter metrics = null)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("new_path", newFile);
			parameters.Add("overwrite", overwrite.ToString().ToLower());

			// Move after the last slash
			existingFile = SetPath(existingFile);

			string param = string.Format("file/{0}?{1}", Uri.EscapeDataString(existingFile), _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				FileMTime data = _httpHelper.GetResponseObject(request, typeof(FileMTime), verboseBody: true) as FileMTime;
				// Only an explicit non-success status throws; a null response object passes.
				if (data != null && !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void CopyFile(string existingFile, string newFile, TextWriter metrics = null)
		{
			CopyFile(existingFile, newFile, true, metrics);
		}

		public void CopyFile(string existingFile, string newFile, bool overwrite, TextWriter metrics = null)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("new_path", newFile);
			parameters.Add("copy", RESULT_STATUS_TRUE);
			parameters.Add("overwrite", overwrite.ToString().ToLower());

			// Copy after the last slash
			existingFile = SetPath(existingFile);

			string param = string.Format("file/{0}?{1}", Uri.EscapeDataString(existingFile), _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				FileMTime data = _httpHelper.GetResponseObject(request, typeof(FileMTime), verboseBody: true) as FileMTime;
				if (data != null && !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void DeleteFile(string path, TextWriter metrics = null)
		{
			path = SetPath(path);

			string param = string.Format("file/{0}", Uri.EscapeDataString(path)); 

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "DELETE", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				// 404 is passed as an expected status for a delete.
				FileMTime data = _httpHelper.GetResponseObject(request, typeof(FileMTime), new HttpStatusCode[] { HttpStatusCode.NotFound }, verboseBody: true) as FileMTime;
				if (data != null && !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void CreateDirectory(string path, TextWriter metrics = null)
		{
			path = SetPath(path);

			string param = string.Format("dir/{0}", Uri.EscapeDataString(path)); 

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "POST", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				// 403 is passed as an expected status for a create.
				Dir data = _httpHelper.GetResponseObject(request, typeof(Dir), new HttpStatusCode[] { HttpStatusCode.Forbidden }, verboseBody: true) as Dir;
				if (data != null && !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void MoveDirectory(string oldPath, string newPath, TextWriter metrics = null)
		{
			MoveDirectory(oldPath, newPath, true, metrics);
		}

		public void MoveDirectory(string oldPath, string newPath, bool overwrite, TextWriter metrics = null)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("new_path", newPath);
			parameters.Add("overwrite", overwrite.ToString().ToLower());

			// Move after the last slash
			oldPath = SetPath(oldPath);

			string param = string.Format("dir/{0}?{1}", Uri.EscapeDataString(oldPath), _httpHelper.GetParameters(parameters)); 

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				Dir data = _httpHelper.GetResponseObject(request, typeof(Dir), verboseBody: true) as Dir;
				if (data != null && !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void CopyDirectory(string oldPath, string newPath, TextWriter metrics = null)
		{
			CopyDirectory(oldPath, newPath, true, metrics);
		}

		public void CopyDirectory(string oldPath, string newPath, bool overwrite, TextWriter metrics = null)
		{
			Dictionary<string, string> param = new Dictionary<string, string>();

			param.Add("new_path", newPath);
			param.Add("copy", RESULT_STATUS_TRUE);
			param.Add("recursive", RESULT_STATUS_TRUE);
			param.Add("overwrite", overwrite.ToString().ToLower());

			// Move after the last slash
			oldPath = SetPath(oldPath);

			string request = string.Format("dir/{0}?{1}", Uri.EscapeDataString(oldPath), _httpHelper.GetParameters(param)); 

			request = GetAuthParams(request);

			HttpWebRequest webRequest = _httpHelper.GetRequest(URLToUse, request, "PUT", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				Dir data = _httpHelper.GetResponseObject(webRequest, typeof(Dir), verboseBody: true) as Dir;
				if (data != null && !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, webRequest.RequestUri);
					metrics.Flush();
				}
			}
		}

		public void DeleteDirectory(string path, TextWriter metrics = null)
		{
			path = SetPath(path);

			// Deletion is always recursive.
			string param = string.Format("dir/{0}?recursive=true", Uri.EscapeDataString(path)); 

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "DELETE", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				Dir data = _httpHelper.GetResponseObject(request, typeof(Dir), new HttpStatusCode[] { HttpStatusCode.NotFound }, verboseBody: true) as Dir;
				if (data != null && !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public uint UpdateDirectoryModifiedTime(string path, uint modifiedTime, TextWriter metrics = null)
		{
			uint modifiedTimeResult = modifiedTime;

			// Preparations
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("mtime", modifiedTime.ToString());
			path = SetPath(path);

			string param = string.Format("dir/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				Dir data = _httpHelper.GetResponseObject(request, typeof(Dir), verboseBody: true) as Dir;
				if (data == null || !IsSuccess(data.Status))
			    {
                    throw new Exception();			        
			    }
				modifiedTimeResult = data.MTime;

				return modifiedTimeResult;
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public DirListing GetDirListing(string path, bool includeHidden=false, TextWriter metrics = null)
		{
			DirListing dirListing = null;

			path = SetPath(path);
			string param = string.Empty;

			if (includeHidden)
				param = string.Format("dir/{0}?include_hidden=true", Uri.EscapeDataString(path));    
			else
				param = string.Format("dir/{0}", Uri.EscapeDataString(path));    

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				DirComponentEntries dirComponentEntries = _httpHelper.GetResponseObject(request, typeof(DirComponentEntries), new HttpStatusCode[] { HttpStatusCode.NotFound }, "dir exception", verboseBody: true) as DirComponentEntries;
				if (dirComponentEntries != null)
				{
					dirListing = new DirListing();
					// An entry that DirListing rejects is logged and skipped; the rest of the
					// listing is kept. With no response, null is returned.
					foreach (DirComponentEntry entry in dirComponentEntries)
					{
						try
						{
							dirListing.Add(entry);
						}
						catch (Exception e)
						{
							string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
							LogString("DirListing.Add(DirComponentEntry) exception - " + e.Message, method);
						}
					}
				}
				return dirListing;
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public MetaDirectoryInfo GetDirInfo(string path, TextWriter metrics = null)
		{
			MetaDirectoryInfo dirInfo = null;

			path = SetPath(path);

			string param = string.Format("dir/{0}?single_dir=true", Uri.EscapeDataString(path));    
		
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				DirInfoEntries dirInfoEntries = _httpHelper.GetResponseObject(request, typeof(DirInfoEntries), new HttpStatusCode[] { HttpStatusCode.NotFound }, verboseBody: true) as DirInfoEntries;
				if (dirInfoEntries != null)
				{
					// The first entry that converts is returned; entries that fail are logged and
					// skipped.
					foreach (DirInfoEntry entry in dirInfoEntries)
					{

						try
						{
							dirInfo = new MetaDirectoryInfo(entry);
							break;
						}
						catch (Exception e)
						{
							string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
							LogString("new MetaDirectoryInfo(DirInfoEntry) exception - " + e.Message, method);
						}
					}
				}
				return dirInfo;
			}
			finally
			{

				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);

					metrics.Flush();
				}
			}
		}

		public MetaDbInfo GetInfo(string path, bool dirOnly, TextWriter metrics = null)
		{
			return GetInfo(path, dirOnly, false, 0, metrics);
		}

		public MetaDbInfo GetInfo(string path, bool dirOnly = false, bool recursive = true, uint startTime = 0, TextWriter metrics = null)
		{
			MetaDbInfo metaInfo = null;

			path = SetPath(path);
			string param = string.Empty;

			// Build the HTTP parameter by hand, was previously done with message info and hints
			var parameters = new Dictionary<string, string>();

			// recursive takes priority over dirOnly. With both false, only the format (and the
			// debug flag) is sent. The three-argument overload passes recursive false so that
			// dirOnly can take effect.
			if (recursive)
			{
				parameters.Add("recursive", recursive.ToString().ToLower());
				parameters.Add("start_time", startTime.ToString());
			}
            else if (dirOnly)
            {
                parameters.Add("single_dir", RESULT_STATUS_TRUE);
                parameters.Add("recursive", "false");
            }

			if (IsLogging)
			{
				parameters.Add("ORION_DEBUG", "1");
			}

			// Force JSON, as XML silently drops files starting with invalid XML chars (such as / ' " & < > etc)
			parameters.Add("format", "json");

			param = string.Format("metadb_info/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));

            param = GetAuthParams(param);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			Stopwatch stopWatch = null; 

	        try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

                // The RAW http response is unwrapped (because the top-level element cannot contain a dash)
                var metaData = _httpHelper.GetResponseJsonObject(request, typeof (MetaDbInfoRoot), verboseBody: true) as MetaDbInfoRoot;
                if (metaData != null)
                {
                    metaInfo = metaData.Info;

                    // Negative generated and purge times are clamped to 0, so the uint cast into
                    // LastPollTime below never sees a negative value.
                    if (metaInfo.GeneratedTime < 0)
				    {
					    metaInfo.GeneratedTime = 0;
				    }

				    if (!metaInfo.LastDbUpdateTime.HasValue)
				    {
					    // A missing last-update time falls back to the generated time.
					    metaInfo.LastDbUpdateTime = metaInfo.GeneratedTime;
				    }

				    if (metaInfo.LastPurgeTime < 0)
				    {
					    metaInfo.LastPurgeTime = 0;
				    }

                    LastPollTime = (uint)metaInfo.GeneratedTime;
                }
			}
			catch (Exception e)
			{
				string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
                LogString("metadb_info exception - " + e.Message, method);
                // The exception is logged and then rethrown, so callers still see the failure.
                throw;
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();
					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
			return metaInfo;
		}

		public OrionFileInfo GetOrionFileInfo(string path, TextWriter metrics = null)
		{
			// Required to form the request URL
			path = SetPath(path);

			string param = string.Format("file/{0}", Uri.EscapeDataString(path));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			Stopwatch stopWatch = null; 

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				OrionFileInfo info = _httpHelper.GetResponseObject(request, typeof(OrionFileInfo), new HttpStatusCode[] { HttpStatusCode.NotFound }, verboseBody: true) as OrionFileInfo;

				return info;
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();

					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

		public MetaFileInfo GetFileInfo(string path, TextWriter metrics = null)
		{
			MetaFileInfo info = null;

			OrionFileInfo pathInfo = GetOrionFileInfo(path, metrics);
			if (pathInfo != null)
			{
				info = new MetaFileInfo(pathInfo);
			}

			return info;
		}

		public string GetDownloadURL(string sourcePath, bool isFolder, string serverUrl=null)
		{
			Dictionary<string, string> queryValues = new Dictionary<string, string>();

			queryValues.Add("rest_method", "GET");
			queryValues.Add("device_user_id", DeviceUserID);

			// No '/' between API version and file path
			string urlEncodedRequest = string.Format("{0}{1}?{2}", ((isFolder) ? "dir_contents" : "file_contents"), sourcePath, _httpHelper.GetParameters(queryValues));

			// To create request auth code hash
			string strToHash = string.Format("{0}{1}{2}", DeviceUserAuthCode, API_VERSION, urlEncodedRequest);
			string requestAuthCode = ComputeHash(strToHash);
			OrionCentralServer ocs = new OrionCentralServer(serverUrl);
			// This contacts the central server, and needs DeviceUserID and DeviceUserAuthCode to
			// be set first.
			DeviceUser dev = ocs.DeviceUser(DeviceUserID, DeviceUserAuthCode);
			
			// To create download URL
			var downloadUrl = string.Format("http://{0}.{1}.{2}{3}{4}{5}&request_auth_code={6}",
				dev.Device.Name, 
				dev.Device.UserSubDomain,
				dev.Device.ServerDomain,
				(dev.Device.HttpPort == 0) ? string.Empty : ":" + dev.Device.HttpPort.ToString(),
				API_VERSION, urlEncodedRequest, 
				requestAuthCode
				);

            // EscapeUriString leaves '#' alone, and it would otherwise start a fragment and cut
            // off the query, so it is escaped by hand.
            var webDownloadUrl = Uri.EscapeUriString(downloadUrl).Replace("#", "%23");

			return webDownloadUrl;
		}

		public CreateOrRenameUserResult CreateUser(string userName, string fullName)
		{
			CreateOrRenameUserResult result = CreateOrRenameUserResult.FailedBecauseUnknownError;

			try
			{
				// The create goes out as a GET with rest_method=POST.
				string param = "users?" + string.Format("username={0}&fullname={1}&rest_method=POST", Uri.EscapeDataString(userName), Uri.EscapeDataString(fullName));
				param = GetAuthParams(param);

				HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

				_httpHelper.GetResponseString(request);

				result = CreateOrRenameUserResult.Successful;
			}
			catch (Exception ex)
			{
				HttpStatusCode status;
				string response;

				_httpHelper.GetWebExceptionResponse(ex, out response, out status);

				// Create reports a duplicate name as 403; UpdateUser below expects 400 for the
				// same case.
				if (status == HttpStatusCode.Forbidden && response.Contains("already exists"))
				{
					result = CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists;
				}
				else
				{
					result = CreateOrRenameUserResult.FailedBecauseUnknownError;
				}

				string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
				LogError("HTTP status = " + status + ", response = " + response, method);
			}

			return result;
		}

		public CreateOrRenameUserResult UpdateUser(string currentUsername, string newUsername, string newFullName)
		{
			CreateOrRenameUserResult result = CreateOrRenameUserResult.FailedBecauseUnknownError;

			try
			{
				// This is a REST operation to update a user
				Dictionary<string, string> parameters = new Dictionary<string, string>();
				// When newUsername is empty, no username is sent and the current name is kept.
				if (!string.IsNullOrEmpty(newUsername))
				{
					parameters.Add("username", newUsername);
				}
				parameters.Add("fullname", newFullName);

				string param = string.Format("users/{0}?{1}", Uri.EscapeDataString(currentUsername),_httpHelper.GetParameters(parameters));
				param = GetAuthParams(param);

				HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

				// Any exception, including a failed request, is mapped to a result value and
				// logged, never rethrown.
				_httpHelper.GetResponse(request, false, false);

				result = CreateOrRenameUserResult.Successful;
			}
			catch (Exception ex)
			{
				HttpStatusCode status;
				string response;

				_httpHelper.GetWebExceptionResponse(ex, out response, out status);

				if (status == HttpStatusCode.BadRequest && response.Contains("already exists"))
				{
					result = CreateOrRenameUserResult.FailedBecauseUsernameAlreadyExists;
				}
				else
				{
					result = CreateOrRenameUserResult.FailedBecauseUnknownError;
				}
				string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
				LogError("HTTP status = " + status + ", response = " + response, method);
			}

			return result;
		}

		public ShareNamesShare[] GetShareNames()
		{
			ShareNamesShare[] shares = null;

			string param = "share_names";

            param = GetAuthParams(param);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

            var listOfShares = _httpHelper.GetResponseObject(request, typeof(ShareNames), verboseBody: true) as ShareNames;
			shares = listOfShares?.ToArray();

			return shares;
		}

		public Share[] GetShares()
		{
			Share[] shares = null;

			// Add SHARE_GROUP to HTTP REST parameters to retrieve all shares
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("show_all", "false");

			// JSON does not have 'unexpected XML values' problem
			parameters.Add("format", "json");

			// Add parameter to header
			string param = string.Format("shares?{0}",_httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

            // Unwrap from root
            var shareList = _httpHelper.GetResponseJsonObject(request, typeof (SharesRoot), verboseBody: true) as SharesRoot;
            if (shareList != null && shareList.Shares != null)
            {
                shares = shareList.Shares.shares;
            }

			return shares;
		}

		public Share GetShare(string shareName)
		{
			Share theShare = null;

			// Add SHARE_GROUP to HTTP REST parameters to retrieve all shares
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			// Force JSON, as XML silently drops files starting with invalid XML chars (such as / ' " & < > etc)
			parameters.Add("format", "json");

			// Add parameter to header
			string param = string.Format("shares/{0}?{1}", Uri.EscapeDataString(shareName), _httpHelper.GetParameters(parameters));

			// Forced credentials are used for share calls, even in cookie mode.
			param = GetAuthParams(param, true);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			try
			{
				// Unwrap from root item
			    var data = _httpHelper.GetResponseJsonObject(request, typeof (SharesRoot), new HttpStatusCode[] { HttpStatusCode.NotFound },
			                                                 verboseBody: true) as SharesRoot;
			    if (data != null && data.Shares != null)
				{
					// Only the first share in the reply is used. Errors are logged and give null.
					if (data.Shares.shares!= null && data.Shares.shares.Length > 0)
					{
						theShare = data.Shares.shares[0];
					}
				}
			}
			catch (Exception ex)
			{
				string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
				LogString(ex.Message, method);
			}

			return theShare;
		}

		public void CreateShare(string shareName, string userName, bool isPublic = false, string description = null, string shareAccess = null, bool remoteAccess = true)
		{
			Share share = GetShare(shareName);

			Boolean sharePublished = ShareIsAccessible(share, shareName, userName);

			// Exit if the share is available and if the userName has not changed.
			if (sharePublished)
				return;

			// Get if the share should be public
			string shareIsPublic = ((shareName == "Public") || (isPublic)) ? RESULT_STATUS_TRUE : bool.FalseString.ToLower();

			// Create the share if it does not exist
			if (share == null)
			{
				Dictionary<string, string> parameters = new Dictionary<string, string>();

				if (!string.IsNullOrEmpty(description))
				{
					parameters.Add("description", description);
				}

				parameters.Add("public_access", shareIsPublic);

				// Set the share to be remote accessable
                if (remoteAccess)
				{
					parameters.Add("remote_access", RESULT_STATUS_TRUE);
				}

				parameters.Add("media_serving", "none");

				string param = string.Format("shares/{0}?{1}", Uri.EscapeDataString(shareName),_httpHelper.GetParameters(parameters));

				param = GetAuthParams(param, true);

                HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "POST", verboseBody: true);
				
				// We cannot check for success like with other commands as the create returns a valid http SharesStatus object on success
                _httpHelper.GetResponseObject(request, typeof(SharesStatus), new HttpStatusCode[] { HttpStatusCode.Forbidden }, verboseBody: true);
			}

			// Set the user access if the flag indicates that the share should be private. This method is called to set permissions for the admin user on the public share
			if (RESULT_STATUS_TRUE != shareIsPublic)
			{
				User userInfo = GetUserInfo(userName);
				SetShareAccess(shareName, userInfo.UserId, shareAccess);
			}
		}

		public void DeleteShare(string name)
		{
			// Send the request to delete the share
			string param = string.Format("shares/{0}", Uri.EscapeDataString(name));

			param = GetAuthParams(param, true);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "DELETE", verboseBody: true);

		    var status = _httpHelper.GetResponseObject(request, typeof (SharesStatus), new HttpStatusCode[] { HttpStatusCode.NotFound },
		                                               verboseBody: true) as SharesStatus;
		    if (status != null && !IsSuccess(status.Status))
		    {
                throw new Exception();			        
		    }
		}

		public ShareAccessList GetShareAccess(string shareName)
		{
			// Add request parameters to the header
		    var parameters = new Dictionary<string, string> {{"format", "json"}};

		    string param = string.Format("share_access/{0}?{1}", Uri.EscapeDataString(shareName), _httpHelper.GetParameters(parameters));

		    param = GetAuthParams(param);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "GET", verboseBody: true);

			// Make the request
            var data = _httpHelper.GetResponseJsonObject(request, typeof(ShareAccessRoot), new HttpStatusCode[] { HttpStatusCode.NotFound }, verboseBody: true) as ShareAccessRoot;
            if (data == null)
            {
                return null;
            }

            return data.ShareAccess;
		}

		public void SetShareAccess(string shareName, string userID, string access)
		{
			Boolean updatingShare = false;

			// An empty access means "RW"; other values are upper-cased, so "ro" is sent as "RO".
			access = (string.IsNullOrEmpty(access) == true) ? "RW" : access.ToUpper();

			ShareAccessList shareAccess = GetShareAccess(shareName);

			// Search for the userID among the existing shares
			if (shareAccess != null && shareAccess.ShareAccesses != null)
			{
				foreach (ShareAccess myShareAccess in shareAccess.ShareAccesses)
				{
					// Exit if the share already allows access by the user
					if ((string.Equals(myShareAccess.UserId, userID)) || (string.Equals(myShareAccess.UserName, userID)))
					{
						if (string.Equals(myShareAccess.Access, "RW", StringComparison.InvariantCultureIgnoreCase))
						{
							return;
						}
					}
				}

				// The REST API complains if an attempt is made to create share access on top of existing share access, so the existing share access is updated
				updatingShare = true;
			}

			// Create or update the share access
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("share_name", shareName);
			parameters.Add("user_id", userID);
			parameters.Add("access", access);

			string param = string.Format("share_access?{0}", _httpHelper.GetParameters(parameters));
			param = GetAuthParams(param, true);

			// PUT updates when the share already has an access list, and POST creates one when it
			// has none.
			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, (updatingShare) ? "PUT" : "POST", verboseBody: true);

            // We cannot check for success like with other commands as the create returns a valid http SharesStatus object on success
            var status = _httpHelper.GetResponseObject(request, typeof(ShareAccessStatus), new HttpStatusCode[] { HttpStatusCode.Forbidden }, verboseBody: true) as ShareAccessStatus;
            if (status != null && !IsSuccess(status.Status))
            {
                throw new Exception();            
            }
		}

		public string GetDeviceID(Uri url)
		{
			string deviceID = string.Empty;

			Uri loginUrl = new Uri(url, API_VERSION);

			string param = "port_test";

			HttpWebRequest request = _httpHelper.GetRequest(loginUrl, param, verboseBody: true);

            var portTest = _httpHelper.GetResponseObject(request, typeof (PortTest), verboseBody: true) as PortTest;

			deviceID = portTest.DeviceId;

			return deviceID;
		}

        //  ______ _ _      _____    ____  
        // |  ____(_) |    |_   _|  / __ \ 
        // | |__   _| | ___  | |   | |  | |
        // |  __| | | |/ _ \ | |   | |  | |
        // | |    | | |  __/_| |_  | |__| |
        // |_|    |_|_|\___|_____|  \____/ 
        //

        public long GetRange(string path, long range, byte[] chunk, long count, TextWriter metrics = null)
		{
			path = SetPath(path);

			// Prepare the count
			count = count - 1;

			Dictionary<string, string> parameters = new Dictionary<string, string>();

			string param = string.Format("file_contents/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);
			
			// When range is 0 and the count was 0, no Range header is sent and the whole file is
			// requested.
			if (count >= 0 || range > 0)
	        {
				request.AddRange("bytes", range, range + Math.Max(count, 0));
	        }

	        long length = 0;

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

				// 416 and 500 are passed to GetResponse alongside the request. A null response
				// ends the call and returns 0.
				using (HttpWebResponse response = _httpHelper.GetResponse(request, new HttpStatusCode[] { HttpStatusCode.RequestedRangeNotSatisfiable, HttpStatusCode.InternalServerError }, verboseBody: true))
				{
					if (response != null)
					{
						using (Stream stream = response.GetResponseStream())
						{
							// If the server sends no Content-Length, ContentLength is -1, nothing
							// is read and 0 is returned.
							if (response.ContentLength > 0)
							{
								int readLength = 0;
								int chunkOffset = 0;
								// The chunk must hold at least ContentLength bytes from offset 0,
								// or Read throws. The length is cast to int, so a single response
								// cannot go past int.MaxValue.
								int leftOver = (int)response.ContentLength;

								do
								{
									readLength = stream.Read(chunk, chunkOffset, leftOver);
									leftOver -= readLength;
									length += readLength;
									chunkOffset += readLength;
								}
								while (leftOver > 0 && readLength > 0);
							}
						}
					}
				}

				return length;
			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();
					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

        //  ____ _ _   _____    ____  
        // |  _ (_) | |_   _|  / __ \ 
        // | |_) | | __| | |   | |  | |
        // |  _ <| | |_  | |   | |  | |
        // | |_) | | ____| |_  | |__| |
        // |____/|_|_____|_____|  \____/ 
        //

        public void PutRange(string path, long range, byte[] chunk, int count, uint modifiedTime = 0, TextWriter metrics = null)
		{
            // Move AFTER the last forward slash
            path = SetPath(path);

            Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("format", "xml");            // unwrap NOT V2 to ensure RAW xml file response
			
			if (count > 0)
			{
				// The range text is start and start+count. For example, range 0 and count 4096
				// send "0-4096". When count is 0, no http_range is sent.
				parameters.Add("http_range", string.Format("{0}-{1}", range, range + count));
			}
		
			// bool.TrueString is "True", capitalised, unlike the lower-case flags used elsewhere.
			parameters.Add("overwrite", bool.TrueString);
			parameters.Add("rest_method", "PUT");

			string param = string.Format("file_contents/{0}?{1}", Uri.EscapeDataString(path), _httpHelper.GetParameters(parameters));

            if (modifiedTime != 0)
            {
                // mtime is sent only when non-zero, so 0 means "let the device set the time".
                param += string.Format("&mtime={0}", modifiedTime);
            }

            param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "POST", verboseBody: true);

			Stopwatch stopWatch = null;

			try
			{
				if (metrics != null)
				{
					stopWatch = new Stopwatch();
					stopWatch.Start();
				}

					// With buffering off, ContentLength must be set before GetRequestStream and
					// must match the bytes written exactly.
					request.AllowWriteStreamBuffering = false;

					string [] pathElems = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
				NameValueCollection nvc = new NameValueCollection();
					// The form filename is the last path segment. For "a/b/c.txt" it is "c.txt";
					// an empty path gives an empty name.
					nvc.Add("Content-Disposition", string.Format("form-data; name=\"file\"; filename=\"{0}\"", ( pathElems.Length > 0) ? pathElems[pathElems.Length-1] : string.Empty ) );
				nvc.Add("Content-Type", "application/octet-stream");

				// The boundary is built from the current ticks in hex, so each upload gets a new
				// one.
				string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
				request.ContentType = "multipart/form-data; boundary=" + boundary;
				byte[] subHeader = CreateHeader(boundary, nvc);
				byte[] lastBoundary = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
				byte[] crLf = Encoding.UTF8.GetBytes("\r\n");
				// Body length is the part header, count payload bytes, CRLF and the closing
				// boundary. The four writes below must stay in this order and match this sum.
				request.ContentLength = subHeader.Length + count + crLf.Length + lastBoundary.Length;
				using (Stream s = request.GetRequestStream())
				{
					s.Write(subHeader, 0, subHeader.Length);
					s.Write(chunk, 0, count);
					s.Write(crLf, 0, crLf.Length);
					s.Write(lastBoundary, 0, lastBoundary.Length);
				}

				FileContents data = _httpHelper.GetResponseObject(request, typeof(FileContents), verboseBody: true) as FileContents;
				if (data != null && !IsSuccess(data.Status))
				    {
                        throw new Exception();			        
				    }

			}
			finally
			{
				if (metrics != null)
				{
					stopWatch.Stop();
					metrics.WriteLine("{0} -> ({1}) {2} ", stopWatch.Elapsed, _httpHelper.LastHttpStatusCode, request.RequestUri);
					metrics.Flush();
				}
			}
		}

        public RaidConfiguration GetRaidConfiguration()
        {
            RaidConfiguration raidConfiguration = null;

			string param = "raid_configuration";
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);
			raidConfiguration = _httpHelper.GetResponseObject(request, typeof(RaidConfiguration), verboseBody: true) as RaidConfiguration;

			return raidConfiguration;
		}

        public bool SetRaidConfiguration(int raidMode = -1)
        {
			bool isSuccess = false;

			Dictionary<string, string> parameters = new Dictionary<string, string>();

            // Only modes 0 to 5 are sent. Any other value, including the default -1, posts with no
            // raid_mode.
            if (raidMode > -1 && raidMode < 6)
            {
                parameters.Add("raid_mode", raidMode.ToString());
            }

			string param = string.Format("raid_configuration?{0}", _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "POST", verboseBody: true);
			XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);
			if (doc != null)
			{
				XmlNode statusNode = doc.SelectSingleNode("/raid_configuration/status");
				if (statusNode != null)
				{
					isSuccess = IsSuccess(statusNode.InnerText);
				}
			}
			return isSuccess;
		}

        public RaidDrivesStatus GetRaidDrivesStatus()
        {
            RaidDrivesStatus info = null;
			string param = "raid_drives_status";

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);
			if (doc != null)
			{
				info = new RaidDrivesStatus();

				info.Status = GetFieldData(doc, "/raid_drives_status/status");
				info.StatusDescription = GetFieldData(doc, "/raid_drives_status/status_desc");

				// Get busy drive locaions, there can be 0 or more. Most likely 1.
				info.BusyDriveLocation = new BusyDriveLocation();
				XmlNodeList locations = doc.SelectNodes("/raid_drives_status/busy_drive_location/location");
				if (locations != null && locations.Count > 0)
				{
					foreach (XmlNode node in locations)
					{
						string location = GetXMLNodeValue(node); 
						info.BusyDriveLocation.Add(location);
					}
				}

				// Start parsing Drive info
				info.Drives = new Drives();
				XmlNode drivesNode = doc.SelectSingleNode("/raid_drives_status/drives");
				// Under the drives node, only partition_uuid and drive children are read; other
				// children are ignored.
				foreach (XmlNode driveNode in drivesNode.ChildNodes)
				{
					if (driveNode.Name == "partition_uuid")
					{
						info.PartitionUuid = GetXMLNodeValue(driveNode);
					}
                    else if (driveNode.Name == "drive")
					{
						Drive drive = new Drive();
						drive.Location = GetChildFieldData(driveNode, "location"); 
						drive.Model = GetChildFieldData(driveNode, "model"); 
						drive.SerialNumber = GetChildFieldData(driveNode, "serial_number"); 
						drive.DriveSize = GetChildFieldData(driveNode, "drive_size"); 
						drive.ValidDriveList = GetChildFieldData(driveNode, "valid_drive_list"); 
						drive.SmartStatus = GetChildFieldData(driveNode, "smart_status"); 
						drive.RaidMode = GetChildFieldData(driveNode, "raid_mode"); 
						drive.Removable = GetChildFieldData(driveNode, "removable"); 
						info.Drives.Add(drive);
					}
				}
			}
			return info;
		}

        public UserRaidStatus GetUserRaidStatus()
        {
            UserRaidStatus userRaidStatus = null;

			string param = "user_raid_status";

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			userRaidStatus = _httpHelper.GetResponseObject(request, typeof(UserRaidStatus), verboseBody: true) as UserRaidStatus;

			return userRaidStatus;
		}

		public User GetUserInfo(string userID)
        {
            User userInfo = null;
            string param = string.Format("users/{0}", userID);

            Users users = GetUsers(param);
			if (users != null && users.Count > 0)
			{
                // Only the first user from the reply is returned; null when none.
                userInfo = users[0];
			}
			return userInfo;
		}

		public Users GetUsers()
		{
			string param = "users";
			return GetUsers(param);
		}

		public DeviceUsers GetDeviceUsers(string deviceUser = "")
		{
			DeviceUsers devUsers = new DeviceUsers();

			string param = "device_user";
            
            if (!string.IsNullOrEmpty(deviceUser))
				param = param + "?username=" + deviceUser;  // This filter is done on the device and is more robust than cloud filtering

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);
			if (doc != null)
			{
				XmlNodeList users = doc.SelectNodes("/device_users/device_user");
				if (users != null && users.Count > 0)
				{
					foreach (XmlNode entry in users)
					{
						DeviceUserInfo devUser = new DeviceUserInfo();
						devUser.DeviceUserId = GetFieldData(entry, "device_user_id");
						devUser.DeviceUserAuthCode = GetFieldData(entry, "device_user_auth_code");
						devUser.UserName = GetFieldData(entry, "username");
						devUser.DeviceRegDate = GetFieldData(entry, "device_reg_date");
						devUser.Type = GetFieldData(entry, "type");
						devUser.Name = GetFieldData(entry, "name");
						devUser.Active = GetFieldData(entry, "active");
						devUser.Email = GetFieldData(entry, "email");
						devUser.DAC = GetFieldData(entry, "dac");
						devUser.DACExpiration = GetFieldData(entry, "dac_expiration");
						devUser.TypeName = GetFieldData(entry, "type_name");
						devUser.Application = GetFieldData(entry, "application");
						devUser.EnableWanAccess = GetFieldData(entry, "enable_wan_access");
						devUser.UserId = GetFieldData(entry, "user_id");
						devUsers.Add(devUser);
					}
				}
			}

			return devUsers;
		}

	    public DeviceUserInfo[] GetDeviceUserInfoList(string deviceUser = "")
	    {
			DeviceUserInfo[] info = null;

			// Add Parameters to the request
			// Force JSON, as XML silently drops files starting with invalid XML chars (such as / ' " & < > etc)
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			// Force JSON to prevent request failure on XML invalid char
			parameters.Add("format", "json");

			// Add optional device user
            if (!string.IsNullOrEmpty(deviceUser))
			{
				parameters.Add("username", deviceUser);  
			}

			// Add parameter to header
			string param = string.Format("device_user?{0}", _httpHelper.GetParameters(parameters));

			// Add authentication
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			// Get reponse without root 
            var data = _httpHelper.GetResponseJsonObject(request, typeof(DeviceUserInfoListRoot), verboseBody: true) as DeviceUserInfoListRoot;
            if (data != null && data.DeviceUserInfoList != null)
            {
                info = data.DeviceUserInfoList.DeviceUserInfo;
            }

			return info;
		}

	    public DeviceUserInfo GetDeviceUserInfo()
	    {
			DeviceUserInfo info = null;

			// Add Parameters to the request
			// Force JSON, as XML silently drops files starting with invalid XML chars (such as / ' " & < > etc)
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			// Force JSON to prevent request failure on XML invalid char
			parameters.Add("format", "json");

			// Add parameter to header
			string param = string.Format("device_user/{0}?{1}", DeviceUserID, _httpHelper.GetParameters(parameters));

			// Add authentication
			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			try
			{
				// Unwrap from root item
                var data = _httpHelper.GetResponseJsonObject(request, typeof(DeviceUserInfoRoot), verboseBody: true) as DeviceUserInfoRoot;
                if (data != null && data.DeviceUserInfo != null)
				{
                    info = data.DeviceUserInfo;
				}
			}
			catch (Exception ex)
			{
				string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
				LogString(ex.Message, method);
			}

			return info;
	    }

		public UpdateCounts GetUpdateCounts()
		{
			UpdateCounts info = null;

			// Add Parameters to the request
			// Force JSON, as XML silently drops files starting with invalid XML chars (such as / ' " & < > etc)
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			// Force JSON to prevent request failure on XML invalid char
			parameters.Add("format", "json");

			// Add parameter to header
			string param = string.Format("update_counts?{0}", _httpHelper.GetParameters(parameters));

			// This request carries no device credentials.
			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			try
			{
				// Unwrap from root item
                var data = _httpHelper.GetResponseJsonObject(request, typeof(UpdateCountsRoot), verboseBody: true) as UpdateCountsRoot;
                if (data != null && data.UpdateCounts != null)
				{
                    info = data.UpdateCounts;
				}
			}
			catch (Exception ex)
			{
				string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
				LogString(ex.Message, method);
			}

			return info;
		}



		public virtual DateTimeConfiguration GetDateTimeConfiguration(string adminUserName, string adminPassword)
		{
			const string resource = "date_time_configuration";

			string param = GetAuthParams(resource);

            HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);
            
            DateTimeConfiguration datetimeconfiguration = _httpHelper.GetResponseObject(request, typeof(DateTimeConfiguration), verboseBody: true) as DateTimeConfiguration;

			return datetimeconfiguration;
		}


		public virtual void SetDateTimeConfiguration(DateTimeConfiguration dateTimeConfig, string adminUserName, string adminPassword)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			
			parameters.Add("datetime", dateTimeConfig.DateTime);
			parameters.Add("ntpservice", dateTimeConfig.NtpService);
			parameters.Add("ntpsrv0", dateTimeConfig.NtpServer0);
			parameters.Add("ntpsrv1", dateTimeConfig.NtpServer1);
			parameters.Add("ntpsrv_user", dateTimeConfig.NtpServerUser);
			

			// Time zone name is optional
			if (!string.IsNullOrEmpty(dateTimeConfig.TimeZoneName))
			{
				parameters.Add("time_zone_name", dateTimeConfig.TimeZoneName);
			}

			string param = string.Format("date_time_configuration?{0}", _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);

			_httpHelper.GetResponseXmlDocument(request);
		}

		public virtual TimeZones GetTimeZones(string adminUserName, string adminPassword)
		{
			const string resource = "time_zones";

			string param = GetAuthParams(resource);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

            TimeZones timezones = _httpHelper.GetResponseObject(request, typeof(TimeZones), verboseBody: true) as TimeZones;

			return timezones;
		}

		public bool IsTrue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return false;

			// Values are trimmed and lower-cased before comparing, so " SUCCESS " passes; the same
			// holds for IsTrue and IsYes.
			string input = value.Trim().ToLower();

			return (string.Compare(input, RESULT_STATUS_TRUE) == 0);
		}

		public bool IsSuccess(string value)
		{
			if (string.IsNullOrEmpty(value))
				return false;

			string input = value.Trim().ToLower();

			return (string.Compare(input, RESULT_STATUS_SUCCESS) == 0);
		}

		public bool IsYes(string value)
		{
			if (string.IsNullOrEmpty(value))
				return false;

			string input = value.Trim().ToLower();

			return (string.Compare(input, RESULT_STATUS_YES) == 0);
		}
		#endregion  Public methods

		#region Private properties
		static private string DeviceModel { get; set; }
		#endregion  Private properties

		#region Public static methods
		static public Orion Create(string ipAddress)
		{
			var myOrion = new Orion(ipAddress);

			// The model name is read from the device to choose the subclass. The probe instance is
			// disposed before it is replaced.
			if (IsMyBookLiveOrDuo(myOrion))
			{
				myOrion.Dispose();

				myOrion = new OrionMBL(ipAddress);
			}

			return myOrion;
		}

		static public Orion CreateInstanceById(string id, string ipAddress)
		{
			return CreateInstanceById(id, new UriBuilder("http", ipAddress, 80).Uri);
		}

		static public Orion CreateInstanceById(string id, Uri url, string deviceUser = null, string deviceUserAuthCode = null)
		{
			Assembly assembly = Assembly.GetAssembly(typeof(Orion));

			IEnumerable<Type> typesWithAttribute = assembly.GetTypes().Where(type => Attribute.IsDefined(type, typeof(OrionAttribute)));

			// The first type whose OrionAttribute ID equals id is chosen. It must have a (Uri,
			// string, string) constructor for Activator to call. Orion itself carries "default".
			IEnumerable<Type> requestedAttribute = typesWithAttribute.Select((p) => { return p; }).Where((t) => t.GetCustomAttributes(typeof(OrionAttribute), false).Any(att => ((OrionAttribute) att).ID.Equals(id)));

			if (requestedAttribute.Count() > 0)
			{
				return (Orion) Activator.CreateInstance(requestedAttribute.First(), url, deviceUser, deviceUserAuthCode);
			}

			// An unknown id falls back to a plain Orion.
			return new Orion(url, deviceUser, deviceUserAuthCode);
		}
		#endregion Public static methods

		#region Constructors
		static Orion()
		{
			// Convert.ToBoolean returns false for a missing setting and parses "true" or "false"
			// in any case. Any other text throws here and surfaces as a
			// TypeInitializationException.
			IsLogging = Convert.ToBoolean(ConfigurationManager.AppSettings["LogOrion"]);
		}

		/// <param name="url">URL base.</param>
		/// <param name="deviceUserID">Device user ID.</param>
		/// <param name="deviceUserAuthCode">Device user auth code.</param>
		public Orion(Uri url, string deviceUserID = null, string deviceUserAuthCode = null)
		{
			Init(url, deviceUserID, deviceUserAuthCode);
		}

		public Orion(string ipAddress)
		{
			var baseURI = new UriBuilder("http", ipAddress, 80, API_VERSION);

			Init(baseURI.Uri);
		}
		#endregion  Constructors

		#region Static properties
		static public bool IsLogging { get; set; }	// Turns on/off event logging for all Orion instances
		#endregion Static properties

		#region Static methods
		/// <summary>
		/// Returns 64 lower-case hex characters, the form used as request_auth_code.
		/// </summary>
		static public string ComputeHash(string value)
		{
            byte[] valueBytes = Encoding.UTF8.GetBytes(value);

			HashAlgorithm algo = new SHA256Managed();

			// Calculate the hash from the signature data
            byte[] hash = algo.ComputeHash(valueBytes);

			// Convert to HEX string
			string dacHASH = BitConverter.ToString(hash).Replace("-", string.Empty);

			return dacHASH.ToLower();
		}

		/// <summary>
		/// Writes a stream if global logging is ON.
		/// </summary>
		/// <param name="inStream">stream to write</param>
		/// <param name="location">caller</param>
		/// <param name="forceLogging">forces logging even if logging is currently off</param>
		static public void LogStream(Stream inStream, string location = "Orion",  bool forceLogging = false)
		{
			if (IsLogging || forceLogging)
			{
				if (inStream == null)
					return;

				MemoryStream output = new MemoryStream();
				try
				{
					Monitor.Enter(output);
					// The stream is read to its end for logging and then sought back to 0, so
					// inStream must be seekable.
					inStream.CopyTo(output);

					string outpuStr = UTF8Encoding.UTF8.GetString(output.ToArray());

					LogString(outpuStr, location);
				}
				catch (Exception)
				{
					output.Dispose();
				}
				finally
				{
					Monitor.Exit(output);

					inStream.Seek(0, SeekOrigin.Begin);
				}
			}
		}

		/// <summary>
		/// Writes a string if global logging is ON.
		/// </summary>
		/// <param name="msg">string to write</param>
		/// <param name="location">caller</param>
		/// <param name="forceLogging">forces logging even if logging is currently off</param>
		static public void LogString(string msg, string location = "Orion", bool forceLogging = false)
		{
			if (IsLogging || forceLogging)
			{
				Logger.Log(location, msg);
			}
		}

		/// <summary>
		/// Writes an error if global logging is ON.
		/// </summary>
		/// <param name="message">error message</param>
		/// <param name="location">caller</param>
		/// <param name="forceLogging">forces logging even if logging is currently off</param>
		static public void LogError(string message, string location = "Orion", bool forceLogging = false)
		{
			if (IsLogging || forceLogging)
			{
				Logger.LogError(message, location);
			}
		}

		static public WDLog.Logger Logger
		{
			get
			{
				// Created on first use and shared by all instances. The AppName setting must be
				// present, or Path.Combine throws.
				if (_logger == null)
				{
					var cfg = new NameValueCollection();
					string appName = System.Configuration.ConfigurationManager.AppSettings["AppName"];
					cfg.Add("AppName", Path.Combine(appName, "Orion"));
					cfg.Add("LogType", "txt");
					cfg.Add("LogFileName", "Orion.log");
					cfg.Add("LogFileMaxSize", "16");

					_logger = new WDLog.Logger(cfg);
				}

				return _logger;
			}

			set
			{
				_logger = value;
			}
		}
		#endregion Static methods

		#region Protected methods
		/// <summary>
		/// Gets or sets the http helper.
		/// </summary>
		/// <value>The http helper.</value>
		protected WDHttpHelper.HttpHelper _httpHelper { get; set; }
		protected Boolean _isEULAAAccepted { get; set; }

		protected static bool IsMyBookLiveOrDuo(Orion orion)
		{
			SystemInformation systemInfo = orion.GetSystemInformation();
			DeviceModel = systemInfo.ModelName;
			return (DeviceModel == "MyBookLive" || DeviceModel == "MyBookLiveDuo");
		}

		/// <param name="url">URL base.</param>
		/// <param name="deviceUserID">Device user ID.</param>
		/// <param name="deviceUserAuthCode">Device user auth code.</param>
		protected void Init(Uri url, string deviceUserID=null, string deviceUserAuthCode=null)
		{
			// Compose the URL for later use.
			URLToUse = new Uri(url, API_VERSION);

			// Define the device user id.
			DeviceUserID = deviceUserID;

			// Define the device user auth code.
			DeviceUserAuthCode = deviceUserAuthCode;

			// Compose the auth parameters string for later use.
			if (!string.IsNullOrEmpty(DeviceUserID) && !string.IsNullOrEmpty(DeviceUserAuthCode))
				_authParams = string.Format("device_user_id={0}&device_user_auth_code={1}", DeviceUserID, DeviceUserAuthCode);

			// No polls have been made yet.
	        LastPollTime = 0;

			// The EULA has not yet been accepted.
			_isEULAAAccepted = false;

			// Signals that this instance has not yet logged into Orion.
			LoginSuccess = false;

			// Defines if the instance should logout when disposed, true by default.
			LogoutOnDispose = true;

			// Cookies are off by default, so every request carries the query credentials from
			// GetAuthParams.
			UseCookies = false;

			KeyValueConfigurationCollection configCollection = new KeyValueConfigurationCollection();

			this._httpHelper = new WDHttpHelper.HttpHelper(configCollection);

			// Connect the internal log handlers directly to the library handlers rather than hopping; reduces Stack Trace length 
			this._httpHelper.LogStream = this._httpHelper.LogStream + LogStream;
			this._httpHelper.LogString = this._httpHelper.LogString + LogString;
		}

		/// <summary>
		/// Determines if a share is accessible.
		/// </summary>
		/// <param name="share">Share object</param>
		/// <param name="shareName">Name of the share</param>
		/// <param name="userName">Name of the user to check access</param>
		/// <returns>true if accessible; false otherwise</returns>
		protected bool ShareIsAccessible(Share share, string shareName, string userName)
		{
			Boolean sharePublished = false;

			// A share counts as accessible only when remote access is on, and also either public,
			// or with its single access entry matching userName exactly with "RW", case-sensitive.
			if (share != null && share.RemoteAccess)
			{
				if (share.PublicAccess)
				{
					// Public is on, exit if this is the public share
					sharePublished = true;
				}
				// The share is not public, determine if the userName has the appropriate privileges
				else
				{
					ShareAccess shareAccess = share.ShareAccess;
					if ((shareAccess != null) && (shareAccess.UserName == userName) && (shareAccess.Access == "RW"))
					{
						// If the userId has been set, the share is already published with a proper accessId
						sharePublished = true;
					}
				}
			}

			return sharePublished;
		}

		/// <summary>
		/// Gets value of Node
		/// </summary>
		/// <param name="node">XML node reference</param>
		/// <returns>Node value if it exists</returns>
		protected string GetXMLNodeValue(XmlNode node)
		{
			string value = string.Empty;
			if (node != null && !string.IsNullOrEmpty(node.InnerText))
			{
				value = node.InnerText;
			}
			return value;
		}

		/// <summary>
		/// Gets the field data.
		/// </summary>
		/// <param name="doc">XML doc.</param>
		/// <param name="path">XML path for info requested.</param>
		protected string GetFieldData(XmlDocument doc, string path)
		{
			string fieldData = string.Empty;
			if (doc != null)
			{
				fieldData = GetXMLNodeValue(doc.SelectSingleNode(path));
			}

			return fieldData;
		}

		protected string GetChildFieldData(XmlNode parentNode, string childNode)
		{
			string fieldData = string.Empty;
			if (parentNode != null)
			{
				fieldData = GetXMLNodeValue(parentNode.SelectSingleNode(childNode));
			}

			return fieldData;
		}

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>trimmed string</returns>
		protected static string GetString(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				return value.Trim();
			}

			return string.Empty;
		}

		/// <summary>
		/// Encodes the administrator password with Base 64.
		/// </summary>
        /// <param name="plainText">Password</param>
		/// <returns>Encoded password.</returns>
		protected string EncodeToBase64(string plainText)
		{
			// Encoding.ASCII turns each non-ASCII character into '?' before the Base64 step.
			byte[] convertedPWBytes = System.Text.Encoding.ASCII.GetBytes(plainText);

			// Convert the base 64 bytes to a string
			string outStr = System.Convert.ToBase64String(convertedPWBytes);

			return outStr;
		}

		/// <summary>
		/// Sets the path correctly.
		/// </summary>
		/// <param name="path">Path.</param>
		protected string SetPath(string path)
		{
			// Create a new copy to prevent a change the source string

			string myPath = path;

			// Remove the prefix '/'
			if (myPath.StartsWith("/"))
			{
				// Only one leading and one trailing '/' are removed. "/a/b/" becomes "a/b", and
				// "//a" becomes "/a". A null path throws.
				myPath = myPath.Substring(1, myPath.Length - 1);
			}
			// Remove the suffix '/'
			if (myPath.EndsWith("/"))
			{
				myPath = myPath.Substring(0, myPath.Length - 1);
			}
			return myPath;
		}

        /// <summary>
        /// Gets the authentication parameters. Assumes default REST device runs in Semi-Private mode
	    /// </summary>
        /// <param name="param">existing REST paramters, usually specifies a certain type of protocol</param>
		/// <param name="forceAuth">force using authentication parameters.</param>
        /// <returns>authentication parameters appended to the end of the <paramref name="param"/> string if needed.</returns>
        protected string GetAuthParams(string param, bool forceAuth = false)
        {
            string returnParams = param;
            // Nothing is added when no device credentials are set. The Contains check stops a
            // second copy when the caller already put _authParams in the string, as SetDeviceUser
            // does.
            if (!string.IsNullOrEmpty(_authParams) && !returnParams.Contains(_authParams))
            {
				// In cookie mode, an unforced call logs in first. Login itself uses forceAuth, so
				// this does not recurse.
				if (forceAuth == false && UseCookies)
				{
					this.CheckLogin();
				}

                // Credentials go on the query when forced, when cookies are off, or when no
                // cookies are held yet. For example, "dir/a?x=1" becomes
                // "dir/a?x=1&device_user_id=...&device_user_auth_code=...".
                if (forceAuth || !UseCookies || this._httpHelper.Cookies == null)
                {
                    // Replace the '?' with '&' parameter separater is appropriate if the request already contains '?'
                    returnParams += (returnParams.Contains("?")) ? "&" : "?";
                    returnParams += _authParams; 
                }
            }

            return returnParams;
        }

		protected void CheckLogin()
		{
			if (LoginSuccess)
				return;

			// Will fail if the device is not properly configured
			Login((TextWriter)null);
		}

		protected Users GetUsers(string param)
		{
			Users returnUsers = new Users();

			param = GetAuthParams(param);

			HttpWebRequest request = _httpHelper.GetRequest(URLToUse, param, verboseBody: true);

			XmlDocument doc = _httpHelper.GetResponseXmlDocument(request);
			if (doc != null)
			{
				XmlNodeList users = doc.SelectNodes("/users/user");
				if (users != null)
				{
					foreach (XmlNode entry in users)
					{
						User user = new User();
						user.UserId = GetFieldData(entry, "user_id");
						user.UserName = GetFieldData(entry, "username");
						user.FullName = GetFieldData(entry, "fullname");
						user.IsAdmin = IsTrue(GetFieldData(entry, "is_admin"));
						user.IsPassword = IsTrue(GetFieldData(entry, "is_password"));
						returnUsers.Add(user);
					}
				}
			}

			return returnUsers;
		} 

		/// <summary>
		/// Gets the HTTP request for rename hostname method.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">The password.</param>
		/// <param name="newName">The new name.</param>
		/// <param name="newDescription">The new description.</param>
		/// <returns>http request for rename hostname request</returns>
		protected HttpWebRequest GetRenameHostnameRequest(string userName, string password, string newName, string newDescription)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("owner", userName);

			string param = GetString(password);
			parameters.Add("pw", EncodeToBase64(param));

			parameters.Add("machine_name", newName);
			parameters.Add("machine_desc", newDescription);

			param = string.Format("device_description?{0}", _httpHelper.GetParameters(parameters));

			param = GetAuthParams(param);

			var request = _httpHelper.GetRequest(URLToUse, param, "PUT", verboseBody: true);
			return request;
		}

		protected string GetFieldData(XmlNode parentnode, string path)
		{
			// The relative XPath searches under the given node. A node that is present but empty
			// gives an empty string.
			XmlNode element = parentnode.SelectSingleNode(path);
			if (element != null)
				return element.InnerText;
			else
				return string.Empty;
		}

        protected byte[] CreateHeader(string boundary, NameValueCollection headers)
        {
            StringBuilder header = new StringBuilder();

            header.Append("--");
            header.Append(boundary);
            // The blank line at the end separates the part headers from the payload.
            header.Append("\r\n");

            foreach (string name in headers.AllKeys)
            {
                header.Append(name);
                header.Append(": ");
                header.Append(headers[name]);
                header.Append("\r\n");
            }

            header.Append("\r\n");

            return Encoding.UTF8.GetBytes(header.ToString());
        }

        protected void EnsureDirectoryExists(string path)
        {
            try
            {
                // Find a '/' from the end
                int pos = path.LastIndexOf("/");
                if (pos > -1)
                {
                    // Get the path segment
                    // Try to create a dir, but do not throw one away that already exists
                    string newPath = path.Substring(0, pos);
                    this.CreateDirectory(newPath);
                }
            }
            catch (Exception e)
            {
                string method = GetType().Name + "." + MethodInfo.GetCurrentMethod();
                LogString(e.Message, method);
            }
        }

		protected virtual CreateRemoteUserAccountResult GetResponseForCreateWD2goDeviceUser(HttpWebRequest request)
		{
			_httpHelper.GetResponseXmlDocument(request);

			return CreateRemoteUserAccountResult.NewAccountCreated;
		}
		#endregion Protected methods

		#region HRESULT helpers
		protected static int MakeHResult(uint severity, uint facility, int code)
	    {
	        // Severity goes to bit 31, the facility to bits 16 and up, and the code to the low
	        // bits. For example, (1, 7, 5) gives 0x80070005, which is -2147024891 as an int.
	        return (int)((severity << 31) | (facility << 16) | ((uint)code));
	    }
		#endregion HRESULT helpers

        #region Destructors
		~Orion()
		{
			Dispose(false);
		}
		#endregion Destructors

        #region Class Methods
		public void Dispose()
	    {
	        Dispose(true);
	        GC.SuppressFinalize(this);
	    }

		protected void Dispose(bool isDisposing)
	    {
	        if (!isDisposed)
	        {
	            // Logout runs only on Dispose, when logged in and LogoutOnDispose is set, never from
	            // the finalizer. Any exception is swallowed, so disposal never throws.
	            if (LoginSuccess && isDisposing)
	            // Attempt to logout
	            {
	                try
	                {
                        if(LogoutOnDispose)
                        {
		                    Logout();
		                    LoginSuccess = false;
	                    }
	                }
	                catch (Exception){ }
	            }

	            // This flag makes the body run once, whether disposal comes from Dispose or from
	            // the finalizer.
	            isDisposed = true;
	        }
	    }
		#endregion Class Methods

		#region Private Fields
		private bool isDisposed;
		#endregion Private Fields
	}
}
