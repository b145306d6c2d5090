using System;
using System.Collections.Generic;
using MicrosoftResearch.Infer;
using MicrosoftResearch.Infer.Distributions;
using MicrosoftResearch.Infer.Maths;

namespace BayesPointMachine
{
    /// <summary>
    /// Multi-class Bayes point machine: one weight vector w_c per class with prior N(0, I). A vector x of class y says
    /// that w_y·x + n_y exceeds w_c·x + n_c for every other class c, each score noise n of precision noisePrec.
    /// Trained by assumed-density filtering, one constraint at a time, keeping a Gaussian posterior per class.
    /// </summary>
    public class BPM
    {
        /// <summary>
        /// The model is fully held in these fields: a Gaussian posterior (mean vector and full
        /// covariance) per class, one class independent of another.
        /// </summary>
        private readonly int nClass;
        private readonly int nFeatures;
        private readonly double noisePrec;
        private double[][] mean;
        private double[][,] variance;

        public InferenceEngine TrainingEngine { get; private set; }
        public InferenceEngine TestEngine { get; private set; }

        public BPM(int nClass, int nFeatures, double noisePrec)
        {
            this.nClass = nClass;
            this.nFeatures = nFeatures;
            this.noisePrec = noisePrec;
            TrainingEngine = new InferenceEngine();
            TestEngine = new InferenceEngine();
            mean = new double[nClass][];
            variance = new double[nClass][,];
            for (int c = 0; c < nClass; c++)
            {
                // Prior N(0, I): zero mean, identity covariance.
                mean[c] = new double[nFeatures];
                variance[c] = new double[nFeatures, nFeatures];
                for (int k = 0; k < nFeatures; k++)
                    variance[c][k, k] = 1.0;
            }
        }

        /// <summary>
        /// Goes on from the current posteriors with the vectors of each class, and returns the new posteriors.
        /// </summary>
        public VectorGaussian[] TrainIncremental(List<Vector>[] vectorsByClass)
        {
            int count = 0;
            for (int y = 0; y < vectorsByClass.Length; y++)
            {
                foreach (Vector x in vectorsByClass[y])
                {
                    // Each vector gives nClass−1 constraints, applied one at a time. Each update
                    // sees the posterior left by the ones before, so the order of vectors and
                    // classes changes the result.
                    for (int c = 0; c < nClass; c++)
                        if (c != y)
                            Update(y, c, x);
                    count++;
                }
            }
            if (TrainingEngine.ShowProgress)
                Console.WriteLine("BPM trained on {0} vectors", count);
            return SaveData;
        }

        /// <summary>
        /// The probability of each class for each vector.
        /// </summary>
        public Discrete[] Test(Vector[] data)
        {
            Discrete[] result = new Discrete[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                double[] probs = new double[nClass];
                double sum = 0;
                for (int c = 0; c < nClass; c++)
                {
                    probs[c] = 1.0;
                    for (int d = 0; d < nClass; d++)
                        if (d != c)
                            probs[c] *= Phi(Margin(c, d, data[i]) / Math.Sqrt(Spread(c, d, data[i])));
                    sum += probs[c];
                }
                // The product is not a distribution for three or more classes, so it is
                // normalised. With two classes it already sums to 1: the margins are z and −z with
                // the same spread, and Φ(z) + Φ(−z) = 1.
                for (int c = 0; c < nClass; c++)
                    probs[c] /= sum;
                result[i] = new Discrete(probs);
            }
            if (TestEngine.ShowProgress)
                Console.WriteLine("BPM tested {0} vectors", data.Length);
            return result;
        }

        /// <summary>
        /// The current posteriors; set, training starts from these.
        /// </summary>
        public VectorGaussian[] SaveData
        {
            get
            {
                VectorGaussian[] result = new VectorGaussian[nClass];
                for (int c = 0; c < nClass; c++)
                    result[c] = new VectorGaussian(Vector.FromArray(mean[c]), (double[,])variance[c].Clone());
                return result;
            }
            set
            {
                for (int c = 0; c < nClass; c++)
                {
                    Vector m = value[c].GetMean();
                    for (int k = 0; k < nFeatures; k++)
                        mean[c][k] = m[k];
                    // Copied so later updates do not write into the caller's distribution.
                    variance[c] = (double[,])value[c].GetVariance().Clone();
                }
            }
        }

