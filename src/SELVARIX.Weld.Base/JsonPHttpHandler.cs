/*
 * Builds one JavaScript response from files named in the query string. Every parameter other than
 * r, v and iu is a callback name, and its value lists files separated by ';' or ','. All distinct
 * files are read concurrently up front. The iterator then yields each read in parameter order to
 * Task.Factory.Iterate, which drives it asynchronously. Files ending in "js" are appended raw;
 * others are passed as a JSON string to their callback. Each file becomes a dependency for the
 * ETag and Last-Modified headers, and the text is minified, passed through Compress and copied to
 * the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace SELVARIX.Weld.Base
{
    public class JsonPHttpHandler : CacheForPeriodHttpHandler
    {
        public const string PARAMETER_ROOT = "r";
        public const string PARAMETER_VERSION = "v";
        public const string PARAMETER_INCLUDE_URL = "iu";

        private readonly Func<string, string> _MinifyJS;

        /// <summary>
        /// Uses an identity minifier and a five-minute last-modified granularity.
        /// </summary>
        public JsonPHttpHandler()
            : this(s => s, TimeSpan.FromMinutes(5))
        {
        }

        public JsonPHttpHandler(Func<string, string> MinifyJS, TimeSpan last_modified_granularity)
            : base(last_modified_granularity)
        {
            _MinifyJS = MinifyJS;
        }

        private IEnumerable<Task> _ProcessRequestNotCachedAsync(HttpContext context)
        {
            var request = context.Request;
            var response = context.Response;

            var server = context.Server;
            // The reserved parameters are removed from this copy, so every remaining key is
            // treated as a callback name.
            var parameters = new System.Collections.Specialized.NameValueCollection(request.QueryString);
            var root = parameters[PARAMETER_ROOT];
            if (root != null)
            {
                parameters.Remove(PARAMETER_ROOT);
            }
            else
            {
                // With no root, each file name is mapped as given.
                root = string.Empty;
            }
            // The version is only removed, so it is not taken for a callback name.
            var version = parameters[PARAMETER_VERSION];
            if (version != null)
            {
                parameters.Remove(PARAMETER_VERSION);
            }
            var include_url_text = parameters[PARAMETER_INCLUDE_URL];
            if (include_url_text != null)
            {
                parameters.Remove(PARAMETER_INCLUDE_URL);
            }
            bool include_url;
            // Missing or unparsable text leaves include_url false; "true" in any case turns it on.
            bool.TryParse(include_url_text, out include_url);

            Func<string, string> MakePath = url =>
            {
                // the application's content only: not its configuration, nor the folders that ASP.NET keeps from clients
                var path = server.MapPath(Path.Combine(root, url));
                // The first folder below the application root; with application path C:\site\ and
                // path C:\site\bin\x.dll it is "bin".
                var top = path.Substring(request.PhysicalApplicationPath.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar)[0];
                if (path.EndsWith(".config", StringComparison.OrdinalIgnoreCase) || top.Equals("bin", StringComparison.OrdinalIgnoreCase) || top.StartsWith("App_", StringComparison.OrdinalIgnoreCase))
                    throw new HttpException(404, "not found");
                return path;
            };

            // For ?cb=a.html;b.html&cb2=c.txt this gives cb → [a.html, b.html] and cb2 → [c.txt];
            // a repeated key gathers all its values.
            var parameter_to_urls = Enumerable.Range(0, parameters.Count)
                .ToDictionary(index => parameters.GetKey(index), index => parameters.GetValues(index).SelectMany(p => p.Split(SPLIT_CHARACTERS)).ToArray());
            // Every read starts before any is awaited, so they overlap. A forbidden path makes
            // MakePath throw here, before any output is written.
            var url_to_task = parameter_to_urls.Values.SelectMany(u => u).Distinct().ToDictionary(url => url, url => FileAsync.ReadAllText(MakePath(url)));

            var serializer = new JavaScriptSerializer();
            var buffer = new StringBuilder();

            for (var parameter_index = 0; parameter_index < parameters.Count; ++parameter_index)
            {
                var parameter = parameters.GetKey(parameter_index);

                foreach (var url in parameter_to_urls[parameter])
                {
                    var task = url_to_task[url];

                    // The read is handed to the driver before its Result is read; a failed read
                    // rethrows at Result.
                    yield return task;

                    var data = task.Result;

                    var path = MakePath(url);

                    // One dependency per included file, so the validators set after the loop cover
                    // every file.
                    response.AddFileDependency(path);

                    // The test checks only the final "js" letters, with no dot.
                    var is_raw = url.EndsWith("js", StringComparison.OrdinalIgnoreCase);
                    if (is_raw)
                    {
                        buffer.Append(data);
                    }
                    else
                    {
                        // Gives cb("text"); or, with iu=true, cb("a.html","text");.
                        buffer.Append(CheckCallback(parameter));
                        buffer.Append('(');
                        if (include_url)
                        {
                            buffer.Append(serializer.Serialize(url));
                            buffer.Append(',');
                        }
                        buffer.Append(serializer.Serialize(data));
                        buffer.Append(");");
                    }
                }
            }

            var cache = response.Cache;
            // These must run after all AddFileDependency calls.
            cache.SetETagFromFileDependencies();
            cache.SetLastModifiedFromFileDependencies();

            response.ContentType = "text/javascript";

            var minified_json = _MinifyJS(buffer.ToString());

            var encoding = response.ContentEncoding;
            var json_bytes = encoding.GetBytes(minified_json);
            using (var json_memory = new MemoryStream(json_bytes, 0, json_bytes.Length, false, true))
            using (var possibly_compressed_json_stream = Compress(request, response, json_memory))
            using (var copy_json = possibly_compressed_json_stream.CopyStreamAsync(response.OutputStream))
            {
                yield return copy_json;
                // Wait rethrows any failure from the copy.
                copy_json.Wait();
            }
        }

        public override Task ProcessRequestNotCachedAsync(HttpContext context)
        {
            return Task.Factory.Iterate(_ProcessRequestNotCachedAsync(context));
        }

        public static readonly char[] SPLIT_CHARACTERS = ";,".ToCharArray();
    }
}
