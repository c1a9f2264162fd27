using System;

namespace PeldeBex.Heimdall
{
    /// <summary>
    /// An axis-aligned box in screen units, origin at the bottom-left.
    /// </summary>
    public struct Area
    {
        public float X, Y, W, H;

        public Area(float x, float y, float w, float h)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
        }

        public float Right { get { return X + W; } }
        public float Top { get { return Y + H; } }

        public bool Overlaps(Area o)
        {
            // Strict comparisons: boxes that only touch at an edge do not overlap.
            return X < o.Right && o.X < Right && Y < o.Top && o.Y < Top;
        }

        public bool Inside(Area o)
        {
            // Allows half a unit of rounding past any screen edge.
            return X >= o.X - 0.5f && Y >= o.Y - 0.5f
                && Right <= o.Right + 0.5f && Top <= o.Top + 0.5f;
        }

        public override string ToString()
        {
            return "(" + X.ToString("F0") + "," + Y.ToString("F0") + " "
                + W.ToString("F0") + "x" + H.ToString("F0") + ")";
        }
    }

    /// <summary>
    /// Where the tag list goes on screen.
    ///
    /// Three rules, in order:
    ///
    /// 1. Top-aligned with the prompt (or the screen's top, if lower), never overlapping
    ///    it: to the right of the prompt's right edge, or else to its left.
    ///
    /// 2. Centred on the prompt and cleared of it by the gap, at full height: below the
    ///    prompt, or else above it.
    ///
    /// 3. A squeeze on whichever of below and above has more room, as tall as that room.
    /// </summary>
    public static class PanelSpot
    {
        public static PanelChoice Choose(Area screen, Area prompt, float width, float height,
            float gap, float minHeight)
        {
            // Rule 1: the list stays at the prompt's height. A prompt over the top edge
            // aligns the list to the screen's top instead.
            var top = Math.Min(prompt.Top, screen.Top);
            // A screen shorter than the wanted height gives a shorter list rather than one
            // off the bottom of the window.
            var sameHeight = Math.Min(height, top - screen.Y);

            // When there is too little height, rule 1 is skipped altogether. For example, with
            // height 400, prompt top 300 and screen Y 0, sameHeight is 300, and that is used only
            // if it is at least minHeight.
            if (sameHeight >= minHeight)
            {
                // The box's top edge matches `top`, and its left edge is the gap past the prompt.
                var right = new Area(prompt.Right + gap, top - sameHeight, width, sameHeight);
                if (right.Inside(screen) && !right.Overlaps(prompt))
                {
                    return new PanelChoice { Box = right, Where = "right" };
                }

                // Mirrors the right-hand box: its right edge sits the gap to the left of the
                // prompt.
                var left = new Area(prompt.X - gap - width, top - sameHeight, width, sameHeight);
                if (left.Inside(screen) && !left.Overlaps(prompt))
                {
                    return new PanelChoice { Box = left, Where = "left" };
                }
            }

            // Centred under the prompt. For example, with X 100, W 200 and width 300, x = 100 +
            // (200 - 300) / 2 = 50, then clamped onto the screen.
            var x = Clamp(prompt.X + (prompt.W - width) / 2f, screen.X, screen.Right - width);
            // Room between the gap under the prompt and the screen bottom. It can be negative.
            var below = prompt.Y - gap - screen.Y;
            var above = screen.Top - (prompt.Top + gap);

            // Below is tried before above.
            if (below >= height)
            {
                return new PanelChoice
                {
                    Box = new Area(x, prompt.Y - gap - height, width, height),
                    Where = "below",
                };
            }

            if (above >= height)
            {
                return new PanelChoice
                {
                    Box = new Area(x, prompt.Top + gap, width, height),
                    Where = "above",
                };
            }

            // Neither side fits in full. Take the bigger of the two and let it be the height
            // that fits, never below zero. Still no overlap with the prompt.
            if (below >= above)
            {
                // Negative room gives a box of zero height rather than a negative one.
                var h = Math.Max(0f, below);
                return new PanelChoice { Box = new Area(x, prompt.Y - gap - h, width, h), Where = "squeezed" };
            }

            var h2 = Math.Max(0f, above);
            return new PanelChoice { Box = new Area(x, prompt.Top + gap, width, h2), Where = "squeezed" };
        }

        private static float Clamp(float v, float lo, float hi)
        {
            // When the box is wider than the screen, hi is below lo and the box is pinned to the
            // left edge.
            return hi < lo ? lo : Math.Max(lo, Math.Min(hi, v));
        }
    }
}
