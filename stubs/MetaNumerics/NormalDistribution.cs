// Stand-in for Meta.Numerics (Meta.Numerics.Statistics.Distributions.NormalDistribution): real maths, inverse CDF by Wichura's AS241.
using System;

namespace Meta.Numerics.Statistics.Distributions
{
    public class NormalDistribution
    {
        readonly double m_mean, m_standardDeviation;

        public NormalDistribution(double mu, double sigma)
        {
            if (sigma <= 0.0) throw new ArgumentOutOfRangeException(nameof(sigma));
            m_mean = mu;
            m_standardDeviation = sigma;
        }

        public double InverseLeftProbability(double P)
        {
            if (P < 0.0 || P > 1.0) throw new ArgumentOutOfRangeException(nameof(P));
            return m_mean + m_standardDeviation * standardQuantile(P);
        }

        // Wichura, "The Percentage Points of the Normal Distribution", Applied Statistics 37 (1988), algorithm AS241 (PPND16).
        static double standardQuantile(double p)
        {
            if (p == 0.0) return double.NegativeInfinity;
            if (p == 1.0) return double.PositiveInfinity;
            double q = p - 0.5;
            if (Math.Abs(q) <= 0.425)
            {
                double r = 0.180625 - q * q;
                return q * rational(r,
                    new[] { 3.387132872796366608, 133.14166789178437745, 1971.5909503065514427, 13731.693765509461125,
                            45921.953931549871457, 67265.770927008700853, 33430.575583588128105, 2509.0809287301226727 },
                    new[] { 1.0, 42.313330701600911252, 687.1870074920579083, 5394.1960214247511077,
                            21213.794301586595867, 39307.89580009271061, 28729.085735721942674, 5226.495278852854561 });
            }
            double s = Math.Sqrt(-Math.Log(q < 0.0 ? p : 1.0 - p));
            double x;
            if (s <= 5.0)
                x = rational(s - 1.6,
                    new[] { 1.42343711074968357734, 4.6303378461565452959, 5.7694972214606914055, 3.64784832476320460504,
                            1.27045825245236838258, 0.24178072517745061177, 0.0227238449892691845833, 7.7454501427834140764e-4 },
                    new[] { 1.0, 2.05319162663775882187, 1.6763848301838038494, 0.68976733498510000455,
                            0.14810397642748007459, 0.0151986665636164571966, 5.475938084995344946e-4, 1.05075007164441684324e-9 });
            else
                x = rational(s - 5.0,
                    new[] { 6.6579046435011037772, 5.4637849111641143699, 1.7848265399172913358, 0.29656057182850489123,
                            0.026532189526576123093, 0.0012426609473880784386, 2.71155556874348757815e-5, 2.01033439929228813265e-7 },
                    new[] { 1.0, 0.59983220655588793769, 0.13692988092273580531, 0.0148753612908506148525,
                            7.868691311456132591e-4, 1.8463183175100546818e-5, 1.4215117583164458887e-7, 2.04426310338993978564e-15 });
            return q < 0.0 ? -x : x;
        }

        static double rational(double r, double[] numerator, double[] denominator)
        {
            double n = 0.0, d = 0.0;
            for (int i = numerator.Length - 1; i >= 0; i--)
            {
                n = n * r + numerator[i];
                d = d * r + denominator[i];
            }
            return n / d;
        }
    }
}
