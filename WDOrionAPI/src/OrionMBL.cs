/*
 * Talks to the device's REST interface for one family of network storage devices, overriding the
 * base Orion client for renaming, automatic firmware updates, EULA acceptance, account creation
 * results, date and time settings and time zones. Most calls build a resource path, add owner and
 * pw query parameters, pass the path through GetAuthParams and open a request on URLToUse with
 * _httpHelper. For PUT and POST calls, AddRequestContent then writes a form-encoded body, and only
 * after that is the response read. EULA acceptance is cached in _isEULAAAccepted, so once it is
 * true neither AcceptEULA nor IsEULAAccepted contacts the device again.
 */
using System;
using System.Text;
using System.IO;
using System.Net;

using WDOrionAPI.Serializable;
using System.Collections.Generic;


namespace WDOrionAPI
{

    /// <summary>
    /// Carries the two UPnP device-type URNs that this class is tagged with; both tags lead to the
    /// same implementation.
    /// </summary>
    [Orion("urn:schemas-upnp-org:device:WdNAS:1")] 
    [Orion("urn:schemas-upnp-org:device:WdNAS-AP2NC:1")]
    public class OrionMBL : Orion
    {

        #region constructors and start/stop

        /// <summary>
        /// Passes the device URI and the optional device-user credentials to the base class
        /// unchanged; both credentials default to null.
        /// </summary>
        public OrionMBL(Uri uri, string deviceUserID = null, string deviceUserAuthCode = null)
            : base(uri, deviceUserID, deviceUserAuthCode)
        {
        }

        #endregion constructors and start/stop

        /// <summary>
        /// Builds the client from a bare IP address and leaves the URI to the base class.
        /// </summary>
        public OrionMBL(string ipAddress)
            : base(ipAddress)
        {
        }

        /// <summary>
        /// The name and description also go into the form body, escaped so that characters such as
        /// '&amp;' or '=' stay inside their fields.
        /// </summary>
        public override void RenameHostname(string userName, string password, string newName, string newDescription)
        {
            // The request comes from the base class; this override adds only the body.
            var request = GetRenameHostnameRequest(userName, password, newName, newDescription);
            // A null name or description is sent as an empty field rather than left out, so both
            // keys are always present; for example, a name of "A&B" with a null description
            // becomes "machine_name=A%26B&machine_desc=".
            string content = string.Format("machine_name={0}&machine_desc={1}", Uri.EscapeDataString(newName ?? string.Empty), Uri.EscapeDataString(newDescription ?? string.Empty));

            AddRequestContent(request, content);

            // The response object is read only to complete the exchange and is not returned.
            _httpHelper.GetResponseObject(request);
        }

        public override void SetAutoUpdateFirmware(bool enabled, string adminUserName, string adminPassword, string day, string hour)
        {
            // A null or empty password is sent as an empty pw value; any other password is passed
            // through EncodeToBase64 first.
            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword); 
            Dictionary<string, string> pairs = new Dictionary<string, string>(); 
            pairs.Add("owner", adminUserName); 
            pairs.Add("pw", encodedPassword); 
 
            // The credentials travel in the query string, and the settings travel in the form body
            // further down.
            string param = string.Format("firmware_update_configuration?{0}", _httpHelper.GetParameters(pairs)); 
             
            param = GetAuthParams(param); 
 
            var request = _httpHelper.GetRequest(URLToUse, param, "PUT"); 
             
            // The same dictionary is reused for the body, so it must be cleared first or owner and
            // pw would also be written into the body.
            pairs.Clear();  
             
            pairs.Add("auto_install", enabled ? "enable" : "disable");  
            // Day and hour are forwarded as strings exactly as given, with no range check here.
            pairs.Add("auto_install_day", day); 
            pairs.Add("auto_install_hour", hour); 
             
            var content = _httpHelper.GetParameters(pairs); 

            AddRequestContent(request, content); 

            _httpHelper.GetResponse(request); 
             
            // Only 200 OK counts as success, so a 201 or 204 left in LastHttpStatusCode also
            // raises this general Exception.
            if (_httpHelper.LastHttpStatusCode != HttpStatusCode.OK ) 
            { 
                throw new Exception(string.Format("Set auto firmware update to {0} - failed", enabled.ToString())); 
            } 
        }

        public override void AcceptEULA()
        {
            // Returns early when acceptance is already known, so repeated calls send no second
            // POST.
            if (IsEULAAccepted() == true)
            {
                return;
            }

            string param = "eula_acceptance";
            param = GetAuthParams(param);
            var request = _httpHelper.GetRequest(URLToUse, param, "POST");

            // no need to encode anything 
            string content = "accepted=yes";
            AddRequestContent(request, content); 

            _httpHelper.GetResponseObject(request);
            // Records acceptance locally after the POST so that later checks skip the network.
            _isEULAAAccepted = true;
        }

        /// <summary>
        /// Once _isEULAAAccepted is true it is returned without a request; this method only ever
        /// sets the flag to true and never resets it.
        /// </summary>
        protected Boolean IsEULAAccepted()
        {
            if (_isEULAAAccepted == true)
            {
                return true;
            }
            string param = "eula_acceptance";
            param = GetAuthParams(param);
            var request = _httpHelper.GetRequest(URLToUse, param);
            // 404 is passed as an expected status, so a device with no acceptance record gives a
            // null or empty result instead of an error, and the method falls through to return the
            // cached value, false.
            var response = _httpHelper.GetResponseObject(request, typeof(EulaAcceptance), new HttpStatusCode[] { HttpStatusCode.NotFound }) as EulaAcceptance;
            if (response != null)
            {
                if (IsYes(response.Accepted) == true)
                {
                    _isEULAAAccepted = true;
                }
            }

            return _isEULAAAccepted;
        }

