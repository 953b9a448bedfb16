/*
 * Builds one resource dictionary of colours and brushes and a long list of styles, and adds both
 * to the Styles collection it is given. Populate fills the dictionary first and attaches it, then
 * appends every style through the small helpers at the bottom of the class (Add, Set, Brush, Type,
 * Presenter). Avalonia lets a later matching style override an earlier one for the same property.
 * The order of the Add calls therefore decides which colour or transform wins when a control
 * matches several selectors, for example a selected button under the pointer.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace Brivebex.UI
{
    public partial class AppStyles
    {
        // Builds the app's own styles and the colour resources they use.
        public static unsafe void Populate(IServiceProvider serviceProvider, Styles styles)
        {
            // The dictionary is filled before any style is built, because Res reads from it while
            // the setters are being created; it is attached to styles at the end of this block so
            // the Bg and Text brushes can be found by dynamic lookups as well.
            var resources = new ResourceDictionary();

            // Stores a pointer to a static builder method instead of a brush, so the brush is made
            // only when the key is first looked up. The unsafe context is needed for the function
            // pointer, which is passed to the runtime helper as an nint together with the captured
            // serviceProvider.
            void AddDeferred(string key, delegate*<IServiceProvider, object> build) =>
                resources.AddDeferred(key, XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)build, serviceProvider));

            // Reads a value once, while the style is being built, so each setter holds that brush
            // object itself and will not follow later changes to the dictionary entry, unlike the
            // DynamicResourceExtension setters further down. A key that is not in the dictionary
            // leaves value at its default, so the setter gets null.
            object? Res(string key)
            {
                resources.TryGetResource(key, null, out var value);
                return value;
            }

            // Only BgColor is stored as a plain Color. Every other key is a deferred brush that
            // the StyleBrushes builders produce on first use.
            resources.Add("BgColor", Color.FromUInt32(0xFF0B0C10));
            AddDeferred("Bg", &StyleBrushes.Bg);
            AddDeferred("Surface", &StyleBrushes.Surface);
            AddDeferred("Surface2", &StyleBrushes.Surface2);
            AddDeferred("Surface3", &StyleBrushes.Surface3);
            AddDeferred("Text", &StyleBrushes.Text);
            AddDeferred("Muted", &StyleBrushes.Muted);
            AddDeferred("Dim", &StyleBrushes.Dim);
            AddDeferred("White", &StyleBrushes.White);
            AddDeferred("Ink", &StyleBrushes.Ink);
            AddDeferred("Gold", &StyleBrushes.Gold);
            AddDeferred("Danger", &StyleBrushes.Danger);
            styles.Resources = resources;

            // One 120 ms duration is shared by the button transform and background transitions and
            // by the focus-ring fade, so these motions stay in step.
            var hover = TimeSpan.FromMilliseconds(120);
            // These are ARGB values, with the top byte as alpha. transparent has alpha zero, so
            // any brush made from it draws nothing whatever the colour bytes hold.
            var transparent = 0x00FFFFFFu;
            var white = 0xFFFFFFFFu;
            var ink = 0xFF0B0D14u;

            // Window and text
            Add(styles, Type<Window>(),
                Set(TemplatedControl.BackgroundProperty, Res("Bg")),
                Set(TemplatedControl.FontFamilyProperty, new FontFamily("Inter, Segoe UI, Helvetica Neue, sans-serif")),
                Set(TemplatedControl.ForegroundProperty, Res("Text")),
                Set(TemplatedControl.FontSizeProperty, 15.0));
            // Trimming with an ellipsis is set on every TextBlock, so long text is cut with an
            // ellipsis rather than drawn past its box.
            Add(styles, Type<TextBlock>(),
                Set(TextBlock.ForegroundProperty, Res("Text")),
                Set(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // The class styles come after the plain TextBlock style, so their size, weight and
            // colour replace the base values on TextBlocks that carry a class.
            Add(styles, Type<TextBlock>().Class("h1"),
                Set(TextBlock.FontSizeProperty, 40.0),
                Set(TextBlock.FontWeightProperty, FontWeight.Bold),
                Set(TextBlock.LetterSpacingProperty, -0.8));
            Add(styles, Type<TextBlock>().Class("h2"),
                Set(TextBlock.FontSizeProperty, 22.0),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.LetterSpacingProperty, -0.3));
            Add(styles, Type<TextBlock>().Class("muted"),
                Set(TextBlock.ForegroundProperty, Res("Muted")));
            Add(styles, Type<TextBlock>().Class("dim"),
                Set(TextBlock.ForegroundProperty, Res("Dim")));
            Add(styles, Type<TextBlock>().Class("caps"),
                Set(TextBlock.ForegroundProperty, Res("Muted")),
                Set(TextBlock.FontSizeProperty, 12.0),
                Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                Set(TextBlock.LetterSpacingProperty, 1.2));

            // Buttons
            Add(styles, Type<Button>(),
                Set(TemplatedControl.BackgroundProperty, Res("Surface2")),
                Set(TemplatedControl.ForegroundProperty, Res("Text")),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                Set(TemplatedControl.PaddingProperty, new Thickness(20, 12, 20, 12)),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Set(TemplatedControl.FontSizeProperty, 15.0),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                Set(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                Set(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                Set(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = hover },
                    new BrushTransition { Property = TemplatedControl.BackgroundProperty, Duration = hover },
                }));
            // Hover and pressed colours go to the template part named PART_ContentPresenter, not
            // to the Button's own Background. The BrushTransition above only animates the Button's
            // Background, so these presenter colours change at once.
            Add(styles, Presenter(Type<Button>().Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Res("Surface3")),
                Set(ContentPresenter.ForegroundProperty, Res("Text")));
            Add(styles, Presenter(Type<Button>().Class(":pressed")),
                Set(ContentPresenter.BackgroundProperty, Res("Surface3")));
            // The centred RenderTransformOrigin from the base Button style makes this scale grow
            // evenly from the middle. The base style's TransformOperationsTransition eases it in
            // over the hover duration.
            Add(styles, Type<Button>().Class(":pointerover"),
                Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.03)")));

            Add(styles, Type<Button>().Class("primary"),
                Set(TemplatedControl.BackgroundProperty, Res("White")),
                Set(TemplatedControl.ForegroundProperty, Res("Ink")));
            // These primary hover and pressed styles come after the generic presenter styles
            // above, so they replace Surface3 with the lighter fixed brushes on primary buttons.
            Add(styles, Presenter(Type<Button>().Class("primary").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0xFFE8EAF0)),
                Set(ContentPresenter.ForegroundProperty, Res("Ink")));
            Add(styles, Presenter(Type<Button>().Class("primary").Class(":pressed")),
                Set(ContentPresenter.BackgroundProperty, Brush(0xFFD8DAE0)),
                Set(ContentPresenter.ForegroundProperty, Res("Ink")));

            Add(styles, Type<Button>().Class("ghost"),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)));
            // Only the hover state is given for ghost buttons. While pressed, the generic Surface3
            // presenter style still applies.
            Add(styles, Presenter(Type<Button>().Class("ghost").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Res("Surface2")));

            // Width 44 with a corner radius of 22 (half of 44) makes the icon button a circle; the
            // padding is removed so the icon keeps the full area.
            Add(styles, Type<Button>().Class("icon"),
                Set(Layoutable.WidthProperty, 44.0),
                Set(Layoutable.HeightProperty, 44.0),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(22)),
                Set(TemplatedControl.FontSizeProperty, 18.0));

            // Descendant matches a PathIcon at any depth inside a button with the nav class, not
            // only a direct child.
            Add(styles, Type<Button>().Class("nav").Descendant().OfType(typeof(PathIcon)),
                Set(Layoutable.WidthProperty, 20.0),
                Set(Layoutable.HeightProperty, 20.0),
                Set(TemplatedControl.ForegroundProperty, Res("Muted")));
            Add(styles, Type<Button>().Class("nav").Class(":pointerover").Descendant().OfType(typeof(PathIcon)),
                Set(TemplatedControl.ForegroundProperty, Res("Text")));
            Add(styles, Type<Button>().Class("nav").Class("selected"),
                Set(TemplatedControl.BackgroundProperty, Res("Surface2")));
            // The selected style is added after the hover style, so a selected nav icon stays
            // White while the pointer is over it instead of switching to Text.
            Add(styles, Type<Button>().Class("nav").Class("selected").Descendant().OfType(typeof(PathIcon)),
                Set(TemplatedControl.ForegroundProperty, Res("White")));

            Add(styles, Type<Button>().Class("pill"),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(20)),
                Set(TemplatedControl.PaddingProperty, new Thickness(16, 8, 16, 8)),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)),
                Set(TemplatedControl.ForegroundProperty, Res("Muted")));
            Add(styles, Presenter(Type<Button>().Class("pill").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Res("Surface2")),
                Set(ContentPresenter.ForegroundProperty, Res("Text")));
            Add(styles, Type<Button>().Class("pill").Class("selected"),
                Set(TemplatedControl.BackgroundProperty, Res("White")),
                Set(TemplatedControl.ForegroundProperty, Res("Ink")));
            // Without this later style, a selected pill under the pointer would take the Surface2
            // hover background from the pill hover style; this keeps it White with Ink text.
            Add(styles, Presenter(Type<Button>().Class("pill").Class("selected").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Res("White")),
                Set(ContentPresenter.ForegroundProperty, Res("Ink")));

            // Text boxes
            Add(styles, Type<TextBox>(),
                Set(TemplatedControl.BackgroundProperty, Res("Surface2")),
                Set(TemplatedControl.ForegroundProperty, Res("Text")),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                Set(TemplatedControl.PaddingProperty, new Thickness(16, 12, 16, 12)),
                Set(TemplatedControl.FontSizeProperty, 16.0),
                Set(TextBox.CaretBrushProperty, Res("Text")));
            // Focus and hover colour the template Border named PART_BorderElement, and its border
            // thickness is set to zero there as well, so no outline appears in either state.
            Add(styles, Type<TextBox>().Class(":focus").Template().OfType(typeof(Border)).Name("PART_BorderElement"),
                Set(Border.BackgroundProperty, Res("Surface3")),
                Set(Border.BorderThicknessProperty, new Thickness(0)));
            Add(styles, Type<TextBox>().Class(":pointerover").Template().OfType(typeof(Border)).Name("PART_BorderElement"),
                Set(Border.BackgroundProperty, Res("Surface3")),
                Set(Border.BorderThicknessProperty, new Thickness(0)));

            // Lists
            Add(styles, Type<ScrollViewer>(),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)));
            Add(styles, Type<ListBox>(),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)),
                Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            Add(styles, Type<ListBoxItem>(),
                Set(TemplatedControl.PaddingProperty, new Thickness(12, 10, 12, 10)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                Set(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)));
            // Item highlights are set on the ContentPresenter inside the ListBoxItem template, not
            // on the item's Background property.
            Add(styles, Type<ListBoxItem>().Class(":pointerover").Template().OfType(typeof(ContentPresenter)),
                Set(ContentPresenter.BackgroundProperty, Res("Surface")));
            Add(styles, Type<ListBoxItem>().Class(":selected").Template().OfType(typeof(ContentPresenter)),
                Set(ContentPresenter.BackgroundProperty, Res("Surface3")));
            // Selected items keep Surface3 whether focused or hovered. These styles come after the
            // hover style, so a selected item under the pointer does not fall back to Surface.
            Add(styles, Type<ListBoxItem>().Class(":selected").Class(":focus").Template().OfType(typeof(ContentPresenter)),
                Set(ContentPresenter.BackgroundProperty, Res("Surface3")));
            Add(styles, Type<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType(typeof(ContentPresenter)),
                Set(ContentPresenter.BackgroundProperty, Res("Surface3")));

            // A height of 4 with a corner radius of 2 (half the height) gives the bar fully
            // rounded ends; MinHeight is also set to 4 so the height is not raised above that.
            Add(styles, Type<ProgressBar>(),
                Set(TemplatedControl.BackgroundProperty, Res("Surface2")),
                Set(TemplatedControl.ForegroundProperty, Res("White")),
                Set(Layoutable.MinHeightProperty, 4.0),
                Set(Layoutable.HeightProperty, 4.0),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)));
            Add(styles, Type<ToggleSwitch>(),
                Set(TemplatedControl.ForegroundProperty, Res("Text")));

            // Cards
            Add(styles, Type<Border>().Class("card"),
                Set(Border.CornerRadiusProperty, new CornerRadius(14)),
                Set(Visual.ClipToBoundsProperty, true),
                Set(Border.BackgroundProperty, Res("Surface")),
                Set(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)),
                Set(Animatable.TransitionsProperty, new Transitions
                {
                    new TransformOperationsTransition
                    {
                        // This transition covers only the render transform, so changes to the card
                        // background are not animated.
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(150),
                        Easing = new CubicEaseOut(),
                    },
                }));
            // Card buttons add no background or padding of their own, so the card inside provides
            // the look. The presenter styles below set transparent on hover and press, which
            // replaces the generic Surface3 presenter colour.
            Add(styles, Type<Button>().Class("cardbtn"),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                Set(Layoutable.MarginProperty, new Thickness(0, 0, 14, 0)));
            Add(styles, Presenter(Type<Button>().Class("cardbtn").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(transparent)));
            Add(styles, Presenter(Type<Button>().Class("cardbtn").Class(":pressed")),
                Set(ContentPresenter.BackgroundProperty, Brush(transparent)));
            // ZoomCard, ZoomWide and ZoomPerson are dynamic resource references. They are resolved
            // from whatever resource scope the button sees at runtime and update if that resource
            // changes.
            Add(styles, Type<Button>().Class("cardbtn").Class(":pointerover"),
                Set(Visual.RenderTransformProperty, new DynamicResourceExtension("ZoomCard")));
            Add(styles, Type<Button>().Class("cardbtn").Class(":focus"),
                Set(Visual.RenderTransformProperty, new DynamicResourceExtension("ZoomCard")));
            // ZIndex 1 lifts a hovered or focused card above its siblings in the same panel, so
            // the scaled card is not covered by the card next to it.
            Add(styles, Selectors.Or(
                    Type<Button>().Class("cardbtn").Class(":pointerover"),
                    Type<Button>().Class("cardbtn").Class(":focus")),
                Set(Visual.ZIndexProperty, 1));
            // The wide, person and tile styles come after the generic cardbtn zoom styles, so
            // their transform replaces ZoomCard. For tile a null transform means no zoom at all.
            Add(styles, Selectors.Or(
                    Type<Button>().Class("cardbtn").Class("wide").Class(":pointerover"),
                    Type<Button>().Class("cardbtn").Class("wide").Class(":focus")),
                Set(Visual.RenderTransformProperty, new DynamicResourceExtension("ZoomWide")));
            Add(styles, Selectors.Or(
                    Type<Button>().Class("cardbtn").Class("person").Class(":pointerover"),
                    Type<Button>().Class("cardbtn").Class("person").Class(":focus")),
                Set(Visual.RenderTransformProperty, new DynamicResourceExtension("ZoomPerson")));
            Add(styles, Selectors.Or(
                    Type<Button>().Class("cardbtn").Class("tile").Class(":pointerover"),
                    Type<Button>().Class("cardbtn").Class("tile").Class(":focus")),
                Set(Visual.RenderTransformProperty, null));
            // Removing the default focus adorner leaves the fring borders below as the only focus
            // indicator on card buttons.
            Add(styles, Type<Button>().Class("cardbtn"),
                Set(Control.FocusAdornerProperty, null));

            // Focus rings
            Add(styles, Type<Border>().Class("fring"),
                Set(Visual.OpacityProperty, 0.0),
                Set(InputElement.IsHitTestVisibleProperty, false),
                Set(Border.BorderBrushProperty, new DynamicResourceExtension("FocusBrush")),
                Set(Border.BorderThicknessProperty, new DynamicResourceExtension("RingFr")),
                Set(Animatable.TransitionsProperty, new Transitions
                {
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = hover },
                }));
            Add(styles, Type<Border>().Class("fring").Class("frd"),
                Set(Border.BorderThicknessProperty, new DynamicResourceExtension("RingFrd")));
            // fcont draws a fixed translucent contour with a dynamically resolved thickness,
            // separate from the fring opacity logic.
            Add(styles, Type<Border>().Class("fcont"),
                Set(Border.BorderBrushProperty, Brush(0x8C000000)),
                Set(Border.BorderThicknessProperty, new DynamicResourceExtension("RingContour")));
            // A ring becomes visible when any Button ancestor is under the pointer or has
            // :focus-visible, which is normally set by keyboard focus rather than by a click. A
            // ring that also has the demo class is always shown.
            Add(styles, Selectors.Or(
                    Type<Button>().Class(":pointerover").Descendant().OfType(typeof(Border)).Class("fring"),
                    Type<Button>().Class(":focus-visible").Descendant().OfType(typeof(Border)).Class("fring"),
                    Type<Border>().Class("fring").Class("demo")),
                Set(Visual.OpacityProperty, 1.0));
            Add(styles, Type<Border>().Class("fdemo"),
                Set(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative)));
            Add(styles, Type<Border>().Class("fdemo").Class("on"),
                Set(Visual.RenderTransformProperty, new DynamicResourceExtension("ZoomCard")));

            // Add is called with no setters just to get the Style back, so the looping animation
            // can be attached to it.
            var pulse = Add(styles, Type<Ellipse>().Class("pulse"));
            // Each 1.6 s cycle fades opacity from 1 to 0.3 at the 0.8 s midpoint and back to 1,
            // and the Infinite iteration count repeats it for as long as the ellipse has the
            // class.
            pulse.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromSeconds(1.6),
                IterationCount = IterationCount.Infinite,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0.0), Setters = { Set(Visual.OpacityProperty, 1.0) } },
                    new KeyFrame { Cue = new Cue(0.5), Setters = { Set(Visual.OpacityProperty, 0.3) } },
                    new KeyFrame { Cue = new Cue(1.0), Setters = { Set(Visual.OpacityProperty, 1.0) } },
                },
            });

            // Glass buttons
            Add(styles, Type<Button>().Class("glass"),
                Set(TemplatedControl.BackgroundProperty, Brush(0x26FFFFFF)));
            // Glass buttons use translucent backgrounds, so the hover and pressed shades blend
            // with whatever lies behind the button.
            Add(styles, Presenter(Type<Button>().Class("glass").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x40FFFFFF)));
            Add(styles, Presenter(Type<Button>().Class("glass").Class(":pressed")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x4DFFFFFF)));
            Add(styles, Type<Button>().Class("glass").Class("on"),
                Set(TemplatedControl.BackgroundProperty, Brush(white)));
            // The on-state hover style is added after the generic glass hover, so an on button
            // under the pointer gets this brush instead of the translucent one.
            Add(styles, Presenter(Type<Button>().Class("glass").Class("on").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0xFFE8EAF0)));
            // The disabled presenter style is last in this group, so it overrides the hover and
            // pressed shades on a disabled glass button.
            Add(styles, Presenter(Type<Button>().Class("glass").Class(":disabled")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x14FFFFFF)));

            // Tabs
            Add(styles, Type<Button>().Class("tab"),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)),
                Set(TemplatedControl.ForegroundProperty, Brush(0xBDFFFFFF)),
                Set(TemplatedControl.FontSizeProperty, 15.0),
                Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                Set(Layoutable.HeightProperty, 38.0),
                Set(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(19)));
            Add(styles, Type<Button>().Class("tab").Class(":pointerover"),
                Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.06)")));
            Add(styles, Presenter(Type<Button>().Class("tab").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(white)),
                Set(ContentPresenter.ForegroundProperty, Brush(ink)));
            Add(styles, Type<Button>().Class("tab").Class("selected"),
                Set(TemplatedControl.BackgroundProperty, Brush(white)),
                Set(TemplatedControl.ForegroundProperty, Brush(ink)));
            // Inside a Border with the inbar class, a selected tab that is not under the pointer
            // is drawn with a translucent background and white text instead of solid white. The
            // Not clause drops this style on hover, so the white and ink hover presenter colours
            // show.
            Add(styles, Type<Border>().Class("inbar").Descendant().OfType(typeof(Button)).Class("tab").Class("selected")
                    .Not(Selectors.Class(null, ":pointerover")),
                Set(TemplatedControl.BackgroundProperty, Brush(0x33FFFFFF)),
                Set(TemplatedControl.ForegroundProperty, Brush(white)));

            // Round buttons
            Add(styles, Type<Button>().Class("circ"),
                Set(Layoutable.WidthProperty, 40.0),
                Set(Layoutable.HeightProperty, 40.0),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(20)),
                Set(TemplatedControl.BackgroundProperty, Brush(0x21FFFFFF)));
            Add(styles, Type<Button>().Class("circ").Descendant().OfType(typeof(Path)),
                Set(Shape.StrokeProperty, Brush(white)));
            Add(styles, Type<Button>().Class("circ").Class(":pointerover"),
                Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.08)")));
            Add(styles, Presenter(Type<Button>().Class("circ").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(white)));
            Add(styles, Type<Button>().Class("circ").Class(":pointerover").Descendant().OfType(typeof(Path)),
                Set(Shape.StrokeProperty, Brush(ink)));
            // A circ button with the on class keeps the same white background and ink stroke as on
            // hover, whether or not the pointer is over it.
            Add(styles, Presenter(Type<Button>().Class("circ").Class("on")),
                Set(ContentPresenter.BackgroundProperty, Brush(white)));
            Add(styles, Type<Button>().Class("circ").Class("on").Descendant().OfType(typeof(Path)),
                Set(Shape.StrokeProperty, Brush(ink)));

            // Avatars
            Add(styles, Type<Button>().Class("avatar"),
                Set(Layoutable.WidthProperty, 44.0),
                Set(Layoutable.HeightProperty, 44.0),
                Set(TemplatedControl.PaddingProperty, new Thickness(0)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(22)),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)));
            Add(styles, Presenter(Type<Button>().Class("avatar").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(transparent)));
            Add(styles, Type<Button>().Class("avatar").Class(":pointerover"),
                Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.08)")));
            Add(styles, Type<Border>().Class("ring"),
                Set(Border.BorderBrushProperty, Brush(transparent)));
            Add(styles, Type<Button>().Class("avatar").Class(":pointerover").Descendant().OfType(typeof(Border)).Class("ring"),
                Set(Border.BorderBrushProperty, Brush(white)));
            // This style comes after the hover ring style, so an on avatar keeps this colour while
            // the pointer is over it.
            Add(styles, Type<Button>().Class("avatar").Class("on").Descendant().OfType(typeof(Border)).Class("ring"),
                Set(Border.BorderBrushProperty, Brush(0xFF7C5CFF)));

            // Word buttons
            Add(styles, Type<Button>().Class("word"),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)),
                Set(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(12)));
            Add(styles, Presenter(Type<Button>().Class("word").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x29FFFFFF)));
            // An open word button stays white on hover because the later presenter style replaces
            // the generic word hover shade.
            Add(styles, Type<Button>().Class("word").Class("open"),
                Set(TemplatedControl.BackgroundProperty, Brush(white)));
            Add(styles, Presenter(Type<Button>().Class("word").Class("open").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(white)));

            // Soft buttons
            Add(styles, Type<Button>().Class("soft"),
                Set(TemplatedControl.BackgroundProperty, Brush(0x14FFFFFF)),
                Set(TemplatedControl.PaddingProperty, new Thickness(16, 7, 16, 7)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(18)));
            Add(styles, Presenter(Type<Button>().Class("soft").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x33FFFFFF)));
            // The sel class works like open on word buttons: a solid white background that the
            // later presenter style keeps while hovered.
            Add(styles, Type<Button>().Class("soft").Class("sel"),
                Set(TemplatedControl.BackgroundProperty, Brush(white)));
            Add(styles, Presenter(Type<Button>().Class("soft").Class("sel").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(white)));

            // Segments
            Add(styles, Type<Button>().Class("seg"),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)));
            Add(styles, Presenter(Type<Button>().Class("seg").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x29FFFFFF)));
            // Segments start transparent; the selected segment stays white under the pointer
            // because its presenter style comes after the generic hover style.
            Add(styles, Type<Button>().Class("seg").Class("sel"),
                Set(TemplatedControl.BackgroundProperty, Brush(white)));
            Add(styles, Presenter(Type<Button>().Class("seg").Class("sel").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(white)));

            // Links
            Add(styles, Type<Button>().Class("link"),
                Set(TemplatedControl.BackgroundProperty, Brush(transparent)),
                Set(TemplatedControl.PaddingProperty, new Thickness(6, 2, 6, 2)));
            Add(styles, Presenter(Type<Button>().Class("link").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x1AFFFFFF)));

            // Rows
            Add(styles, Type<Button>().Class("vrow"),
                Set(TemplatedControl.BackgroundProperty, Brush(0x12FFFFFF)),
                Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
                Set(TemplatedControl.PaddingProperty, new Thickness(16, 11, 16, 11)),
                Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // A smaller scale than other buttons, since rows are wide and the same factor moves
            // their edges further.
            Add(styles, Type<Button>().Class("vrow").Class(":pointerover"),
                Set(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.015)")));
            Add(styles, Presenter(Type<Button>().Class("vrow").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0x24FFFFFF)));
            Add(styles, Type<Button>().Class("vrow").Class("sel"),
                Set(TemplatedControl.BackgroundProperty, Brush(white)));
            // The selected-row hover brush comes after the generic row hover, so it replaces the
            // translucent hover shade.
            Add(styles, Presenter(Type<Button>().Class("vrow").Class("sel").Class(":pointerover")),
                Set(ContentPresenter.BackgroundProperty, Brush(0xFFF2F3F7)));
        }

        /// <summary>
        /// Appends the style to the end of the collection, so later calls take precedence for
        /// matching controls. Setters are added in the order given. The style is returned so
        /// callers such as the pulse style can add animations after creating it.
        /// </summary>
        private static Style Add(Styles styles, Selector selector, params SetterBase[] setters)
        {
            var style = new Style { Selector = selector };
            foreach (var setter in setters)
                style.Setters.Add(setter);
            styles.Add(style);
            return style;
        }

        /// <summary>
        /// A null value is passed through, so a setter can clear a property, as the card-tile
        /// transform and card-button focus adorner styles do.
        /// </summary>
        private static Setter Set(AvaloniaProperty property, object? value) => new Setter(property, value);

        /// <summary>
        /// Builds a fresh immutable brush from an ARGB value on each call. The same colour used in
        /// several styles becomes separate but equal brushes.
        /// </summary>
        private static IBrush Brush(uint argb) => new ImmutableSolidColorBrush(argb);

        /// <summary>
        /// Passing null as the previous selector makes this the start of a selector chain, which
        /// Class, Descendant and Template calls then extend.
        /// </summary>
        private static Selector Type<T>() => Selectors.OfType(null, typeof(T));

        /// <summary>
        /// Extends the owner selector into the control's template and matches the ContentPresenter
        /// named PART_ContentPresenter there. A template that names its presenter differently is
        /// not matched.
        /// </summary>
        private static Selector Presenter(Selector owner) =>
            owner.Template().OfType(typeof(ContentPresenter)).Name("PART_ContentPresenter");
    }
}
