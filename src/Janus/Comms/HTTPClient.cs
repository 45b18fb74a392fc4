/*
 * Sends HTTP GET and POST requests through the Crestron HttpClient, creating a new client for each
 * call and disposing it in the finally block. GET copies the caller's headers onto the request and
 * collects the response headers into the out dictionary. POST maps a few header names onto client
 * or request properties. Neither method throws: HTTP errors go to reportHttpError, other
 * exceptions are logged, and the method returns null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net;

using Janus.Debug;

namespace Janus.Comms
{
	internal class HTTPClient : HTTPClientBase
	{
		public override string DerivedGetRequest(string url, Dictionary<string, string> headers, out Dictionary<string, string> respHeaders)
		{
			string text = null;
			respHeaders = new Dictionary<string, string>();
			HttpClient httpClient = null;
			try
			{

				httpClient = new HttpClient();
				// Base-class credentials are used only when both are set and the caller gave no
				// Authorization header, so an explicit header takes precedence.
				if (Username != null && Password != null)
				{
					if (headers == null || !headers.ContainsKey("Authorization")) {
						httpClient.UserName = Username;
						httpClient.Password = Password;
					}
				}
				HttpClientRequest httpClientRequest = new HttpClientRequest();
				httpClientRequest.Url = new UrlParser(url);
				myDebugger.PrintLine("DerivedGetRequest - Parsed URL = " + httpClientRequest.Url);
                if (headers == null)
                {
                    myDebugger.PrintLine("Headers are null");
                }
                else
                {
                    myDebugger.PrintLine("Request headers:");
                    foreach (KeyValuePair<string, string> item in headers)
                    {
                        // KeepAlive is a client setting rather than a header, and any value except
                        // exactly "true" turns it off.
                        if (item.Key == "KeepAlive")
                        {
                            httpClient.KeepAlive = item.Value == "true";
                        }
                        else
                        {
                            httpClientRequest.Header.AddHeader(new HttpHeader(item.Key, item.Value));
                        }
                        myDebugger.PrintLine(item.Key + ": " + item.Value);
                    }
                }

				HttpClientResponse httpClientResponse = httpClient.Dispatch(httpClientRequest);

				if (httpClientResponse != null)
				{
                    if (httpClientResponse.Header == null)
					{
						myDebugger.PrintLine("Response has no headers");
					} else {
                        myDebugger.PrintLine("Response headers:");

                        foreach (HttpHeader header in httpClientResponse.Header) {
                            // Assigning through the indexer means a repeated header name keeps its
                            // last value instead of throwing on a duplicate key.
                            respHeaders[header.Name] = header.Value;
                            myDebugger.PrintLine(header.Name + ": " + header.Value);
                        }
                    }
					text = httpClientResponse.ContentString;
				}
			}
			catch (HttpException e)
			{
				reportHttpError("GET", url, e);
			}
			catch (Exception ex)
			{
				myDebugger.PrintLine("Exception: " + ex.ToString());
			}
			finally
			{
				if (httpClient != null)
				{
					httpClient.Dispose();
				}
			}

			// Null if dispatch threw or returned no response.
			return text;
		}

		public override string PostRequest(string url, string postData)
		{
			return PostRequest(url, postData, null);
		}

		/// <param name="headers">Accepts a Dictionary of headers, to be included in each Http request</param>
		public override string PostRequest(string url, string postData, Dictionary<string, string> headers)
		{
			string text = null;

			myDebugger.PrintLine("To Fetch: " + url);
			byte[] data = ASCIIEncoding.ASCII.GetBytes(postData);
			HttpClient httpClient = null;
			try
			{
				HttpClientRequest httpClientRequest = new HttpClientRequest();
				httpClient = new HttpClient();
				myDebugger.PrintLine("PostRequest url=" + url);
				myDebugger.PrintLine("PostRequest postData=" + postData);

                if (headers != null)
				{
					foreach (KeyValuePair<string, string> item in headers)
					{
						if (item.Key == "User-Agent")
						{
							httpClient.UserAgent = item.Value;
						}
						else if (item.Key == "Content-Type")
						{
							httpClientRequest.Header.ContentType = item.Value;
						}
						else if (item.Key == "KeepAlive")
						{
							httpClient.KeepAlive = item.Value == "true";
						}
						// Every header, including the three mapped above, is also set as a raw
						// header value.
						httpClientRequest.Header.SetHeaderValue(item.Key, item.Value);
					}
				}
				httpClientRequest.RequestType = RequestType.Post;
				httpClientRequest.ContentString = postData;
				httpClientRequest.Url = new UrlParser(url);
				HttpClientResponse httpClientResponse = httpClient.Dispatch(httpClientRequest);
				myDebugger.PrintLine(httpClientResponse.ContentString);
				text = httpClientResponse.ContentString;
				// An empty body is replaced by the status code as text. For example, a body-less
				// 204 returns "204", so a successful call still yields a non-empty string.
				if (string.IsNullOrEmpty(text)) {
					text = httpClientResponse.Code.ToString();
				}
			}
			catch (HttpException e)
			{
				reportHttpError("POST", url, e);
			}
			catch (Exception ex)
			{
				myDebugger.PrintLine("Exception: " + ex.ToString());
			}
			finally
			{
				if (httpClient != null)
				{
					httpClient.Dispose();
				}
			}

			myDebugger.PrintLine("Got response: " + text);
			// Null only when an exception was caught before text was assigned.
			return text;
		}
	}

}
