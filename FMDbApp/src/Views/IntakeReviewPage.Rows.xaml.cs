/*
 * Keeps the page's review rows in an observable collection and builds, in code, the template that
 * shows each row's standout attributes as key and value labels.
 */
using System.Collections.ObjectModel;
using FMDbApp.Services;
using FMDbApp.ViewModels;

namespace FMDbApp.Views;

public partial class IntakeReviewPage : ContentPage
{
    public ObservableCollection<IntakeReviewRow> Rows { get; } = new();

    // Lists a row's standout attributes inside the given layout, one key/value pair per item.
    internal static void BindStandouts(BindableObject layout)
    {
        // The layout's binding context must be an IntakeReviewRow, because its Becomes collection
        // is the item source.
        layout.SetBinding(BindableLayout.ItemsSourceProperty, static (IntakeReviewRow row) => row.Becomes);
        // The factory runs once per item, so each pair gets fresh labels bound to that
        // StandoutAttribute.
        BindableLayout.SetItemTemplate(layout, new DataTemplate(() =>
        {
            var key = new Label();
            key.SetBinding(Label.TextProperty, static (StandoutAttribute attribute) => attribute.Key);

            var value = new Label();
            value.SetBinding(Label.TextProperty, static (StandoutAttribute attribute) => attribute.Value);

            return new HorizontalStackLayout { Children = { key, value } };
        }));
    }
}
