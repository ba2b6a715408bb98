/*
 * Builds the item template for season chips, where each chip is a padded label showing an item's
 * Label, with colours bound to its IsSelected flag through converters looked up by resource key.
 * Converters are resolved each time the template creates a chip.
 */
#pragma warning disable
namespace FMDbApp.Views;
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using FMDbApp.Controls;
using FMDbApp.Models;
using FMDbApp.Services;
using FMPlayerDb;


public partial class SeasonReviewPage : global::Microsoft.Maui.Controls.ContentPage
{
    // Item template for one season chip: the season's label, coloured by its selection state.
    private DataTemplate CreateSeasonChipTemplate()
    {
        return new DataTemplate(() =>
        {
            var label = new Label
            {
                Padding = new Thickness(13, 6),
                FontSize = 12
            };

            label.SetBinding(Label.TextProperty, new Binding("Label"));
            // If a converter key is not found, the binding gets a null converter and passes the
            // value through unconverted.
            label.SetBinding(VisualElement.BackgroundColorProperty,
                new Binding("IsSelected", converter: FindConverter("SeasonFill")));
            label.SetBinding(Label.TextColorProperty,
                new Binding("IsSelected", converter: FindConverter("SeasonText")));

            var tap = new TapGestureRecognizer();
            // Every chip raises the same page handler.
            tap.Tapped += OnSeasonTapped;
            label.GestureRecognizers.Add(tap);

            return label;
        });
    }

    private IValueConverter FindConverter(string key)
    {
        // Page resources are searched before application resources, so a page-level key wins.
        if (Resources.TryGetValue(key, out var value)
            || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
        {
            // A resource stored under the key that is not a converter yields null.
            return value as IValueConverter;
        }

        return null;
    }
}
