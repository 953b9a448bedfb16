/*
 * Supplies one solid-colour brush per named style colour. Each public builder has the shape of a
 * deferred-resource factory, ignores its service-provider argument and builds a new brush from a
 * fixed ARGB value, so every call returns a fresh immutable brush.
 */
using System;
using Avalonia.Media.Immutable;

namespace Brivebex.UI
{
    /// Brushes behind the deferred resources of AppStyles (Bg, Surface … Danger), one builder each.
    internal static class StyleBrushes
    {
        /// <summary>
        /// The uint is read as 0xAARRGGBB, and every value below has alpha FF, so all of these
        /// brushes are fully opaque.
        /// </summary>
        static object B(uint argb) => new ImmutableSolidColorBrush(argb);
        public static object Bg(IServiceProvider _) => B(0xFF0B0C10);
        public static object Surface(IServiceProvider _) => B(0xFF15171F);
        public static object Surface2(IServiceProvider _) => B(0xFF1C1F29);
        public static object Surface3(IServiceProvider _) => B(0xFF262A36);
        public static object Text(IServiceProvider _) => B(0xFFEDEFF5);
        public static object Muted(IServiceProvider _) => B(0xFF9298AD);
        public static object Dim(IServiceProvider _) => B(0xFF5E6478);
        public static object White(IServiceProvider _) => B(0xFFFFFFFF);
        public static object Ink(IServiceProvider _) => B(0xFF0B0D14);
        public static object Gold(IServiceProvider _) => B(0xFFF6C453);
        public static object Danger(IServiceProvider _) => B(0xFFFF5C6C);
    }
}
