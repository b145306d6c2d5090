// Does the native host's part, and no more: loads SELVARIX.dll, calls PlatformInvokeTest (an internal class)
// by reflection as an embedding host does, trains on a CSV of rows "feature,...,feature,class" (class 1-based),
// classifies each row, saves the model into unmanaged memory, loads it back and classifies again.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

static class Program
{
	static Type _bridge;

	static object Call(string method, params object[] arguments)
	{
		return _bridge.GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, arguments);
	}

	static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: BpmHost.exe data.csv");
			return 2;
		}
		_bridge = Assembly.Load("SELVARIX").GetType("PlatformInvokeTest", true);
		var rows = File.ReadAllLines(args[0])
			.Where(line => line.Trim().Length > 0)
			.Select(line => line.Split(',').Select(cell => double.Parse(cell, CultureInfo.InvariantCulture)).ToArray())
			.ToArray();
		var values = rows.SelectMany(row => row).ToArray();
		var features = rows[0].Length - 1;

		var trained = (double)Call("Train", values, values.Length, values.Length, rows.Length);
		Console.WriteLine("Train: {0}", trained);
		if (trained != 0)
			return 1;
		var before = rows.Select(row => (double)Call("Classify", row, row.Length, features)).ToArray();

		const int bufferSize = 1 << 16;
		var buffer = Marshal.AllocHGlobal(bufferSize);
		try
		{
			var size = (int)Call("SetConfig", buffer, bufferSize);
			Console.WriteLine("model: {0} bytes", size);
			Call("GetConfig", buffer, bufferSize, size);
		}
		finally
		{
			Marshal.FreeHGlobal(buffer);
		}

		Console.WriteLine("row\tclass\tP(class 1)\tP(class 1) after GetConfig");
		for (var index = 0; index < rows.Length; ++index)
		{
			var after = (double)Call("Classify", rows[index], rows[index].Length, features);
			Console.WriteLine("{0}\t{1}\t{2:F4}\t{3:F4}", index, rows[index][features], before[index], after);
		}
		return 0;
	}
}
