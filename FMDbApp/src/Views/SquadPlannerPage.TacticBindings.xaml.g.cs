namespace FMDbApp.Views;

using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::System.Threading.Tasks;
using global::Microsoft.Maui;
using global::Microsoft.Maui.Controls;
using global::Microsoft.Maui.Controls.Internals;
using global::Microsoft.Maui.Controls.Shapes;
using global::Microsoft.Maui.Controls.Xaml;
using global::Microsoft.Maui.Graphics;

public partial class SquadPlannerPage : global::Microsoft.Maui.Controls.ContentPage {
    
    internal static global::Microsoft.Maui.Controls.BindingBase SaveNameBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (string Value, bool IsValid)> getter = static (source) => (source.SaveName, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "SaveName"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase IsTacticDrivenBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (bool Value, bool IsValid)> getter = static (source) => (source.IsTacticDriven, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "IsTacticDriven"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase TacticsBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, System.Collections.Generic.IReadOnlyList<IxreVia.ViewModels.Squad.SquadTacticTab>> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (System.Collections.Generic.IReadOnlyList<IxreVia.ViewModels.Squad.SquadTacticTab> Value, bool IsValid)> getter = static (source) => (source.Tactics, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, System.Collections.Generic.IReadOnlyList<IxreVia.ViewModels.Squad.SquadTacticTab>>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "Tactics"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase TacticNameBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadTacticTab, string> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadTacticTab, (string Value, bool IsValid)> getter = static (source) => (source.Name, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadTacticTab, string>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadTacticTab, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadTacticTab source) => source, "Name"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase SelectTacticCommandBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<IxreVia.ViewModels.Squad.SquadTacticTab>> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<IxreVia.ViewModels.Squad.SquadTacticTab> Value, bool IsValid)> getter = static (source) => (source.SelectTacticCommand, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<IxreVia.ViewModels.Squad.SquadTacticTab>>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "SelectTacticCommand"),
        }) { Source = extension.Source };
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase TacticItemBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadTacticTab, IxreVia.ViewModels.Squad.SquadTacticTab>(static (source) => (source, true), null,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadTacticTab, object>, string>[0]
        );
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase TacticIsSelectedBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadTacticTab, bool> setter = static (source, value) => source.IsSelected = value;
        System.Func<IxreVia.ViewModels.Squad.SquadTacticTab, (bool Value, bool IsValid)> getter = static (source) => (source.IsSelected, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadTacticTab, bool>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadTacticTab, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadTacticTab source) => source, "IsSelected"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase FirstPhaseCommandBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand<string>> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (CommunityToolkit.Mvvm.Input.IRelayCommand<string> Value, bool IsValid)> getter = static (source) => (source.SetPhaseKeyCommand, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand<string>>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "SetPhaseKeyCommand"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase FirstPhaseKeyBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (string Value, bool IsValid)> getter = static (source) => (source.PhaseKey, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "PhaseKey"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase SecondPhaseCommandBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand<string>> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (CommunityToolkit.Mvvm.Input.IRelayCommand<string> Value, bool IsValid)> getter = static (source) => (source.SetPhaseKeyCommand, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand<string>>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "SetPhaseKeyCommand"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase SecondPhaseKeyBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (string Value, bool IsValid)> getter = static (source) => (source.PhaseKey, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "PhaseKey"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase ThirdPhaseCommandBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand<string>> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (CommunityToolkit.Mvvm.Input.IRelayCommand<string> Value, bool IsValid)> getter = static (source) => (source.SetPhaseKeyCommand, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand<string>>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "SetPhaseKeyCommand"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase ThirdPhaseKeyBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (string Value, bool IsValid)> getter = static (source) => (source.PhaseKey, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "PhaseKey"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase QuicksetManualLayoutBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (bool Value, bool IsValid)> getter = static (source) => (source.IsManualLayout, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "IsManualLayout"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase EditQuicksetCommandBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (CommunityToolkit.Mvvm.Input.IRelayCommand Value, bool IsValid)> getter = static (source) => (source.EditQuicksetCommand, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "EditQuicksetCommand"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase ImportManualLayoutBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (bool Value, bool IsValid)> getter = static (source) => (source.IsManualLayout, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "IsManualLayout"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase RequestImportTacticCommandBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IAsyncRelayCommand> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand Value, bool IsValid)> getter = static (source) => (source.RequestImportTacticCommand, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IAsyncRelayCommand>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "RequestImportTacticCommand"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase CopyPhaseTextBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (string Value, bool IsValid)> getter = static (source) => (source.CopyPhaseText, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, string>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "CopyPhaseText"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase CopyManualLayoutBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (bool Value, bool IsValid)> getter = static (source) => (source.IsManualLayout, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, bool>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "IsManualLayout"),
        });
    }
    
    internal static global::Microsoft.Maui.Controls.BindingBase RequestCopyPhaseCommandBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension extension) {
        System.Action<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand> setter = null;
        System.Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, (CommunityToolkit.Mvvm.Input.IRelayCommand Value, bool IsValid)> getter = static (source) => (source.RequestCopyPhaseCommand, true);
        return new TypedBinding<IxreVia.ViewModels.Squad.SquadPlannerViewModel, CommunityToolkit.Mvvm.Input.IRelayCommand>(getter, setter,
        new System.Tuple<Func<IxreVia.ViewModels.Squad.SquadPlannerViewModel, object>, string>[]
        {
            new (static (IxreVia.ViewModels.Squad.SquadPlannerViewModel source) => source, "RequestCopyPhaseCommand"),
        });
    }
}
