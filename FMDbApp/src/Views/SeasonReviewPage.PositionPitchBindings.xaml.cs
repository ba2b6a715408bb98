/*
 * Supplies XAML bindings for the season review page, each as a static method that turns a
 * BindingExtension into a typed binding whose getter is the given lambda rather than a property
 * path string. Page-level bindings read the SeasonReviewViewModel: popup, pitch, and marker list.
 * Marker-level bindings read a PositionMarker item. Size bindings read an AbsoluteLayout named by
 * the extension's Source, so pitch and marker drawings can follow the layout's current width and
 * height.
 */
using IxreVia.ViewModels.SeasonReview;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace FMDbApp.Views
{
    public partial class SeasonReviewPage : ContentPage
    {
        /// <summary>
        /// Only the converter and its parameter are taken from the extension, so a converter
        /// declared in XAML still applies to the popup value while the binding resolves against the
        /// element's binding context.
        /// </summary>
        internal static BindingBase PopupBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (SeasonReviewViewModel source) => source.Popup,
                converter: extension.Converter,
                converterParameter: extension.ConverterParameter);
        }

        /// <summary>
        /// When PositionPitch is null the null-conditional yields a null double, and
        /// targetNullValue turns that into 0 so the target gets a usable height instead of null.
        /// </summary>
        internal static BindingBase PitchDrawnHeightBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (SeasonReviewViewModel source) => source.PositionPitch?.DrawnHeight, targetNullValue: 0d);
        }

        internal static BindingBase HasPositionMarkersBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (SeasonReviewViewModel source) => source.HasPositionMarkers);
        }

        /// <summary>
        /// Same null handling as the height binding: no pitch means the target receives false.
        /// </summary>
        internal static BindingBase PitchHasHalfwayBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (SeasonReviewViewModel source) => source.PositionPitch?.HasHalfway, targetNullValue: false);
        }

        /// <summary>
        /// Binds the whole pitch object; SecondPitchWindowBinding below does exactly the same.
        /// </summary>
        internal static BindingBase FirstPitchWindowBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (SeasonReviewViewModel source) => source.PositionPitch);
        }

        /// <summary>
        /// The source comes from the extension, not the binding context, so the XAML must point
        /// Source at the AbsoluteLayout whose size is read.
        /// </summary>
        internal static BindingBase FirstLayoutWidthBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (AbsoluteLayout source) => source.Width,
                source: extension.Source);
        }

        internal static BindingBase FirstLayoutHeightBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (AbsoluteLayout source) => source.Height,
                source: extension.Source);
        }

        internal static BindingBase SecondPitchWindowBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (SeasonReviewViewModel source) => source.PositionPitch);
        }

        internal static BindingBase SecondLayoutWidthBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (AbsoluteLayout source) => source.Width,
                source: extension.Source);
        }

        internal static BindingBase SecondLayoutHeightBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (AbsoluteLayout source) => source.Height,
                source: extension.Source);
        }

        internal static BindingBase PositionMarkersBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (SeasonReviewViewModel source) => source.PositionMarkers);
        }

        /// <summary>
        /// These marker bindings take a PositionMarker as source, so they apply where each marker
        /// is the binding context; the tone passes through the XAML-declared converter.
        /// </summary>
        internal static BindingBase MarkerToneBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (PositionMarker source) => source.Tone,
                converter: extension.Converter,
                converterParameter: extension.ConverterParameter);
        }

        internal static BindingBase MarkerDetailBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (PositionMarker source) => source.Detail);
        }

        /// <summary>
        /// An untyped binding to the context itself, handing the whole PositionMarker to the target
        /// with no converter.
        /// </summary>
        internal static BindingBase MarkerSelfBinding(BindingExtension extension)
        {
            return new Binding(Binding.SelfPath);
        }

        /// <summary>
        /// Same layout-size pattern as the pitch bindings, using the layout named by the
        /// extension's Source.
        /// </summary>
        internal static BindingBase MarkerLayoutWidthBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (AbsoluteLayout source) => source.Width,
                source: extension.Source);
        }

        internal static BindingBase MarkerLayoutHeightBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (AbsoluteLayout source) => source.Height,
                source: extension.Source);
        }

        /// <summary>
        /// Tactic flag, position and rating are bound as raw values without a converter.
        /// </summary>
        internal static BindingBase MarkerInTacticBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (PositionMarker source) => source.InTactic);
        }

        internal static BindingBase MarkerPositionBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (PositionMarker source) => source.Position);
        }

        internal static BindingBase MarkerRatingBinding(BindingExtension extension)
        {
            return BindingBase.Create(
                static (PositionMarker source) => source.Rating);
        }
    }
}
