using System.IO;
using System.Threading.Tasks;

namespace SELVARIX.Weld.Base
{
	public static class FileAsync
	{
		/// <summary>
		/// Decodes as UTF-8 unless the file starts with a byte order mark naming another encoding.
		/// </summary>
		public static async Task<string> ReadAllText(string path)
		{
			using (var stream = FileSystem.OpenAsyncRead(path))
			using (var reader = new StreamReader(stream))
				return await reader.ReadToEndAsync().DropContext();
		}
	}
}
