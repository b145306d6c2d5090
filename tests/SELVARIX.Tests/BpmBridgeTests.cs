using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace SELVARIX.Tests
{
	// Calls PlatformInvokeTest (internal, static) by reflection, as its native host does.
	public class BpmBridgeTests
	{
		static object Call(string method, params object[] arguments)
		{
			var bridge = typeof(SELVARIX.Weld.Base.Ranges).Assembly.GetType("PlatformInvokeTest", true);
			try
			{
				return bridge.GetMethod(method, BindingFlags.Public | BindingFlags.Static).Invoke(null, arguments);
			}
			catch (TargetInvocationException error)
			{
				// Rethrowing the inner exception lets Assert.Throws see the bridge's own exception
				// type instead of TargetInvocationException.
				throw error.InnerException;
			}
		}

		// rows of (x, y, class): class 1 around (2, 1), class 2 around (-2, -1)
		static double[][] Clusters(int count, int seed)
		{
			var random = new Random(seed);
			return Enumerable.Range(0, count).Select(i =>
			{
				var sign = i % 2 == 0 ? 1 : -1;
				// Example: i = 0 gives x in [1.5, 2.5), y in [0.5, 1.5) and class 1.
				return new[] { 2 * sign + random.NextDouble() - 0.5, sign + random.NextDouble() - 0.5, i % 2 == 0 ? 1.0 : 2.0 };
			}).ToArray();
		}

		static double Train(double[][] rows)
		{
			var values = rows.SelectMany(row => row).ToArray();
			// Rows are flattened at three values each, so 300 rows pass 900 values.
			return (double)Call("Train", values, values.Length, values.Length, rows.Length);
		}

		static double Classify(double[] row)
		{
			return (double)Call("Classify", row, row.Length, 2);
		}

		[Fact]
		public void TrainClassifySaveAndLoadTheModel()
		{
			// Both tests drive the same static bridge, so they take the same lock.
			lock (typeof(BpmBridgeTests))
			{
				Assert.Equal(0.0, Train(Clusters(300, 1)));
				var test = Clusters(40, 2);
				var before = test.Select(Classify).ToArray();
				for (var index = 0; index < test.Length; ++index)
					Assert.True(test[index][2] == 1 ? before[index] > 0.5 : before[index] < 0.5);

				var buffer = Marshal.AllocHGlobal(1 << 16);
				try
				{
					var size = (int)Call("SetConfig", buffer, 1 << 16);
					Assert.True(size > 0);
					// A buffer one byte smaller than the saved size must be refused.
					Assert.Throws<Exception>(() => Call("SetConfig", buffer, size - 1));
					Call("GetConfig", buffer, 1 << 16, size);
				}
				finally
				{
					Marshal.FreeHGlobal(buffer);
				}
				Assert.Equal(before, test.Select(Classify).ToArray());
			}
		}

		[Fact]
		public void RowsWithAnInvalidClass()
		{
			lock (typeof(BpmBridgeTests))
			{
				var output = Console.Out;
				var written = new StringWriter();
				Console.SetOut(written);
				try
				{
					var rows = Clusters(10, 3);
					// Class 0 is reported as index -1, so classes count from 1.
					rows[4][2] = 0;
					Assert.Equal(0.0, Train(rows));
					Assert.Contains("Invalid class index:-1", written.ToString());
					rows[4][2] = 3;
					Assert.Equal(1.0, Train(rows));

					var buffer = Marshal.AllocHGlobal(1 << 16);
					try
					{
						var size = (int)Call("SetConfig", buffer, 1 << 16);
						Assert.Equal(2.0, Train(new[] { new[] { double.NaN, 1.0, 1.0 } }));
						// Restores the model that was saved before the NaN row was trained.
						Call("GetConfig", buffer, 1 << 16, size);
					}
					finally
					{
						Marshal.FreeHGlobal(buffer);
					}
				}
				finally
				{
					Console.SetOut(output);
				}
			}
		}
	}
}
