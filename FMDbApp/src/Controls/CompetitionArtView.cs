/*
 * Draws a competition's trophy art through a private drawable and sizes the view from one height
 * value. ArtKey and Wins share a change handler that reads both current values, so changing either
 * refreshes the shapes and the won state together before invalidating. ArtHeight has its own
 * handler that only resets the size requests.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// A competition's trophy art: the drawable is rebuilt when ArtKey or Wins changes, and the view's size
/// follows ArtHeight at a 120:150 width-to-height ratio.
/// </summary>
public sealed class CompetitionArtView : GraphicsView
{
    public static readonly BindableProperty ArtKeyProperty = BindableProperty.Create(
        nameof(ArtKey), typeof(string), typeof(CompetitionArtView), string.Empty, BindingMode.TwoWay,
        propertyChanged: OnArtChanged);
    public static readonly BindableProperty WinsProperty = BindableProperty.Create(
        nameof(Wins), typeof(int), typeof(CompetitionArtView), 0, BindingMode.TwoWay,
        propertyChanged: OnArtChanged);
    public static readonly BindableProperty ArtHeightProperty = BindableProperty.Create(
        nameof(ArtHeight), typeof(double), typeof(CompetitionArtView), 104d, BindingMode.TwoWay,
        propertyChanged: OnHeightChanged);

    private readonly TrophyArtDrawable _drawable = new();

    public CompetitionArtView()
    {
        Drawable = _drawable;
        // Property-changed callbacks do not fire for default values, so the default 104-point
        // height is applied here; likewise this class gives the drawable no shapes until ArtKey or
        // Wins is set to a non-default value.
        ApplySize(ArtHeight);
    }

    public string ArtKey { get => (string)GetValue(ArtKeyProperty); set => SetValue(ArtKeyProperty, value); }
    public int Wins { get => (int)GetValue(WinsProperty); set => SetValue(WinsProperty, value); }
    public double ArtHeight { get => (double)GetValue(ArtHeightProperty); set => SetValue(ArtHeightProperty, value); }

    private static void OnArtChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not CompetitionArtView view) return;
        view._drawable.Shapes = TrophyArt.Shapes(view.ArtKey);
        // Any positive count marks the trophy as won; zero or a negative count leaves it unwon.
        view._drawable.IsWon = view.Wins > 0;
        view.Invalidate();
    }

    private static void OnHeightChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is CompetitionArtView view)
            view.ApplySize((double)newValue);
    }

    private void ApplySize(double height)
    {
        HeightRequest = height;
        // Width follows height at the TrophyArt aspect ratio, rounded to whole points.
        WidthRequest = Math.Round(height * TrophyArt.Width / TrophyArt.Height);
    }
}
