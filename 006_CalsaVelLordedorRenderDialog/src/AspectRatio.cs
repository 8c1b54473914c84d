/*
 * Aspect ratio kept in lowest terms. It is built either from two integers or from a frame size and
 * a pixel aspect ratio. Equality is exact on the reduced pair, while CompareTo groups differences
 * into whole steps.
 */
using System;

namespace CalsaVel.Lordedor.RenderDialog {
    public struct AspectRatio : IComparable {
        public readonly int Numerator;
        public readonly int Denominator;

        private static double RoundingError(double value) {
            // Computes the difference from the closest integer
            double remainder = value % 1;
            // Example: 654.55 gives a remainder of 0.55 and an error of 0.45.
            return Math.Min(remainder, 1 - remainder);
        }

        public AspectRatio(int numerator, int denominator) {
            int gcd = GCD(numerator, denominator);
            Numerator = numerator / gcd;
            Denominator = denominator / gcd;
        }

        public AspectRatio(int width, int height, double pixelAspectRatio) {
            double roundingWidth = width * pixelAspectRatio;
            double roundingHeight = height / pixelAspectRatio;

            // Only the dimension whose scaled value lies nearer an integer is adjusted. Trace:
            // 720×480 at 0.9091 gives width 654.55 (error 0.45) and height 527.99 (error 0.01). So
            // height becomes 528, and 720:528 reduces by 48 to 15:11.
            if (RoundingError(roundingWidth) < RoundingError(roundingHeight))
                width = (int) Math.Round(roundingWidth);
            else
                height = (int) Math.Round(roundingHeight);

            int gcd = GCD(width, height);
            Numerator = width / gcd;
            Denominator = height / gcd;
        }

        private static int GCD(int a, int b) {
            while (a != 0 && b != 0) {
                if (a > b)
                    a %= b;
                else
                    b %= a;
            }
            // When one value reaches zero, a | b equals the other. The floor of 1 makes 0 and 0
            // reduce to 0:1 without dividing by zero. Example: 1920 and 1080 give 120, so 16:9.
            return Math.Max(a | b, 1);
        }

        public int CompareTo(object other) {
            if (other is AspectRatio) {
                AspectRatio that = (AspectRatio) other;
                double value = Numerator / (double) Denominator - that.Numerator / (double) that.Denominator;
                // Rounded away from zero: 16:9 against 4:3 differs by 0.44 and returns 1, and
                // equal ratios return 0.
                double result = Math.Sign(value) * Math.Ceiling(Math.Abs(value));
                return (int) result;
            }
            return -1;
        }

        public override bool Equals(object obj) {
            if (obj is AspectRatio) {
                AspectRatio that = (AspectRatio) obj;
                return Numerator == that.Numerator && Denominator == that.Denominator;
            }
            return false;
        }

        public override int GetHashCode() {
            return (Numerator << 16) + Denominator;
        }

        public static bool operator ==(AspectRatio a, AspectRatio b) {
            return a.Denominator == b.Denominator && a.Numerator == b.Numerator;
        }

        public static bool operator !=(AspectRatio a, AspectRatio b) {
            return !(a == b);
        }
    }
}