        #region overriden functions to support creating user account

        /// <summary>
        /// 403 is registered as expected so that it comes back as a status instead of a failure;
        /// the XML body is read but not used.
        /// </summary>
        protected override CreateRemoteUserAccountResult GetResponseForCreateWD2goDeviceUser(HttpWebRequest request)
        {
            HttpStatusCode[] expectedStatusCodes = new HttpStatusCode[] { HttpStatusCode.Forbidden };
            var response = _httpHelper.GetResponseXmlDocument(request, expectedStatusCodes);
            // 403 maps to AccountAlreadyExists and 201 maps to NewAccountCreated; any other
            // status, including 200, falls through to AccountCreationFailed.
            if (HttpStatusCode.Forbidden == _httpHelper.LastHttpStatusCode)
            {
                // http error 403 - user account already exist on the device
                return CreateRemoteUserAccountResult.AccountAlreadyExists;
            }

            if (HttpStatusCode.Created == _httpHelper.LastHttpStatusCode)
            {
                // http status 201 - user account created successfully on the device
                return CreateRemoteUserAccountResult.NewAccountCreated;
            }

            // create user account failed
            return CreateRemoteUserAccountResult.AccountCreationFailed;
        }

        #endregion overriden functions to support creating user account

        #region date / time functions

        public override DateTimeConfiguration GetDateTimeConfiguration(string adminUserName, string adminPassword)
        {
            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            pairs.Add("owner", adminUserName);
            pairs.Add("pw", encodedPassword);
            // The credentials go in the query string, as in the other date and time calls; the
            // password is base64-encoded unless it is empty.
            string param = string.Format("date_time_configuration?{0}", _httpHelper.GetParameters(pairs));
            
            param = GetAuthParams(param);
            var request = _httpHelper.GetRequest(URLToUse, param);
            var response = _httpHelper.GetResponseObject(request, typeof(DateTimeConfiguration)) as DateTimeConfiguration;
            // The device's own value is normalised case-insensitively: "on" or "ON" becomes
            // RESULT_STATUS_TRUE, and anything else, including null, becomes "false".
            response.NtpService = string.Compare(response.NtpService, "on", true) == 0 ? RESULT_STATUS_TRUE : "false";
            return response;
        }

        public override void SetDateTimeConfiguration(DateTimeConfiguration dateTimeConfig, string adminUserName, string adminPassword)
        {
            // Converts the normalised flag back to the device's "on"/"off" form; this changes the
            // caller's object in place, so afterwards its NtpService reads "on" or "off".
            dateTimeConfig.NtpService = string.Compare(dateTimeConfig.NtpService, RESULT_STATUS_TRUE, true) == 0
                                            ? "on" : "off";

            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            pairs.Add("owner", adminUserName);
            pairs.Add("pw", encodedPassword);
            string param = string.Format("date_time_configuration?{0}", _httpHelper.GetParameters(pairs));

            param = GetAuthParams(param);
            var request = _httpHelper.GetRequest(URLToUse, param, "PUT");

            // The dictionary now holds the body fields, so the credentials are cleared to keep
            // them in the query string only.
            pairs.Clear();
            pairs.Add("datetime", dateTimeConfig.DateTime);
            pairs.Add("ntpservice", dateTimeConfig.NtpService);
            pairs.Add("ntpsrv0", dateTimeConfig.NtpServer0);
            pairs.Add("ntpsrv1", dateTimeConfig.NtpServer1);
            pairs.Add("ntpsrv_user", dateTimeConfig.NtpServerUser);

            // A null or empty time zone name is left out of the body; every other field is sent
            // even when null.
            if (string.IsNullOrEmpty(dateTimeConfig.TimeZoneName) == false) 
            { 
                pairs.Add("time_zone_name", dateTimeConfig.TimeZoneName); 
            } 

            var content = _httpHelper.GetParameters(pairs);

            AddRequestContent(request, content);

            // Unlike SetAutoUpdateFirmware, this call does not inspect LastHttpStatusCode
            // afterwards.
            _httpHelper.GetResponse(request);
        }

        public override TimeZones GetTimeZones(string adminUserName, string adminPassword)
        {
            string encodedPassword = string.IsNullOrEmpty(adminPassword) ? string.Empty : EncodeToBase64(adminPassword);
            Dictionary<string, string> pairs = new Dictionary<string, string>();
            pairs.Add("owner", adminUserName);
            pairs.Add("pw", encodedPassword);
            string param = string.Format("time_zones?{0}", _httpHelper.GetParameters(pairs));

            param = GetAuthParams(param);
            var request = _httpHelper.GetRequest(URLToUse, param);
            // The time_zones XML is deserialized into the TimeZones list, one entry per time_zone
            // element.
            var response = _httpHelper.GetResponseObject(request, typeof(TimeZones)) as TimeZones;
            return response;
        }

        #endregion date / time functions

        #region utilities

        /// <summary>
        /// Must run after the request is created and before its response is read, because it writes
        /// the whole body to the request stream; content type and length are set before the stream
        /// is opened.
        /// </summary>
        protected static void AddRequestContent(HttpWebRequest request, string data)
        {
            // set request content type
            request.ContentType = "application/x-www-form-urlencoded";
            // set request content -using readable encoding (UTF-8)
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            // The length is counted in UTF-8 bytes rather than characters; for example, "é" counts
            // as 2 bytes.
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
            }
        }

        #endregion utilities
    }
}
