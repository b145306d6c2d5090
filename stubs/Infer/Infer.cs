// Stand-in for the Infer.NET 2.x data types (MicrosoftResearch.Infer.*), which no registry here serves: only the types
// and members that PlatformInvokeTest and BayesPointMachine.BPM use. They hold data and do no inference of their own.
using System;

namespace MicrosoftResearch.Infer
{
	public class InferenceEngine
	{
		public bool ShowProgress { get; set; } = true;
	}
}

namespace MicrosoftResearch.Infer.Maths
{
	[Serializable]
	public class Vector
	{
		readonly double[] _values;

		Vector(double[] values)
		{
			_values = values;
		}

		public static Vector FromArray(params double[] values)
		{
			return new Vector((double[])values.Clone());
		}

		public int Count
		{
			get { return _values.Length; }
		}

		public double this[int index]
		{
			get { return _values[index]; }
			set { _values[index] = value; }
		}
	}

	public class PositiveDefiniteMatrixException : Exception
	{
		public PositiveDefiniteMatrixException(string message) : base(message) { }
	}
}

namespace MicrosoftResearch.Infer.Distributions
{
	using MicrosoftResearch.Infer.Maths;

	/// <summary>A Gaussian over vectors: a mean and a covariance.</summary>
	[Serializable]
	public class VectorGaussian
	{
		readonly Vector _mean;
		readonly double[,] _variance;

		public VectorGaussian(Vector mean, double[,] variance)
		{
			_mean = mean;
			_variance = variance;
		}

		public Vector GetMean()
		{
			return _mean;
		}

		public double[,] GetVariance()
		{
			return _variance;
		}
	}

	/// <summary>A distribution over the classes 0 .. n-1.</summary>
	public class Discrete
	{
		readonly Vector _probs;

		public Discrete(params double[] probs)
		{
			_probs = Vector.FromArray(probs);
		}

		public Vector GetProbs()
		{
			return _probs;
		}
	}
}