        /// <summary>
        /// Moment-matches the posterior to the constraint w_y·x &gt; w_c·x. Only the two classes in
        /// the constraint change, because the classes are independent.
        /// </summary>
        private void Update(int y, int c, Vector x)
        {
            double v = Spread(y, c, x);
            double z = Margin(y, c, x) / Math.Sqrt(v);
            double r = PhiRatio(z);
            // The mean moves along Σx, towards x for y and away from x for c. Example: at z = 0, r
            // = φ(0)/Φ(0) ≈ 0.3989/0.5 ≈ 0.798.
            double alpha = r / Math.Sqrt(v);
            // r(r + z) lies in (0, 1), so in exact arithmetic the variance along x shrinks but
            // stays positive. At z = 0, beta·v ≈ 0.637.
            double beta = r * (r + z) / v;
            double[] gy = Times(variance[y], x);
            double[] gc = Times(variance[c], x);
            for (int k = 0; k < nFeatures; k++)
            {
                mean[y][k] += alpha * gy[k];
                mean[c][k] -= alpha * gc[k];
            }
            for (int k = 0; k < nFeatures; k++)
                for (int l = 0; l < nFeatures; l++)
                {
                    variance[y][k, l] -= beta * gy[k] * gy[l];
                    variance[c][k, l] -= beta * gc[k] * gc[l];
                }
            // Rounding can still break the covariance, so the diagonal is checked. The negated
            // comparison also rejects NaN.
            for (int k = 0; k < nFeatures; k++)
                if (!(variance[y][k, k] > 0) || !(variance[c][k, k] > 0) || double.IsInfinity(variance[y][k, k]) || double.IsInfinity(variance[c][k, k]))
                    throw new PositiveDefiniteMatrixException("covariance is not positive definite after an update");
        }

        // (μ_a − μ_b)·x
        private double Margin(int a, int b, Vector x)
        {
            double m = 0;
            for (int k = 0; k < nFeatures; k++)
                m += (mean[a][k] - mean[b][k]) * x[k];
            return m;
        }

        // xᵀΣ_a x + xᵀΣ_b x + 2/noisePrec
        private double Spread(int a, int b, Vector x)
        {
            double[] ga = Times(variance[a], x);
            double[] gb = Times(variance[b], x);
            // One noise term per class score, each of variance 1/noisePrec. For example, noisePrec
            // = 1 adds 2.
            double v = 2.0 / noisePrec;
            for (int k = 0; k < nFeatures; k++)
                v += (ga[k] + gb[k]) * x[k];
            return v;
        }

        private double[] Times(double[,] matrix, Vector x)
        {
            double[] result = new double[nFeatures];
            for (int k = 0; k < nFeatures; k++)
                for (int l = 0; l < nFeatures; l++)
                    result[k] += matrix[k, l] * x[l];
            return result;
        }

        // erfc(x) = t·exp(−x² + P(t)) for x ≥ 0, t = 1/(1 + x/2), with a fractional error below 1.2e-7
        private static double ErfcPolynomial(double t)
        {
            return -1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 + t * (-0.18628806 + t * (0.27886807
                + t * (-1.13520398 + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277))))))));
        }

        // the standard normal cumulative Φ(z) = erfc(−z/√2)/2
        private static double Phi(double z)
        {
            double x = Math.Abs(z) / Math.Sqrt(2.0);
            double t = 1.0 / (1.0 + 0.5 * x);
            double tail = 0.5 * t * Math.Exp(-x * x + ErfcPolynomial(t));
            // The tail is computed for |z|, so Φ for positive z is 1 − tail, by symmetry.
            return z <= 0 ? tail : 1.0 - tail;
        }

        // φ(z)/Φ(z); for z ≤ 0 the exp(−z²/2) of both cancels, so it stays finite for very negative z
        private static double PhiRatio(double z)
        {
            if (z > 0)
                return Math.Exp(-z * z / 2) / Math.Sqrt(2 * Math.PI) / Phi(z);
            // Here Φ(z) = ½·t·exp(−z²/2 + P(t)) with x = −z/√2. Dividing φ(z) by this cancels
            // exp(−z²/2), leaving 2/(√(2π)·t·e^P(t)).
            double t = 1.0 / (1.0 + 0.5 * (-z / Math.Sqrt(2.0)));
            return 2.0 / (Math.Sqrt(2 * Math.PI) * t * Math.Exp(ErfcPolynomial(t)));
        }
    }
}
