using FMDbApp.ViewModels;
using Microsoft.Maui.Controls;

namespace FMDbApp.Controls;

// Summary card for one Hub pitch slot: key + title with a coverage chip
// (dots and coverage text), the slot's players and contract clock, tip rows
// with label / name / note / figure, then a CA bar against plan and league best.
public partial class SlotSummaryCard : ContentView
{
    /// <summary>
    /// Sets no BindingContext, so the card binds to the HubPitchSlot its parent supplies.
    /// </summary>
    public SlotSummaryCard() => InitializeComponent();
}
