/*
 * Wraps the central server's REST endpoints: each public call builds a relative path with its
 * query, pairs it with an HTTPS base URI from GetOrionServer, and hands both to the shared
 * HttpHelper, which creates the request and turns the response into the requested serializable
 * type. The host comes from the constructor argument or, when that is null or empty, from the
 * OrionServer app setting on first use, and is then kept for later calls. Disposal only marks the
 * instance as disposed.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using WDHttpHelper;
using WDLog;

namespace WDOrionAPI
{
    public class OrionCentralServer : IDisposable
    {
        #region Constructors and Finalizer

        /// <summary>
        /// Constructor
        /// </summary>
        public OrionCentralServer(string serverUrl = null)
        {
            _orionServer = serverUrl;

            // The helper is built from an empty configuration collection, so it gets no settings
            // from here; its two log events are forwarded to Orion's handlers.
            System.Configuration.KeyValueConfigurationCollection cfg = new System.Configuration.KeyValueConfigurationCollection();
            _httpHelper = new HttpHelper(cfg);
            _httpHelper.LogStream += Orion.LogStream;
            _httpHelper.LogString += Orion.LogString;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~OrionCentralServer()
        {
            Dispose(false);
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Sets the flag once; later calls, including the finalizer path with isDisposing false,
        /// change nothing else.
        /// </summary>
        protected void Dispose(bool isDisposing)
        {
            if (this.isDisposed == false)
            {
                this.isDisposed = true;
            }
        }

        #endregion

        #region Protected Vars and Constants

        protected const string CENTRAL_SERVER_API_VERSION = "/api/1.0/rest/";
        private bool isDisposed;
        protected readonly HttpHelper _httpHelper;

        #endregion

        #region Private Methods

       

        protected Uri GetOrionServer(string api)
        {
            // The app setting is stored in the field, so once a non-empty host is held it is not
            // read again.
            if (string.IsNullOrEmpty(_orionServer))
                _orionServer = System.Configuration.ConfigurationManager.AppSettings["OrionServer"];

            // Always HTTPS on port 443, whatever the host; api becomes the URI path.
            UriBuilder ub = new UriBuilder("https", _orionServer, 443, api);
            return ub.Uri;
        }

        private string _orionServer = string.Empty;

        #endregion

        #region Public Methods

        public Serializable.DeviceUserActivation ActivateDevice(string deviceActivationCode)
        {
            Serializable.DeviceUserActivation deviceUserActivation = null;
            string path = String.Format("device_user_activation/{0}", deviceActivationCode);

            HttpWebRequest request = _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), path);
            // The as cast yields null if the helper returns anything other than a
            // DeviceUserActivation, so callers can receive null.
            deviceUserActivation = (_httpHelper.GetResponseObject(request, typeof(Serializable.DeviceUserActivation), null)) as Serializable.DeviceUserActivation;
            return deviceUserActivation;
        }

        public Serializable.DeviceUser DeviceUser(string deviceUserID, string deviceUserAuthCode)
        {
            Serializable.DeviceUser deviceUser = null;

            // Both values go into the path unchanged, the auth code as the device_user_auth query
            // parameter.
            string path = String.Format("device_user/{0}?device_user_auth={1}", deviceUserID, deviceUserAuthCode);
            HttpWebRequest request = _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), path);
            deviceUser = (_httpHelper.GetResponseObject(request, typeof(Serializable.DeviceUser), null)) as Serializable.DeviceUser;
            return deviceUser;
        }

        /// <summary>
        /// Returns a list of Device Users registered to an email account.
        /// If the account is not valid, will throw an exception.
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public Serializable.WD2GoDeviceUser[] GetWD2goDeviceUsers(string email, string password)
        {
            Serializable.WD2GoDeviceUser[] deviceUsers = null;

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("email", email);
            // The password is trimmed, with null becoming empty, before GetParameters formats the
            // query.
            parameters.Add("password", GetString(password));
            string path = String.Format("device_users?{0}", _httpHelper.GetParameters(parameters));
            HttpWebRequest request = _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), path);

            Serializable.WD2GoDeviceUsers resultObject = (_httpHelper.GetResponseObject(request, typeof(Serializable.WD2GoDeviceUsers), null)) as Serializable.WD2GoDeviceUsers;
            // If the cast yields null, this line throws a NullReferenceException.
            deviceUsers = resultObject.ToArray();

            return deviceUsers;
        }

        /// <summary>
        /// Called as an Auth test for WD2go based email accounts.
        /// 
        /// Throws an exception that needs to be handled.
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        public void AuthenticateWD2goAccount(string email, string password)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("email", email);
            parameters.Add("password", GetString(password));
            string path = String.Format("user_auth?{0}", _httpHelper.GetParameters(parameters));
            HttpWebRequest request = _httpHelper.GetRequest(GetOrionServer(CENTRAL_SERVER_API_VERSION), path);
            // The response is ignored; success means this call returns without throwing.
            _httpHelper.GetResponseObject(request, null);
        }


        #endregion

        #region Protected Methods

        /// <summary>
        /// Null or empty gives string.Empty; otherwise surrounding whitespace is removed, e.g. " pw
        /// " becomes "pw".
        /// </summary>
        protected static string GetString(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
        }


        #endregion
    }
}
