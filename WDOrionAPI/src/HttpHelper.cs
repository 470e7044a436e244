using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace WDHttpHelper
{
	/// <summary>
	/// Builds REST requests under a base URL and reads their responses as text, XML or objects.
	/// </summary>
	public class HttpHelper
	{
		public delegate void LogStreamHandler(Stream inStream, string location, bool forceLogging);
		public delegate void LogStringHandler(string msg, string location, bool forceLogging);

		private const string LOCATION = "HttpHelper";

		/// <summary>
		/// Receives the response bodies of verbose calls (a seekable stream).
		/// </summary>
		public LogStreamHandler LogStream;

		/// <summary>
		/// Receives the requests and responses.
		/// </summary>
		public LogStringHandler LogString;

		/// <summary>
		/// Constructor; requests have no timeout until WebRequestTimeout is set.
		/// </summary>
		public HttpHelper(KeyValueConfigurationCollection cfg)
		{
			WebRequestTimeout = System.Threading.Timeout.Infinite;
		}

		/// <summary>
		/// Timeout of each request in milliseconds; -1 is infinite.
		/// </summary>
		public int WebRequestTimeout { get; set; }

		/// <summary>
		/// Status of the last response, error ones included.
		/// </summary>
		public HttpStatusCode LastHttpStatusCode { get; private set; }

		/// <summary>
		/// Null until a response sets cookies; then sent with every later request.
		/// </summary>
		public CookieContainer Cookies { get; private set; }

		/// <summary>
		/// Returns the URL-encoded query "k=v&amp;k2=v2".
		/// </summary>
		public string GetParameters(Dictionary<string, string> parameters)
		{
			return string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
		}

		/// <summary>
		/// Returns a request for the relative path and query under baseUrl; GET when method is null.
		/// </summary>
		public HttpWebRequest GetRequest(Uri baseUrl, string relative, string method = null, bool verboseBody = false)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(baseUrl, relative));
			request.Method = method ?? "GET";
			request.Timeout = WebRequestTimeout;
			request.CookieContainer = Cookies ?? new CookieContainer();
			Log(request.Method + " " + request.RequestUri);
			return request;
		}

		/// <summary>
		/// Returns the response; any failure throws.
		/// </summary>
		public HttpWebResponse GetResponse(HttpWebRequest request)
		{
			return GetResponse(request, null, false);
		}

		/// <summary>
		/// Returns the response, logging its headers when verboseHeaders is set; any failure throws.
		/// </summary>
		public HttpWebResponse GetResponse(HttpWebRequest request, bool verboseHeaders, bool verboseBody)
		{
			HttpWebResponse response = GetResponse(request, null, verboseBody);
			if (verboseHeaders)
			{
				Log(response.Headers.ToString());
			}
			return response;
		}

		/// <summary>
		/// Returns the response, or null when its failure status is one of expected; any other failure throws.
		/// </summary>
		public HttpWebResponse GetResponse(HttpWebRequest request, HttpStatusCode[] expected, bool verboseBody)
		{
			try
			{
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				LastHttpStatusCode = response.StatusCode;
				if (Cookies == null && response.Cookies.Count > 0)
				{
					Cookies = request.CookieContainer;
				}
				Log((int)response.StatusCode + " " + request.RequestUri);
				return response;
			}
			catch (WebException e)
			{
				HttpWebResponse response = e.Response as HttpWebResponse;
				LastHttpStatusCode = (response != null) ? response.StatusCode : 0;
				string body = string.Empty;
				if (response != null)
				{
					using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					{
						body = reader.ReadToEnd();
					}
				}
				Log((int)LastHttpStatusCode + " " + request.RequestUri + " " + body);
				if (response != null && expected != null && expected.Contains(response.StatusCode))
				{
					return null;
				}
				WebException failure = new WebException(e.Message, e, e.Status, e.Response);
				failure.Data["body"] = body;
				throw failure;
			}
		}

		/// <summary>
		/// Returns the response body as text; any failure throws.
		/// </summary>
		public string GetResponseString(HttpWebRequest request)
		{
			using (MemoryStream body = GetResponseBody(request, null, false))
			{
				return Encoding.UTF8.GetString(body.ToArray());
			}
		}

		/// <summary>
		/// Returns the response as XML; null for an expected failure status or an empty body.
		/// </summary>
		public XmlDocument GetResponseXmlDocument(HttpWebRequest request, HttpStatusCode[] expected = null)
		{
			using (MemoryStream body = GetResponseBody(request, expected, false))
			{
				if (body == null || body.Length == 0)
				{
					return null;
				}
				XmlDocument doc = new XmlDocument() { XmlResolver = null };
				doc.Load(body);
				return doc;
			}
		}

		/// <summary>
		/// Returns the XML response read as type; null for a null type, an expected failure status or an empty body.
		/// </summary>
		public object GetResponseObject(HttpWebRequest request, Type type = null, HttpStatusCode[] expected = null, string exceptionMessage = null, bool verboseBody = false)
		{
			using (MemoryStream body = GetResponseBody(request, expected, verboseBody, exceptionMessage))
			{
				if (type == null || body == null || body.Length == 0)
				{
					return null;
				}
				using (XmlReader reader = XmlReader.Create(body, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				{
					return new DataContractSerializer(type).ReadObject(reader);
				}
			}
		}

		/// <summary>
		/// Returns the JSON response read as type; null for an expected failure status or an empty body.
		/// </summary>
		public object GetResponseJsonObject(HttpWebRequest request, Type type, HttpStatusCode[] expected = null, bool verboseBody = false)
		{
			using (MemoryStream body = GetResponseBody(request, expected, verboseBody))
			{
				if (body == null || body.Length == 0)
				{
					return null;
				}
				return new DataContractJsonSerializer(type).ReadObject(body);
			}
		}

		/// <summary>
		/// Gives the body and status of the failed response behind an exception of this helper.
		/// </summary>
		public void GetWebExceptionResponse(Exception ex, out string body, out HttpStatusCode status)
		{
			body = (ex != null && ex.Data["body"] is string) ? (string)ex.Data["body"] : string.Empty;
			WebException webException = ex as WebException;
			HttpWebResponse response = (webException != null) ? webException.Response as HttpWebResponse : null;
			status = (response != null) ? response.StatusCode : 0;
		}

		private MemoryStream GetResponseBody(HttpWebRequest request, HttpStatusCode[] expected, bool verboseBody, string exceptionMessage = null)
		{
			HttpWebResponse response;
			try
			{
				response = GetResponse(request, expected, verboseBody);
			}
			catch (WebException e) when (exceptionMessage != null)
			{
				WebException failure = new WebException(exceptionMessage, e, e.Status, e.Response);
				failure.Data["body"] = e.Data["body"];
				throw failure;
			}
			if (response == null)
			{
				return null;
			}
			using (response)
			{
				MemoryStream body = new MemoryStream();
				using (Stream stream = response.GetResponseStream())
				{
					stream.CopyTo(body);
				}
				body.Position = 0;
				if (verboseBody && LogStream != null)
				{
					LogStream(body, LOCATION, false);
					body.Position = 0;
				}
				return body;
			}
		}

		private void Log(string message)
		{
			if (LogString != null)
			{
				LogString(message, LOCATION, false);
			}
		}
	}
}
