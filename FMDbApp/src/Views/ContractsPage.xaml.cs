/*
 * Navigation query parameters drive the injected page state, choosing the staff view when asked.
 */
using System.Collections.Generic;
using FMDbApp.Services;

namespace FMDbApp.Views;

public partial class ContractsPage : ContentPage, IQueryAttributable
{
    readonly ContractsPageState _state;

    public ContractsPage(ContractsPageState state)
    {
        _state = state;
        InitializeComponent();
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing tab, a non-string value or any other text resets ShowStaff to false.
        _state.ShowStaff = query.TryGetValue("tab", out var t)
            && string.Equals(t as string, "staff", StringComparison.OrdinalIgnoreCase);
    }
}
