using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;
using ZalvaZo.Cloud.BackEnd;
using ZalvaZo.Cloud.BL;
using ZalvaZo.Cloud.Protocol;
using ZalvaZo.Common;

namespace ZalvaZo.Cloud.Tests
{
	[Collection("Store")]
	public class HttpServiceTests
	{
		[Fact]
		public void PostsJsonWithAuthCookie()
		{
			string url = SyncTests.FreeUrl();
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add(url);
				listener.Start();
				Task.Run(() =>
				{
					for (int i = 0; i < 2; i++)
						Echo(listener.GetContext());
				});

				Program.RegisterServices();
				using (IHttpService service = DIContainer.Instance.Resolve<IHttpService>(new { webServerUrl = url, authToken = "secret" }))
				{
					var request = new PrintDetailsDTO { Member = new MemberDTO { imageFileName = "anna.jpg", imageContent = new byte[] { 1, 2 } } };
					PrintDetailsDTO reply = service.Post<PrintDetailsDTO, PrintDetailsDTO>("echo", request);
					Assert.Equal("anna.jpg", reply.Member.imageFileName);
					Assert.Equal(new byte[] { 1, 2 }, reply.Member.imageContent);

					Assert.Contains("NotFound", Assert.Throws<Exception>(() => service.Post<PrintDetailsDTO, PrintDetailsDTO>("missing", request)).Message);
				}
			}
		}

		// echoes the JSON posted to /echo by a caller with the CloudAuth cookie; anything else is not found
		private static void Echo(HttpListenerContext context)
		{
			Cookie cookie = context.Request.Cookies["CloudAuth"];
			if (context.Request.Url.AbsolutePath == "/echo" && cookie != null && cookie.Value == "secret")
			{
				context.Response.ContentType = "application/json";
				context.Request.InputStream.CopyTo(context.Response.OutputStream);
			}
			else
				context.Response.StatusCode = 404;
			context.Response.Close();
		}
	}
}
