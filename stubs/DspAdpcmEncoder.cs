// Part of the stand-in for the maker's BraraTia.SoundFoundation library, which no registry
// serves: a DSP ADPCM encoder of this project's own. The eight coefficient pairs are found by
// clustering the frames' second-order predictors (each frame goes to the pair that predicts
// it best, each pair is then refitted to its frames); every frame then takes the pair and
// scale whose decoded output, by the rule in ../shared/fwav-format.md, is closest to the input.
using System;

namespace BraraTia.SoundFoundation.Conversion.BraraTiaBinary
{
    internal static class DspAdpcmEncoder
    {
        public const int SamplesPerFrame = 14;
        public const int BytesPerFrame = 8;

        /// <summary>
        /// Returns the frames; coefficients gets the 8 pairs (c1, c2 in turn), decoded what a
        /// decoder makes of the frames.
        /// </summary>
        public static byte[] Encode(short[] samples, out short[] coefficients, out short[] decoded)
        {
            int frameCount = (samples.Length + SamplesPerFrame - 1) / SamplesPerFrame;
            double[][] pairs = FindPairs(samples, frameCount);
            var data = new byte[frameCount * BytesPerFrame];

            coefficients = new short[PairCount * 2];
            for (int p = 0; p < PairCount; p++)
            {
                coefficients[p * 2] = (short)Math.Round(pairs[p][0] * 2048);
                coefficients[p * 2 + 1] = (short)Math.Round(pairs[p][1] * 2048);
            }

            decoded = new short[samples.Length];
            for (int f = 0; f < frameCount; f++)
            {
                int start = f * SamplesPerFrame;
                int bestPair = 0;
                int bestScale = 0;
                long bestError = long.MaxValue;

                for (int p = 0; p < PairCount; p++)
                {
                    for (int scale = 0; scale <= MaxScale; scale++)
                    {
                        long error = EncodeFrame(samples, start, coefficients[p * 2], coefficients[p * 2 + 1], scale, decoded, null);

                        if (error < bestError)
                        {
                            bestError = error;
                            bestPair = p;
                            bestScale = scale;
                        }
                    }
                }

                data[f * BytesPerFrame] = (byte)((bestPair << 4) | bestScale);
                EncodeFrame(samples, start, coefficients[bestPair * 2], coefficients[bestPair * 2 + 1], bestScale, decoded, data);
            }
            return data;
        }

        /// <summary>
        /// Encodes the frame that begins at start with one pair and scale, writing the decoded
        /// samples and, when data is given, the nibbles; returns the squared error.
        /// </summary>
        private static long EncodeFrame(short[] samples, int start, int c1, int c2, int scale, short[] decoded, byte[] data)
        {
            int history1 = start >= 1 ? decoded[start - 1] : 0;
            int history2 = start >= 2 ? decoded[start - 2] : 0;
            int end = Math.Min(start + SamplesPerFrame, samples.Length);
            double step = 2048.0 * (1 << scale);
            long error = 0;

            for (int i = start; i < end; i++)
            {
                int prediction = c1 * history1 + c2 * history2 + 1024;
                int nibble = (int)Math.Round((samples[i] * 2048.0 + 1024 - prediction) / step);
                nibble = Math.Max(-8, Math.Min(7, nibble));

                int value = Math.Max(short.MinValue, Math.Min(short.MaxValue, (((nibble << scale) << 11) + prediction) >> 11));
                error += (long)(samples[i] - value) * (samples[i] - value);
                history2 = history1;
                history1 = value;

                if (data != null)
                {
                    int index = start / SamplesPerFrame * BytesPerFrame + 1 + (i - start) / 2;
                    data[index] |= (byte)((nibble & 0xF) << ((i - start) % 2 == 0 ? 4 : 0));
                    decoded[i] = (short)value;
                }
            }
            return error;
        }

        /// <summary>
        /// Each frame's statistics are {R11, R12, R22, r1, r2} of its samples x[n] against
        /// x[n-1] and x[n-2], so a pair (a1, a2) predicts it with the error
        /// a1²R11 + 2a1a2R12 + a2²R22 - 2(a1r1 + a2r2), plus a constant.
        /// </summary>
        private static double[][] FindPairs(short[] samples, int frameCount)
        {
            var statistics = new double[frameCount][];
            var pairs = new double[PairCount][];

            for (int f = 0; f < frameCount; f++)
            {
                double[] s = statistics[f] = new double[5];
                for (int i = f * SamplesPerFrame; i < Math.Min((f + 1) * SamplesPerFrame, samples.Length); i++)
                {
                    double x0 = samples[i];
                    double x1 = i >= 1 ? samples[i - 1] : 0;
                    double x2 = i >= 2 ? samples[i - 2] : 0;
                    s[0] += x1 * x1;
                    s[1] += x1 * x2;
                    s[2] += x2 * x2;
                    s[3] += x0 * x1;
                    s[4] += x0 * x2;
                }
            }

            // The first guesses are the frames' own best pairs, spread over the range of a1.
            var own = new double[frameCount][];
            for (int f = 0; f < frameCount; f++)
            {
                own[f] = Solve(statistics[f]);
            }
            Array.Sort(own, (a, b) => a[0].CompareTo(b[0]));
            for (int p = 0; p < PairCount; p++)
            {
                pairs[p] = frameCount > 0 ? own[(2 * p + 1) * frameCount / (2 * PairCount)] : new double[2];
            }

            for (int iteration = 0; iteration < Iterations; iteration++)
            {
                var sums = new double[PairCount][];
                for (int p = 0; p < PairCount; p++)
                {
                    sums[p] = new double[5];
                }

                foreach (double[] s in statistics)
                {
                    int best = 0;
                    double bestError = double.MaxValue;

                    for (int p = 0; p < PairCount; p++)
                    {
                        double a1 = pairs[p][0];
                        double a2 = pairs[p][1];
                        double error = a1 * a1 * s[0] + 2 * a1 * a2 * s[1] + a2 * a2 * s[2] - 2 * (a1 * s[3] + a2 * s[4]);

                        if (error < bestError)
                        {
                            bestError = error;
                            best = p;
                        }
                    }

                    for (int k = 0; k < 5; k++)
                    {
                        sums[best][k] += s[k];
                    }
                }

                for (int p = 0; p < PairCount; p++)
                {
                    if (sums[p][0] > 0)
                    {
                        pairs[p] = Solve(sums[p]);
                    }
                }
            }
            return pairs;
        }

        /// <summary>
        /// The pair with the least prediction error, kept inside -2 ≤ a1 &lt; 2 and -1 ≤ a2 &lt; 1;
        /// a first-order one, or none, where the statistics cannot tell two apart.
        /// </summary>
        private static double[] Solve(double[] s)
        {
            double determinant = s[0] * s[2] - s[1] * s[1];
            double a1 = 0;
            double a2 = 0;

            if (determinant > 1e-9 * s[0] * s[2])
            {
                a1 = (s[3] * s[2] - s[4] * s[1]) / determinant;
                a2 = (s[4] * s[0] - s[3] * s[1]) / determinant;
            }
            else if (s[0] > 0)
            {
                a1 = s[3] / s[0];
            }
            return new double[] { Math.Max(-2, Math.Min(2047 / 1024.0, a1)), Math.Max(-1, Math.Min(2047 / 2048.0, a2)) };
        }

        #region Fields

        private const int PairCount = 8;
        private const int MaxScale = 12;
        private const int Iterations = 16;

        #endregion
    }
}
