/*
 * Wraps one HttpClient set up for a web server. The base address always ends in a slash, and every
 * request carries the auth token as a CloudAuth cookie and asks for JSON. Get and Post block on
 * the async calls, throw when the status is not a success, and read the JSON body into the
 * requested type. Disposal releases the client.
 */
using System;
using System.Net.Http;
using ZalvaZo.Common.Variables;

namespace ZalvaZo.Cloud.BL
{
	/// <summary>
	/// Wrapper over System.Net.Http.HttpClient
	/// </summary>
	public class HttpService : IHttpService
	{
		public HttpService(IVariableProvider variables, string webServerUrl, string authToken)
		{
			this.variables = variables;
			this.authToken = authToken;

			// Without the trailing slash, a relative URL replaces the last segment of the base: a
			// base ending in /app resolves "api/x" next to app rather than under it.
			if (!webServerUrl.EndsWith("/"))
				webServerUrl = webServerUrl + "/";

			var uri = new Uri(webServerUrl);

			var handler = new System.Net.Http.HttpClientHandler();
			handler.CookieContainer = new System.Net.CookieContainer();
			// The cookie is registered for the base URI, so requests to that server send it.
			handler.CookieContainer.Add(uri, new System.Net.Cookie("CloudAuth", authToken));

			this.httpClient = new System.Net.Http.HttpClient(handler);
			this.httpClient.BaseAddress = uri;
			this.httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
		}

		/// <summary>
		/// HttpClient provided by this service
		/// </summary>
		public System.Net.Http.HttpClient Client
		{
			get { return httpClient; }
		}

		/// <summary>
		/// GET method
		/// </summary>
		T IHttpService.Get<T>(string url)
		{
			// Blocking on Result holds the calling thread until the response arrives; failures
			// inside the task surface as AggregateException.
			var response = httpClient.GetAsync(url).Result;

			if(response.IsSuccessStatusCode == false)
				throw new Exception("HTTP GET to url " + url + " failed with status code: " + response.StatusCode);

			return response.Content.ReadAsAsync<T>().Result;
		}

		/// <summary>
		/// POST method
		/// </summary>
		ResponseT IHttpService.Post<RequestT, ResponseT>(string url, RequestT request)
		{
			// Serializes the request as JSON before posting; the response is handled the same way
			// as in Get.
			var response = httpClient.PostAsJsonAsync(url, request).Result;

			if(response.IsSuccessStatusCode == false)
				throw new Exception("HTTP POST to url " + url + " failed with status code: " + response.StatusCode);

			return response.Content.ReadAsAsync<ResponseT>().Result;
		}

		/// <summary>
		/// The client is set to null after disposal, so later calls through this instance fail.
		/// </summary>
		void IDisposable.Dispose()
		{
			httpClient.Dispose();
			httpClient = null;
		}

		private IVariableProvider variables;
		private System.Net.Http.HttpClient httpClient;
		private string authToken;
	}

	/// <summary>
	/// Http service interface
	/// </summary>
	public interface IHttpService : IDisposable
	{
		T Get<T>(string url);
		ResponseT Post<RequestT, ResponseT>(string url, RequestT request);
		System.Net.Http.HttpClient Client { get; }
	}

}
