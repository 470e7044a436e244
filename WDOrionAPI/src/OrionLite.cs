/*
 * Reads a device's system information over plain HTTP with one GET to its REST system_information
 * endpoint, using the configured timeout. DoWebRequest reports the status, whether an exception
 * occurred, and the body through out parameters; GetSystemInformation parses the body only when no
 * exception occurred and the status is OK or still the initial Unused value. Any failure,
 * including parse errors, leaves the result null, and steps are logged only when a Logger is set.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Runtime.Serialization;
using WDLog;
using System.Xml;
using WDHttpHelper;

namespace WDOrionAPI
{
    public class OrionLite : IOrion
    {
        #region Constructor

        public OrionLite( string deviceIpAddress )
        {
            DeviceIPAddress = deviceIpAddress;
        }

        #endregion


        #region Properties

        public Logger Logger { get; set; }
        /// <summary>
        /// Defaults to Infinite (-1), so a request waits indefinitely unless a caller sets
        /// milliseconds.
        /// </summary>
        public int Timeout { get; set; } = System.Threading.Timeout.Infinite;
        public string DeviceIPAddress { get; set; }

        #endregion


        #region Methods

        public Serializable.SystemInformation GetSystemInformation()
        {
            Serializable.SystemInformation systemInformation = null;
            HttpStatusCode httpCode = HttpStatusCode.Unused;
            bool exceptionRaised = false;
            string response = "";

            Log("WDOrionAPI.OrionaLite.GetSystemInformation", DeviceIPAddress);

            try
            {
                string requestUrl = "http://" + DeviceIPAddress + "/api/1.0/rest/system_information";
                this.DoWebRequest( requestUrl, out httpCode, out exceptionRaised, out response );

                if (exceptionRaised == false)
                {
                    // HttpWebRequest throws for error statuses, so those arrive as
                    // exceptionRaised; Unused is the value DoWebRequest starts with.
                    if ( httpCode == HttpStatusCode.OK || httpCode == HttpStatusCode.Unused )
                    {
                        systemInformation = GetResponseAsSystemInformation( response );
                        // Null means the body lacked the system_information element or did not
                        // deserialize to that type.
                        if ( systemInformation == null )
                        {
                            Log( "WDOrionAPI.OrionaLite.GetSystemInformation", "Returned null, device at " + DeviceIPAddress + " is probably not a known DALMEVIA type." );
                        }
                        else
                        {
                            Log( "WDOrionAPI.OrionaLite.GetSystemInformation", DeviceIPAddress + " " + systemInformation.ModelNumber + " " + systemInformation.ModelName );
                        }
                    }
                }
            }
            catch
            {
            }

            return systemInformation;
        }

        #endregion


        #region IDisposable

        /// <summary>
        /// Nothing is held between calls, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion


        #region Helper Methods

        private Serializable.SystemInformation GetResponseAsSystemInformation(string response)
        {
            Serializable.SystemInformation systemInformation = null;

            // Bodies without this element are not parsed and give null.
            if ( response.Contains("<system_information>") )
            {
                using (StringReader reader = new StringReader(response))
                {
                    // DTDs are prohibited and no resolver is set, so the parser fetches no
                    // external entities.
                    using (XmlReader xmlReader = new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
                    {
                        DataContractSerializer serializer = new DataContractSerializer(typeof(Serializable.SystemInformation));
                        systemInformation = serializer.ReadObject(xmlReader) as Serializable.SystemInformation;
                        xmlReader.Close();
                        reader.Close();
                    }
                }
            }

            return systemInformation;
        }

        private void DoWebRequest(string url, out HttpStatusCode status, out bool exception, out string response)
        {
            // Defaults come first because out parameters must be assigned on every path, including
            // the catch.
            status = HttpStatusCode.Unused;
            exception = false;
            response = string.Empty;

            HttpWebRequest request = null;
            HttpWebResponse webResponse = null;
            try
            {
                Uri uri = new Uri(url);
                request = WebRequest.Create(uri) as HttpWebRequest;
                request.Timeout = this.Timeout;
                webResponse = request.GetResponse() as HttpWebResponse;
                status = webResponse.StatusCode;

                using (StreamReader sr = new StreamReader(webResponse.GetResponseStream()))
                {
                    response = sr.ReadToEnd();
                    sr.Close();
                }
            }
            catch
            {
                // Any failure, HTTP error statuses included, is reported only through this flag;
                // status keeps whatever was assigned before the failure.
                exception = true;
            }
            finally
            {
                // The response is closed even if reading failed, releasing the connection.
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Logging is optional; a null Logger silences it.
        /// </summary>
        private void Log(string location, string message)
        {
            if (Logger != null)
            {
                Logger.Log(location, message);
            }
        }

        #endregion
    }
}
