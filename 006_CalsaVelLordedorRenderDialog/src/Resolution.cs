/*
 * Immutable width and height pair, with 0×0 as the invalid value; ordering is by pixel count and
 * equality by exact width and height.
 */
using System;

namespace CalsaVel.Lordedor.RenderDialog {
    public struct Resolution : IComparable {
        public static Resolution Invalid { get; } = new Resolution(0, 0);

        public readonly int Width;
        public readonly int Height;

        public Resolution(int width, int height) {
            Width = width;
            Height = height;
        }

        private int PixelCount {
            get { return Width * Height; }
        }

        public int CompareTo(object other) {
            if (other is Resolution) {
                Resolution that = (Resolution) other;
                // Example: 1920×1080 against 1280×720 gives 2,073,600 − 921,600 = 1,152,000, so
                // the first sorts after. An argument that is not a Resolution gives -1.
                return PixelCount - that.PixelCount;
            }
            return -1;
        }

        public bool IsValid {
            // Both sides must be positive, so Invalid and 0×720 are not valid.
            get { return Width > 0 && Height > 0; }
        }

        public override bool Equals(object obj) {
            if (obj is Resolution) {
                Resolution that = (Resolution) obj;
                return Width == that.Width && Height == that.Height;
            }
            return false;
        }

        public override int GetHashCode() {
            return (Width << 16) + Height;
        }

        public static bool operator ==(Resolution a, Resolution b) {
            return a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(Resolution a, Resolution b) {
            return !(a == b);
        }
    }
}
