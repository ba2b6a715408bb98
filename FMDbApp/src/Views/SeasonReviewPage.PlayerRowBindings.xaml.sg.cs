/*
 * Builds one-way typed bindings from a PlayerLine row to view properties, one method per markup
 * use, and disables compiler warnings for the rest of the file. Each method takes the
 * BindingExtension from markup, reads a single PlayerLine property through a getter that always
 * reports the value as resolved, and leaves the setter null, so no target value flows back. The
 * single handler pair names the row as the object to watch and the property name to listen for, so
 * a target refreshes only when that exact name is raised. Only some methods copy the converter,
 * parameter or string format from the extension; the rest ignore them. Every call returns a new
 * binding, so instances share no state.
 */
#pragma warning disable
namespace FMDbApp.Views;
public partial class SeasonReviewPage : global::Microsoft.Maui.Controls.ContentPage {

	/// <summary>
	/// Builds the one-way binding for a row's player name.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase NameBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// The true flag marks the value as resolved on every read, so whatever Name holds, null
		// included, is passed to the target unchanged.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Name, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Name")}
		);
		// The binding has no source of its own, so it reads whatever PlayerLine is the binding
		// context of the element it is applied to.
		return result;
	}

	/// <summary>
	/// Like NameBinding, this drops any converter, parameter or string format set in markup, so
	/// adding one there changes nothing.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase AgeBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// Age is bound as an int with no converter or format, so the target receives the number
		// itself.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, int> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Age, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Age")}
		);
		return result;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase PositionBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// Position is passed through as the string the row holds, with no converter, so
		// abbreviations or ordering of positions have to be settled in the row itself.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Position, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Position")}
		);
		return result;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase AppearancesBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// Appearances is handed over as the raw int and refreshes only when "Appearances" is
		// raised on the row.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, int> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Appearances, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Appearances")}
		);
		return result;
	}

	/// <summary>
	/// Minutes is the only binding in this group that copies the markup StringFormat, so a format
	/// such as "{0} min" turns 90 into "90 min". Without one, the target receives the bare int. A
	/// converter set in markup is still dropped.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase MinutesBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, int> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Minutes, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Minutes")}
		)
		{ StringFormat = @extension.StringFormat };
		// StringFormat is set after construction, so it is null whenever the markup gives none.
		return result;
	}

	/// <summary>
	/// Goals is bound the same way as Appearances: an int, no converter and no format, refreshed
	/// only on a "Goals" notification.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase GoalsBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, int> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Goals, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Goals")}
		);
		return result;
	}

	/// <summary>
	/// Assists follows the same pattern as Goals, watching only the "Assists" name.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase AssistsBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, int> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Assists, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Assists")}
		);
		return result;
	}

	/// <summary>
	/// The converter is what turns a SeasonTone into something a colour property can take. With no
	/// converter in markup, the target receives the enum value itself.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase RatingTintBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// Rating text and its tone are separate bindings. The tone goes through the markup
		// converter, while the text passes through with none.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, global::IxreVia.ViewModels.SeasonReview.SeasonTone> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.RatingTone, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "RatingTone")}
		)
		{
			// Both the converter and its parameter are copied from the markup. The SeasonTone
			// value reaches the converter as it is.
			Converter = @extension.Converter,
			ConverterParameter = @extension.ConverterParameter
		};
		// Because both converter and parameter are kept, one converter resource can serve several
		// targets here, with the parameter choosing the variant.
		return result;
	}

	/// <summary>
	/// Rating is already a string, so any rounding or decimal places are fixed before it gets here.
	/// Its colour is watched under "RatingTone", so a rating change must also raise that name, or
	/// the text and its tint disagree.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase RatingBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// No converter or format is copied, so the rating text is shown exactly as the row holds
		// it.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Rating, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Rating")}
		);
		return result;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase RatingToneBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// This binding uses the same RatingTone path as RatingTintBinding, but only the Converter is
		// copied from the markup. A ConverterParameter set there is not passed on to this binding.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, global::IxreVia.ViewModels.SeasonReview.SeasonTone> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.RatingTone, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "RatingTone")}
		)
		{ Converter = @extension.Converter };
		// With only the converter copied, that converter sees a null parameter, so it has to
		// handle a parameterless call for this binding to produce a usable value.
		return result;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase VsLastBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// VsLast refreshes only on a "VsLast" notification, and its tone refreshes only on
		// "VsLastTone". A change to the comparison therefore needs notifications for both names,
		// or the text and its colour drift apart.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.VsLast, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "VsLast")}
		);
		return result;
	}

	/// <summary>
	/// Supplies the colour that pairs with VsLastBinding. It watches only "VsLastTone", which is
	/// why both names need raising when the comparison changes.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase VsLastToneBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, global::IxreVia.ViewModels.SeasonReview.SeasonTone> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.VsLastTone, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "VsLastTone")}
		)
		{ Converter = @extension.Converter };
		// As with RatingToneBinding, only the converter is carried over, and the markup parameter
		// is dropped.
		return result;
	}

	/// <summary>
	/// No converter or format is applied, so the string reaches the target unchanged.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase EffectiveCaBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// EffectiveCa is already a string here, so any formatting of the number has happened
		// before it reaches the binding.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.EffectiveCa, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "EffectiveCa")}
		);
		return result;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase EffectiveCaChangeBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// The same pairing rule applies here. EffectiveCaChange and EffectiveCaChangeTone are
		// watched under separate names, so each one needs its own notification.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.EffectiveCaChange, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "EffectiveCaChange")}
		);
		return result;
	}

	/// <summary>
	/// Tone partner of EffectiveCaChangeBinding. The markup converter maps the SeasonTone, and the
	/// markup parameter is not passed on.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase EffectiveCaChangeToneBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, global::IxreVia.ViewModels.SeasonReview.SeasonTone> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.EffectiveCaChangeTone, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "EffectiveCaChangeTone")}
		)
		{ Converter = @extension.Converter };
		return result;
	}

	/// <summary>
	/// The peak has no tone binding in this group, so it carries no colour of its own.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase EffectiveCaPeakBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// The peak is bound as a string with no converter. It updates only when "EffectiveCaPeak"
		// is raised.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.EffectiveCaPeak, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "EffectiveCaPeak")}
		);
		return result;
	}

	internal static global::Microsoft.Maui.Controls.BindingBase PlayedForRowNameBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// This binding has the same shape as NameBinding on Name. Each markup use gets its own
		// binding instance, so the two share no state.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Name, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Name")}
		);
		return result;
	}

	/// <summary>
	/// Same read as AgeBinding on Age, in its own instance for the loaned-out row layout, with any
	/// markup converter or format ignored.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase PlayedForRowAgeBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, int> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Age, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Age")}
		);
		return result;
	}

	/// <summary>
	/// Same read as PositionBinding. Both refresh only on "Position", so a rename of that property
	/// must update both.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase PlayedForRowPositionBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.Position, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "Position")}
		);
		return result;
	}

	/// <summary>
	/// The null case passes through unchanged because the getter always reports success, so no
	/// fallback value from markup takes its place.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase PlayedForBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// PlayedFor is shown as given, including when it is null or empty. Whether the cell
		// appears at all is left to the IsOnLoan binding.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, string> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.PlayedFor, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "PlayedFor")}
		);
		return result;
	}

	/// <summary>
	/// IsOnLoan is watched under its own name, separate from "PlayedFor", so a loan change that
	/// also changes the club must raise both names for the visibility and the text to stay in step.
	/// </summary>
	internal static global::Microsoft.Maui.Controls.BindingBase IsOnLoanBinding(global::Microsoft.Maui.Controls.Xaml.BindingExtension @extension)
	{
		// The markup converter is applied to the IsOnLoan bool. Without one, the target property
		// would have to accept a bool directly.
		global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.PlayerLine, bool> result = new(
			getter: (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => global::System.ValueTuple.Create(source.IsOnLoan, true),
			setter: null,
			handlers: new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.PlayerLine, object?>, string>[]{new(static (global::IxreVia.ViewModels.SeasonReview.PlayerLine source) => source, "IsOnLoan")}
		)
		{ Converter = @extension.Converter };
		// Only the converter is copied. A converter that needs a parameter gets null here, even if
		// markup supplies one.
		return result;
	}
}
