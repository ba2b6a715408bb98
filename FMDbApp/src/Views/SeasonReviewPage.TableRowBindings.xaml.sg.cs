/*
 * Builds the typed bindings for the season review page, one per internal static method, each
 * returning a TypedBinding whose getter reads a single property directly from a fixed source type.
 * Seven methods read integer columns of a SeasonTableRowDto. Five read fields of a SeasonTieDto,
 * two of them the same Result field. The rest read from SeasonReviewViewModel: the Popup value
 * three times, plus the PopupTies, PopupRisers, PopupFallers and PopupPlayers lists. No binding
 * has a setter, so each is read-only, and each listens for change on one named property of the
 * source object itself; only the Popup and Result bindings take a converter from the markup.
 */
namespace FMDbApp.Views
{
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Views/SeasonReviewPage.xaml")]
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Compile)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen, Version=10.0.0.0, Culture=neutral, PublicKeyToken=null", "10.0.0.0")]
    public partial class SeasonReviewPage : global::Microsoft.Maui.Controls.ContentPage
    {
        /// <summary>
        /// Called with the markup's binding settings for the Won cell of a table row, but it never
        /// reads them, so a Converter given in markup for this binding is not applied.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterWins(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // The type arguments fix the source as SeasonTableRowDto and the value as int, so the
            // getter needs no cast or path lookup. The null second argument means no setter, so a
            // two-way mode cannot write back to the row. The getter pairs the value with true,
            // which marks every read as successful. The single handler returns the row itself with
            // the name "Won", so the target refreshes only when that row raises a change for
            // "Won".
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, int>(
                static __get => new System.ValueTuple<int, bool>(__get.Won, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>(__l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto => __l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto, "Won"),
                }
            );
            // Returned as the base BindingBase type, so the caller can apply it like any other
            // binding.
            return binding;
        }

        /// <summary>
        /// Same shape as the Won binding but reads Drawn; its markup settings are not read either.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterDrawn(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Wrapping the handler lambda in an explicit Func behaves the same as the bare lambda
            // in the Won binding: both return the row as the object to watch.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, int>(
                static __get => new System.ValueTuple<int, bool>(__get.Drawn, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto => __l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto), "Drawn"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads the Lost count of the row; like the other table columns it passes the int on with
        /// no converter.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterLost(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // The watched property name "Lost" has to match the property the getter reads, or the
            // cell will not refresh when that property changes.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, int>(
                static __get => new System.ValueTuple<int, bool>(__get.Lost, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto => __l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto), "Lost"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads GoalsFor from the row, following the same read-only, no-converter pattern as the
        /// other table columns.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterGoalsFor(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // A row that raises a change for any name other than "GoalsFor" leaves this cell
            // showing its earlier value.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, int>(
                static __get => new System.ValueTuple<int, bool>(__get.GoalsFor, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto => __l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto), "GoalsFor"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads GoalsAgainst from the row; the extension argument is ignored.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterGoalsAgainst(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Only the "GoalsAgainst" notification on the row triggers a fresh read of this value.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, int>(
                static __get => new System.ValueTuple<int, bool>(__get.GoalsAgainst, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto => __l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto), "GoalsAgainst"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads GoalDifference as stored on the row. Nothing here computes it from GoalsFor and
        /// GoalsAgainst, so the row must supply a consistent value.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterGoalDifference(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Because the notification name is "GoalDifference", changes to GoalsFor or
            // GoalsAgainst alone do not refresh this cell.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, int>(
                static __get => new System.ValueTuple<int, bool>(__get.GoalDifference, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto => __l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto), "GoalDifference"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads the Points value of the row, the last of the seven integer columns bound this way.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterPoints(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Watches "Points" on the row itself, so updating the row in place refreshes the cell
            // as long as the row raises that name.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, int>(
                static __get => new System.ValueTuple<int, bool>(__get.Points, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTableRowDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto => __l_IxreVia_Contracts_SeasonReview_SeasonTableRowDto), "Points"),
                }
            );
            return binding;
        }

        /// <summary>
        /// First of three identical methods that bind the view model's Popup value. Unlike the
        /// table columns, this one copies both the Converter and the ConverterParameter from the
        /// markup. The converter therefore receives the SeasonPopup value together with whatever
        /// parameter that markup use supplied.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverter1Condition(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // The source here is the page's SeasonReviewViewModel rather than a row, and the
            // handler watches "Popup" on it. Any switch of Popup that raises a change re-runs the
            // converter.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, global::IxreVia.ViewModels.SeasonReview.SeasonPopup>(
                static __get => new System.ValueTuple<global::IxreVia.ViewModels.SeasonReview.SeasonPopup, bool>(__get.Popup, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>(__l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel => __l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel, "Popup"),
                }
            ) { Converter = __mauiBindingExtension.Converter, ConverterParameter = __mauiBindingExtension.ConverterParameter };
            // The object initializer runs after construction, so the converter settings are in
            // place before the binding is returned and applied.
            return binding;
        }

        /// <summary>
        /// Binds the list of ties shown for the current popup, with no converter.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterPopupTies(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // The list is read as a whole whenever the view model raises "PopupTies". Adding items
            // to the same list instance without that notification does not re-run this getter.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, global::System.Collections.Generic.IReadOnlyList<global::IxreVia.Contracts.SeasonReview.SeasonTieDto>>(
                static __get => new System.ValueTuple<global::System.Collections.Generic.IReadOnlyList<global::IxreVia.Contracts.SeasonReview.SeasonTieDto>, bool>(__get.PopupTies, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>(__l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel => __l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel, "PopupTies"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads the Round text of a single SeasonTieDto, so this binding applies where a tie item
        /// is the binding context, not the view model.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterRound(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // The notification name "Round" is watched on the tie object itself.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, string>(
                static __get => new System.ValueTuple<string, bool>(__get.Round, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTieDto => __l_IxreVia_Contracts_SeasonReview_SeasonTieDto), "Round"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads the Opponent text of a tie, with no converter and no setter.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterOpponent(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Only a change raised for "Opponent" on the tie triggers a new read.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, string>(
                static __get => new System.ValueTuple<string, bool>(__get.Opponent, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTieDto => __l_IxreVia_Contracts_SeasonReview_SeasonTieDto), "Opponent"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads the Score string of a tie as stored. No formatting or conversion is done here.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterScore(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Like the other tie bindings, this refreshes only on a "Score" change from the tie
            // object.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, string>(
                static __get => new System.ValueTuple<string, bool>(__get.Score, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTieDto => __l_IxreVia_Contracts_SeasonReview_SeasonTieDto), "Score"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Reads the nullable char Result of a tie and carries over only the markup's Converter,
        /// not its ConverterParameter. This is the one difference from the next method, so a
        /// parameter written in the markup for this use never reaches the converter.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterResult(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // The value type char? lets a missing result reach the converter as null rather than
            // as a default character.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, char?>(
                static __get => new System.ValueTuple<char?, bool>(__get.Result, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTieDto => __l_IxreVia_Contracts_SeasonReview_SeasonTieDto), "Result"),
                }
            ) { Converter = __mauiBindingExtension.Converter };
            return binding;
        }

        /// <summary>
        /// Same getter and handler as the previous Result binding, but this copy passes both the
        /// Converter and the ConverterParameter. That lets one converter produce different outputs
        /// from the same Result depending on the parameter.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterResult1(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Both Result bindings watch "Result" on the tie, so a changed result updates every
            // place either one is used.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, char?>(
                static __get => new System.ValueTuple<char?, bool>(__get.Result, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>, string?>(new global::System.Func<global::IxreVia.Contracts.SeasonReview.SeasonTieDto, object?>(__l_IxreVia_Contracts_SeasonReview_SeasonTieDto => __l_IxreVia_Contracts_SeasonReview_SeasonTieDto), "Result"),
                }
            ) { Converter = __mauiBindingExtension.Converter, ConverterParameter = __mauiBindingExtension.ConverterParameter };
            return binding;
        }

        /// <summary>
        /// Second copy of the Popup binding with converter and parameter. It is identical to the
        /// first, so a change to how Popup is bound must be repeated in all three.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverter2Condition(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, global::IxreVia.ViewModels.SeasonReview.SeasonPopup>(
                static __get => new System.ValueTuple<global::IxreVia.ViewModels.SeasonReview.SeasonPopup, bool>(__get.Popup, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>(__l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel => __l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel, "Popup"),
                }
            ) { Converter = __mauiBindingExtension.Converter, ConverterParameter = __mauiBindingExtension.ConverterParameter };
            return binding;
        }

        /// <summary>
        /// Binds the list of risers for the current popup from the view model, as MoverLine items.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterPopupRisers(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // Refreshes only when the view model raises "PopupRisers". Its sibling list,
            // PopupFallers, is watched separately and does not affect this binding.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, global::System.Collections.Generic.IReadOnlyList<global::IxreVia.ViewModels.SeasonReview.MoverLine>>(
                static __get => new System.ValueTuple<global::System.Collections.Generic.IReadOnlyList<global::IxreVia.ViewModels.SeasonReview.MoverLine>, bool>(__get.PopupRisers, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>(__l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel => __l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel, "PopupRisers"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Binds the list of fallers, the counterpart of the risers binding, using the same
        /// MoverLine item type.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterPopupFallers(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // A single "PopupFallers" notification replaces the whole bound list. No converter is
            // applied.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, global::System.Collections.Generic.IReadOnlyList<global::IxreVia.ViewModels.SeasonReview.MoverLine>>(
                static __get => new System.ValueTuple<global::System.Collections.Generic.IReadOnlyList<global::IxreVia.ViewModels.SeasonReview.MoverLine>, bool>(__get.PopupFallers, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>(__l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel => __l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel, "PopupFallers"),
                }
            );
            return binding;
        }

        /// <summary>
        /// Third copy of the Popup binding with converter and parameter, matching the other two
        /// exactly.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverter3Condition(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, global::IxreVia.ViewModels.SeasonReview.SeasonPopup>(
                static __get => new System.ValueTuple<global::IxreVia.ViewModels.SeasonReview.SeasonPopup, bool>(__get.Popup, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>(__l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel => __l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel, "Popup"),
                }
            ) { Converter = __mauiBindingExtension.Converter, ConverterParameter = __mauiBindingExtension.ConverterParameter };
            return binding;
        }

        /// <summary>
        /// Binds the PopupPlayers list of PlayerLine items from the view model, the last popup list
        /// on the page.
        /// </summary>
        internal static global::Microsoft.Maui.Controls.BindingBase __MauiInlineConverterPopupPlayers(global::Microsoft.Maui.Controls.Xaml.BindingExtension __mauiBindingExtension)
        {
            // As with the other popup lists, the getter reports success for every read and the
            // handler watches only "PopupPlayers" on the view model.
            var binding = new global::Microsoft.Maui.Controls.Internals.TypedBinding<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, global::System.Collections.Generic.IReadOnlyList<global::IxreVia.ViewModels.SeasonReview.PlayerLine>>(
                static __get => new System.ValueTuple<global::System.Collections.Generic.IReadOnlyList<global::IxreVia.ViewModels.SeasonReview.PlayerLine>, bool>(__get.PopupPlayers, true),
                null,
                new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>?[]
                {
                    new global::System.Tuple<global::System.Func<global::IxreVia.ViewModels.SeasonReview.SeasonReviewViewModel, object?>, string?>(__l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel => __l_IxreVia_ViewModels_SeasonReview_SeasonReviewViewModel, "PopupPlayers"),
                }
            );
            // Returned without a converter, so the list reaches the target exactly as the view
            // model exposes it.
            return binding;
        }
    }
}
