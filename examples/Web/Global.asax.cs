// The example web application: routes `bundle` to a JsonPHttpHandler and `signed` to a SignedHttpHandler
// whose inner handler writes back the query it was given.
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Web;
using System.Web.Routing;
using SELVARIX.Weld.Base;

namespace WebExample
{
	public class Global : HttpApplication
	{
		protected void Application_Start(object sender, EventArgs e)
		{
			PerformanceCounters.Create(typeof(HandlerCounters));
			var key = Convert.FromBase64String(ConfigurationManager.AppSettings["SignedKey"]);
			RouteTable.Routes.Add(new Route("bundle", new FuncRouteHandler(request => new JsonPHttpHandler())));
			RouteTable.Routes.Add(new Route("signed", new FuncRouteHandler(request => new SignedHttpHandler(new EchoHandler(), key))));
		}
	}

	// writes back the query it was given
	public sealed class EchoHandler : HttpAsyncHandlerBase
	{
		public override Task ProcessRequestAsync(HttpContext context)
		{
			context.Response.ContentType = "text/plain";
			context.Response.Write(context.Request.QueryString.ToString());
			return Task.FromResult(0);
		}
	}
}
