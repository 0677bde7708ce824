/*
 * Hands out the 16 color keys in random order with no repeats until all are used, then reshuffles.
 * The queue and Random are static, so the cycle is shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OnevisionConverter.VisionBuilder
{
    public class ColorPicker
    {
        public static readonly string[] ColorKeys =
        {
            "primary-500", "success-500", "warn-400", "error-400",
            "caution-400", "chartreuse-400", "purple-400", "magenta-400",
            "pink-600", "orange-800", "lime-700", "aqua-800",
            "turquoise-700", "periwinkle-400", "orange-300", "pink-200"
        };

        private static readonly Random _random = new Random();

        private static Queue<string> _queue = new Queue<string>();

        public static string GetRandomColorKey()
        {
            if (_queue.Count == 0)
            {
                // Sorting by random numbers shuffles the list. A new cycle may start with the key
                // that ended the previous one.
                var shuffled = ColorKeys.OrderBy(x => _random.Next()).ToList();

                _queue = new Queue<string>(shuffled);
            }
            return _queue.Dequeue();
        }
    }
}
