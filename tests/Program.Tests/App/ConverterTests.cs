/*
 * Pins the colours and text decorations that the app's value converters produce. Each converter is
 * called as a binding would call it, asking for a Color under the invariant culture. Results are
 * compared against the theme fallbacks defined below, since no resource dictionary is loaded here.
 */
using System.Globalization;
using FMDbApp.Converters;
using IxreVia.ViewModels.Ambitions;
using IxreVia.ViewModels.Squad;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Program.Tests.App;

public class ConverterTests
{
    // The theme's colours as the app's fallbacks give them when no resources are loaded.
    private static readonly Color Good = Color.FromArgb("#3ECF8E"), Heading = Color.FromArgb("#E9EEF7"),
        Mid = Color.FromArgb("#E8973D"), Low = Color.FromArgb("#E23A31"), Muted = Color.FromArgb("#9AA8BF"),
        Green = Color.FromArgb("#3ECF8E"), DangerLight = Color.FromArgb("#FF5A50");

    /// <summary>
    /// Target type and culture stay fixed, so only value and parameter vary between the cases.
    /// </summary>
    private static object Convert(IValueConverter converter, object? value, object? parameter = null)
        => converter.Convert(value, typeof(Color), parameter, CultureInfo.InvariantCulture);

    [Fact]
    public void Attribute_colours_follow_the_bands_and_the_inverted_attributes_run_the_other_way()
    {
        var rag = new AttributeRagColorConverter();
        // The pairs 15/14 and 8/7 pin two band edges of the rising scale: Good from 15, Heading at
        // 14, Mid at 8 and Low at 7.
        Assert.Equal(Good, Convert(rag, 15));
        Assert.Equal(Heading, Convert(rag, 14));
        Assert.Equal(Mid, Convert(rag, 8));
        Assert.Equal(Low, Convert(rag, 7));
        // Numbers read as text and as fractions round to the whole attribute.
        Assert.Equal(Good, Convert(rag, "14.5"));
        // A null value falls back to Muted.
        Assert.Equal(Muted, Convert(rag, null));

        var inverted = new InvertedAttributeRagColorConverter();
        // On the inverted scale a high value reads badly, so 15 is Low, 12 is Mid and 4 is
        // Heading.
        Assert.Equal(Low, Convert(inverted, 15));
        Assert.Equal(Mid, Convert(inverted, 12));
        Assert.Equal(Heading, Convert(inverted, 4));
    }

    [Fact]
    public void Score_tones_and_ambition_states_pick_their_colours()
    {
        Assert.Equal(Good, ScoreToneColorConverter.ColorOf(ScoreTone.Good));
        Assert.Equal(Heading, ScoreToneColorConverter.ColorOf(ScoreTone.High));
        Assert.Equal(Mid, ScoreToneColorConverter.ColorOf(ScoreTone.Mid));
        Assert.Equal(Low, ScoreToneColorConverter.ColorOf(ScoreTone.Low));
        // A value that is not a ScoreTone falls back to Muted.
        Assert.Equal(Muted, Convert(new ScoreToneColorConverter(), "not a tone"));

        var state = new AmbitionStateColorConverter();
        // The "Mark" parameter turns the state colours on; without it a Met state reads Muted.
        Assert.Equal(Green, Convert(state, AmbitionState.Met, "Mark"));
        Assert.Equal(DangerLight, Convert(state, AmbitionState.Missed, "Mark"));
        Assert.Equal(Muted, Convert(state, AmbitionState.Met));
        // Met is struck through, while OnTrack gets no decoration.
        Assert.Equal(TextDecorations.Strikethrough, Convert(new AmbitionStateDecorationsConverter(), AmbitionState.Met));
        Assert.Equal(TextDecorations.None, Convert(new AmbitionStateDecorationsConverter(), AmbitionState.OnTrack));
    }
}
