using System;
using Avalonia.Media.Immutable;

namespace CompiledAvaloniaXaml
{
    /// Brushes behind the deferred resources of StylesXaml (Bg, Surface … Danger), one builder each.
    internal static class XamlClosure_1
    {
        static object B(uint argb) => new ImmutableSolidColorBrush(argb);
        public static object Build_1(IServiceProvider _) => B(0xFF0B0C10);  // Bg
        public static object Build_2(IServiceProvider _) => B(0xFF15171F);  // Surface
        public static object Build_3(IServiceProvider _) => B(0xFF1C1F29);  // Surface2
        public static object Build_4(IServiceProvider _) => B(0xFF262A36);  // Surface3
        public static object Build_5(IServiceProvider _) => B(0xFFEDEFF5);  // Text
        public static object Build_6(IServiceProvider _) => B(0xFF9298AD);  // Muted
        public static object Build_7(IServiceProvider _) => B(0xFF5E6478);  // Dim
        public static object Build_8(IServiceProvider _) => B(0xFFFFFFFF);  // White
        public static object Build_9(IServiceProvider _) => B(0xFF0B0D14);  // Ink
        public static object Build_10(IServiceProvider _) => B(0xFFF6C453); // Gold
        public static object Build_11(IServiceProvider _) => B(0xFFFF5C6C); // Danger
    }
}
