// Stand-in for an OData (Atom) data service, which no server package here provides: an HttpListener on loopback that
// serves one entity set, "Items" (Id, Name), in pages linked by a next link, inserts an entry that is POSTed to it, and
// answers a $batch of queries. Only what SELVARIX's ResultsPage<T> and Extensions.ExecuteAsync, SaveChangesAsync and
// ExecuteBatchAsync ask of a data service. Run alone: DataService.exe PORT [PAGE_SIZE] [COUNT] (COUNT items to start with)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace DataService
{
	public sealed class AtomServer : IDisposable
	{
		static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
		static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
		static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

		readonly HttpListener _listener = new HttpListener();
		readonly int _pageSize;
		public readonly string Root;
		public readonly List<KeyValuePair<int, string>> Items = new List<KeyValuePair<int, string>>();

		public AtomServer(int port, int pageSize)
		{
			_pageSize = pageSize;
			Root = "http://127.0.0.1:" + port + "/";
			_listener.Prefixes.Add(Root);
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_listener.Close();
		}

		void Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try { context = _listener.GetContext(); }
				catch (Exception) { return; }
				try
				{
					var body = new StreamReader(context.Request.InputStream).ReadToEnd();
					var answer = Answer(context.Request.HttpMethod, context.Request.Url, context.Request.ContentType, body);
					Write(context.Response, answer);
				}
				catch (Exception error)
				{
					Write(context.Response, new Response(500, "text/plain", error.ToString()));
				}
			}
		}

		sealed class Response
		{
			public readonly int Status;
			public readonly string ContentType;
			public readonly string Body;
			public string Location;

			public Response(int status, string contentType, string body)
			{
				Status = status;
				ContentType = contentType;
				Body = body;
			}
		}

		static void Write(HttpListenerResponse response, Response answer)
		{
			response.StatusCode = answer.Status;
			response.ContentType = answer.ContentType;
			response.AddHeader("DataServiceVersion", "2.0;");
			if (answer.Location != null)
				response.AddHeader("Location", answer.Location);
			var bytes = Encoding.UTF8.GetBytes(answer.Body);
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}

		Response Answer(string method, Uri url, string contentType, string body)
		{
			var path = url.AbsolutePath.Trim('/');
			// Any GET whose path begins with "Items", including a single entry such as Items(3),
			// gets a page of the whole feed; an OData service would answer a keyed path with that
			// one entry.
			if (method == "GET" && path.StartsWith("Items"))
				return Feed(url);
			if (method == "POST" && path == "Items")
				return Insert(body);
			if (method == "POST" && path == "$batch")
				return Batch(contentType, body);
			return new Response(404, "text/plain", "not found: " + method + " " + url);
		}

		// one page of the entity set, from the index that the next link carries, and a next link while more are left
		Response Feed(Uri url)
		{
			// Only $skiptoken is read from the query; other query options such as $filter, $top or
			// $orderby are ignored here, where an OData service applies them.
			var match = Regex.Match(url.Query, @"\$skiptoken=(\d+)");
			var skip = match.Success ? int.Parse(match.Groups[1].Value) : 0;
			List<KeyValuePair<int, string>> page;
			bool more;
			lock (Items)
			{
				page = Items.Skip(skip).Take(_pageSize).ToList();
				more = skip + _pageSize < Items.Count;
			}
			var feed = new XElement(Atom + "feed", new XAttribute(XNamespace.Xml + "base", Root),
				new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
				new XElement(Atom + "title", "Items"), new XElement(Atom + "id", Root + "Items"),
				new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
				page.Select(Entry));
			if (more)
				feed.Add(new XElement(Atom + "link", new XAttribute("rel", "next"), new XAttribute("href", Root + "Items?$skiptoken=" + (skip + _pageSize))));
			return new Response(200, "application/atom+xml;charset=utf-8", feed.ToString());
		}

		XElement Entry(KeyValuePair<int, string> item)
		{
			return new XElement(Atom + "entry",
				new XElement(Atom + "id", Root + "Items(" + item.Key + ")"),
				new XElement(Atom + "title"), new XElement(Atom + "updated", DateTime.UtcNow.ToString("o")),
				new XElement(Atom + "author", new XElement(Atom + "name")),
				new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", "Items(" + item.Key + ")")),
				new XElement(Atom + "content", new XAttribute("type", "application/xml"),
					new XElement(M + "properties",
						new XElement(D + "Id", new XAttribute(M + "type", "Edm.Int32"), item.Key),
						new XElement(D + "Name", item.Value))));
		}

		// an entry POSTed to the set: its Name is kept under the next Id
		Response Insert(string body)
		{
			var name = (string)XElement.Parse(body).Descendants(D + "Name").Single();
			KeyValuePair<int, string> item;
			lock (Items)
			{
				item = new KeyValuePair<int, string>(Items.Count == 0 ? 1 : Items.Max(i => i.Key) + 1, name);
				Items.Add(item);
			}
			var entry = Entry(item);
			entry.Add(new XAttribute(XNamespace.Xml + "base", Root), new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M));
			return new Response(201, "application/atom+xml;charset=utf-8", entry.ToString()) { Location = Root + "Items(" + item.Key + ")" };
		}

		// each part of the multipart request is a GET; each is answered in a part of the multipart response
		Response Batch(string contentType, string body)
		{
			var boundary = Regex.Match(contentType, "boundary=([^;]+)").Groups[1].Value;
			var answer = new StringBuilder();
			const string RESPONSE_BOUNDARY = "batchresponse_stand-in";
			foreach (var part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
			{
				var request = Regex.Match(part, @"^(GET) (\S+) HTTP/1\.1", RegexOptions.Multiline);
				if (!request.Success)
					continue;
				var inner = Answer(request.Groups[1].Value, new Uri(new Uri(Root), request.Groups[2].Value), null, "");
				answer.Append("--" + RESPONSE_BOUNDARY + "\r\nContent-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n\r\n");
				answer.Append("HTTP/1.1 " + inner.Status + " " + (HttpStatusCode)inner.Status + "\r\n");
				answer.Append("DataServiceVersion: 2.0;\r\nContent-Type: " + inner.ContentType + "\r\n\r\n" + inner.Body + "\r\n");
			}
			answer.Append("--" + RESPONSE_BOUNDARY + "--\r\n");
			return new Response(202, "multipart/mixed; boundary=" + RESPONSE_BOUNDARY, answer.ToString());
		}

		static void Main(string[] args)
		{
			using (var server = new AtomServer(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 2))
			{
				for (var id = 1; id <= (args.Length > 2 ? int.Parse(args[2]) : 0); ++id)
					server.Items.Add(new KeyValuePair<int, string>(id, "item " + id));
				Console.WriteLine("serving Items on {0}; POST an entry to {0}Items to add one; Enter stops", server.Root);
				Console.ReadLine();
			}
		}
	}
}
