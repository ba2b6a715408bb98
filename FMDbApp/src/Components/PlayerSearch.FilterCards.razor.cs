/*
 * Builds player-search filter editors by hand with a RenderTreeBuilder. Potential ability, wage,
 * asking price and current reputation each get a pair of integer inputs with a dash between them.
 * Join likelihood, work permit and squad fit use Radzen dropdowns. Each editor reads its value
 * from the owning PlayerSearch's Vm and writes changes back through a small setter that is
 * registered as its ValueChanged callback, with _owner as the receiver. The Remove methods clear a
 * filter by passing a string key to _owner.RemoveIdentity.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using IxreVia.Contracts;
using IxreVia.ViewModels.Players;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Radzen.Blazor;

namespace FMDbApp.Components;

public partial class PlayerSearch
{
    private sealed partial class FilterCards
    {
        /// <summary>
        /// Renders a "fm-fbox" div holding two integer inputs, each bounded to 0..200, bound to
        /// MinPotentialAbility and MaxPotentialAbility. The two inputs are bounded independently,
        /// and nothing here compares the minimum with the maximum.
        /// </summary>
        internal void RenderPotentialAbilityFilter(RenderTreeBuilder builder)
        {
            int maxAbility = 200;
            // Sequence numbers are fixed literals so that Blazor's diffing can match each call
            // site across renders. They must stay unique and in increasing order within this
            // builder, so a new call needs its own number.
            builder.OpenElement(622, "div");
            builder.AddAttribute(623, "class", "fm-fbox");
            builder.OpenComponent<RadzenNumeric<int>>(624);
            // Min and Max are boxed as decimal? so that the runtime type of the object matches the
            // component's parameter type. An int boxed here would not be converted when the
            // parameter is assigned.
            builder.AddComponentParameter(625, "Min", (decimal?)0m);
            builder.AddComponentParameter(626, "Max", (decimal?)maxAbility);
            builder.AddComponentParameter(627, "Style", "width: 46px");
            builder.AddComponentParameter(628, "Value", _owner.Vm.MinPotentialAbility);
            // _owner is passed as the receiver, so _owner handles the event and re-renders after the
            // view model changes.
            builder.AddComponentParameter(629, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMinPotentialAbility));
            // ValueExpression names the same property that Value reads, which lets the component
            // identify the bound field. If it pointed elsewhere, the binding metadata and the
            // displayed value would disagree.
            builder.AddComponentParameter(630, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MinPotentialAbility));
            builder.CloseComponent();
            // Markup content is inserted unescaped, so the &ndash; entity shows as a dash between
            // the two inputs.
            builder.AddMarkupContent(631, "\n                                        &ndash;\n                                        ");
            // Mirrors the first input with the same 0..200 bounds and width, but reads and writes
            // the maximum instead of the minimum.
            builder.OpenComponent<RadzenNumeric<int>>(632);
            builder.AddComponentParameter(633, "Min", (decimal?)0m);
            builder.AddComponentParameter(634, "Max", (decimal?)maxAbility);
            builder.AddComponentParameter(635, "Style", "width: 46px");
            builder.AddComponentParameter(636, "Value", _owner.Vm.MaxPotentialAbility);
            builder.AddComponentParameter(637, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMaxPotentialAbility));
            builder.AddComponentParameter(638, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MaxPotentialAbility));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Used only as a ValueChanged callback, and it stores the value without clamping. Any
        /// range check comes from the input's own Min/Max.
        /// </summary>
        internal void SetMinPotentialAbility(int value)
        {
            _owner.Vm.MinPotentialAbility = value;
        }

        internal void SetMaxPotentialAbility(int value)
        {
            _owner.Vm.MaxPotentialAbility = value;
        }

        /// <summary>
        /// Passes the literal key "WageGbpPerWeek" to the owner's RemoveIdentity. The string must
        /// match exactly whatever key that method looks for, because nothing here checks it.
        /// </summary>
        internal void RemoveWageFilter()
        {
            _owner.RemoveIdentity("WageGbpPerWeek");
        }

        /// <summary>
        /// Follows the same layout as the potential ability filter, but with wider 66px inputs and
        /// no Max parameter. Each wage input therefore has only a floor of 0 and no ceiling set
        /// here.
        /// </summary>
        internal void RenderWageFilter(RenderTreeBuilder builder)
        {
            builder.OpenElement(643, "div");
            builder.AddAttribute(644, "class", "fm-fbox");
            builder.OpenComponent<RadzenNumeric<int>>(645);
            builder.AddComponentParameter(646, "Min", (decimal?)0m);
            builder.AddComponentParameter(647, "Style", "width: 66px");
            builder.AddComponentParameter(648, "Value", _owner.Vm.MinWageGbpPerWeek);
            builder.AddComponentParameter(649, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMinWage));
            builder.AddComponentParameter(650, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MinWageGbpPerWeek));
            builder.CloseComponent();
            builder.AddMarkupContent(651, "\n                                        &ndash;\n                                        ");
            builder.OpenComponent<RadzenNumeric<int>>(652);
            builder.AddComponentParameter(653, "Min", (decimal?)0m);
            builder.AddComponentParameter(654, "Style", "width: 66px");
            builder.AddComponentParameter(655, "Value", _owner.Vm.MaxWageGbpPerWeek);
            builder.AddComponentParameter(656, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMaxWage));
            builder.AddComponentParameter(657, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MaxWageGbpPerWeek));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Writes the weekly wage minimum straight to the view model; the owner re-renders because
        /// it is the callback receiver.
        /// </summary>
        internal void SetMinWage(int value)
        {
            _owner.Vm.MinWageGbpPerWeek = value;
        }

        internal void SetMaxWage(int value)
        {
            _owner.Vm.MaxWageGbpPerWeek = value;
        }

        /// <summary>
        /// Clears the asking price filter through the key "AskingPriceGbp".
        /// </summary>
        internal void RemoveAskingPriceFilter()
        {
            _owner.RemoveIdentity("AskingPriceGbp");
        }

        /// <summary>
        /// Uses 96px inputs, wider than the other pairs, and again sets only Min 0 and no upper
        /// bound.
        /// </summary>
        internal void RenderAskingPriceFilter(RenderTreeBuilder builder)
        {
            builder.OpenElement(663, "div");
            builder.AddAttribute(664, "class", "fm-fbox");
            builder.OpenComponent<RadzenNumeric<int>>(665);
            builder.AddComponentParameter(666, "Min", (decimal?)0m);
            builder.AddComponentParameter(667, "Style", "width: 96px");
            builder.AddComponentParameter(668, "Value", _owner.Vm.MinAskingPriceGbp);
            builder.AddComponentParameter(669, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMinAskingPrice));
            builder.AddComponentParameter(670, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MinAskingPriceGbp));
            builder.CloseComponent();
            builder.AddMarkupContent(671, "\n                                        &ndash;\n                                        ");
            builder.OpenComponent<RadzenNumeric<int>>(672);
            builder.AddComponentParameter(673, "Min", (decimal?)0m);
            builder.AddComponentParameter(674, "Style", "width: 96px");
            builder.AddComponentParameter(675, "Value", _owner.Vm.MaxAskingPriceGbp);
            builder.AddComponentParameter(676, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMaxAskingPrice));
            builder.AddComponentParameter(677, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MaxAskingPriceGbp));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Stores the new asking price minimum unchanged.
        /// </summary>
        internal void SetMinAskingPrice(int value)
        {
            _owner.Vm.MinAskingPriceGbp = value;
        }

        internal void SetMaxAskingPrice(int value)
        {
            _owner.Vm.MaxAskingPriceGbp = value;
        }

        internal void RemoveJoinLikelihoodFilter()
        {
            _owner.RemoveIdentity("JoinLikelihoodBand");
        }

        /// <summary>
        /// Renders two dropdowns side by side, not wrapped in an fm-fbox div: a single-select of
        /// JoinInterestKind and a multi-select of band strings.
        /// </summary>
        internal void RenderJoinLikelihoodFilter(RenderTreeBuilder builder)
        {
            // TextProperty "Name" and ValueProperty "Kind" require each item in
            // JoinInterestKindOptions to expose members with those names. The selected item's Kind
            // becomes the bound JoinInterestKind value, and Name is the text shown.
            builder.OpenComponent<RadzenDropDown<JoinInterestKind>>(683);
            builder.AddComponentParameter(684, "Data", _owner.Vm.JoinInterestKindOptions);
            builder.AddComponentParameter(685, "TextProperty", "Name");
            builder.AddComponentParameter(686, "ValueProperty", "Kind");
            builder.AddComponentParameter(687, "Style", "width: 150px");
            builder.AddComponentParameter(688, "Value", _owner.Vm.JoinInterestKind);
            builder.AddComponentParameter(689, "ValueChanged", EventCallback.Factory.Create<JoinInterestKind>(_owner, SetJoinInterestKind));
            builder.AddComponentParameter(690, "ValueExpression", (Expression<Func<JoinInterestKind>>)(() => _owner.Vm.JoinInterestKind));
            builder.CloseComponent();
            builder.AddMarkupContent(691, "\n                                    ");
            // With Multiple set to true, the selection comes back as a collection, which is why
            // the value type is IEnumerable<string>. MaxSelectedLabels 2 limits how many chosen
            // labels are shown, and SelectedItemsText supplies the text used once more are chosen.
            builder.OpenComponent<RadzenDropDown<IEnumerable<string>>>(692);
            builder.AddComponentParameter(693, "Data", _owner.Vm.JoinLikelihoodBandOptions);
            builder.AddComponentParameter(694, "Multiple", true);
            builder.AddComponentParameter(695, "AllowClear", true);
            builder.AddComponentParameter(696, "MaxSelectedLabels", 2);
            builder.AddComponentParameter(697, "Placeholder", "Any");
            builder.AddComponentParameter(698, "SelectedItemsText", "verdicts");
            builder.AddComponentParameter(699, "Style", "width: 230px");
            builder.AddComponentParameter(700, "Value", _owner.Vm.JoinLikelihoodBandFilters);
            builder.AddComponentParameter(701, "ValueChanged", EventCallback.Factory.Create<IEnumerable<string>>(_owner, SetJoinLikelihoodBands));
            builder.AddComponentParameter(702, "ValueExpression", (Expression<Func<IEnumerable<string>>>)(() => _owner.Vm.JoinLikelihoodBandFilters));
            builder.CloseComponent();
        }

        /// <summary>
        /// Stores the chosen interest kind, taken from the option's Kind property.
        /// </summary>
        internal void SetJoinInterestKind(JoinInterestKind value)
        {
            _owner.Vm.JoinInterestKind = value;
        }

        /// <summary>
        /// Stores the enumerable received from the dropdown as given, with no copying or filtering
        /// here.
        /// </summary>
        internal void SetJoinLikelihoodBands(IEnumerable<string> value)
        {
            _owner.Vm.JoinLikelihoodBandFilters = value;
        }

        internal void RemoveWorkPermitFilter()
        {
            _owner.RemoveIdentity("WorkPermitStatus");
        }

        /// <summary>
        /// Uses the same multi-select setup as the likelihood bands, including the "verdicts" text
        /// and the 230px width, but is bound to WorkPermitFilters.
        /// </summary>
        internal void RenderWorkPermitFilter(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenDropDown<IEnumerable<string>>>(708);
            builder.AddComponentParameter(709, "Data", _owner.Vm.WorkPermitOptions);
            builder.AddComponentParameter(710, "Multiple", true);
            builder.AddComponentParameter(711, "AllowClear", true);
            builder.AddComponentParameter(712, "MaxSelectedLabels", 2);
            builder.AddComponentParameter(713, "Placeholder", "Any");
            builder.AddComponentParameter(714, "SelectedItemsText", "verdicts");
            builder.AddComponentParameter(715, "Style", "width: 230px");
            builder.AddComponentParameter(716, "Value", _owner.Vm.WorkPermitFilters);
            builder.AddComponentParameter(717, "ValueChanged", EventCallback.Factory.Create<IEnumerable<string>>(_owner, SetWorkPermitFilters));
            builder.AddComponentParameter(718, "ValueExpression", (Expression<Func<IEnumerable<string>>>)(() => _owner.Vm.WorkPermitFilters));
            builder.CloseComponent();
        }

        /// <summary>
        /// Stores the selected work permit statuses as received.
        /// </summary>
        internal void SetWorkPermitFilters(IEnumerable<string> value)
        {
            _owner.Vm.WorkPermitFilters = value;
        }

        internal void RemoveSquadFitFilter()
        {
            _owner.RemoveIdentity("SquadFitRank");
        }

        /// <summary>
        /// Single-select over rank numbers. The value type is int?, so AllowClear can leave no rank
        /// chosen, and the placeholder "Any" then shows.
        /// </summary>
        internal void RenderSquadFitFilter(RenderTreeBuilder builder)
        {
            builder.OpenComponent<RadzenDropDown<int?>>(724);
            builder.AddComponentParameter(725, "Data", _owner.Vm.SquadFitRankOptions);
            builder.AddComponentParameter(726, "AllowClear", true);
            builder.AddComponentParameter(727, "Placeholder", "Any");
            builder.AddComponentParameter(728, "Style", "width: 270px");
            builder.AddComponentParameter(729, "Value", _owner.Vm.WorstSquadFitRank);
            builder.AddComponentParameter(730, "ValueChanged", EventCallback.Factory.Create<int?>(_owner, SetWorstSquadFitRank));
            builder.AddComponentParameter(731, "ValueExpression", (Expression<Func<int?>>)(() => _owner.Vm.WorstSquadFitRank));
            // The item template receives each option as dynamic. The (int) cast relies on every
            // SquadFitRankOptions entry being an int at runtime, or the cast fails while
            // rendering. SquadFitFloorName turns the rank into the text shown; for example, option
            // 3 displays SquadFitFloorName(3).
            builder.AddAttribute(732, "Template", (RenderFragment<dynamic>)(rank => rankBuilder =>
            {
                rankBuilder.AddContent(733, PlayerSearchViewModel.SquadFitFloorName((int)rank));
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Stores the chosen rank, which is null when the selection has been cleared.
        /// </summary>
        internal void SetWorstSquadFitRank(int? value)
        {
            _owner.Vm.WorstSquadFitRank = value;
        }

        /// <summary>
        /// Clears the current reputation filter through the key "CurrentReputation".
        /// </summary>
        internal void RemoveCurrentReputationFilter()
        {
            _owner.RemoveIdentity("CurrentReputation");
        }

        /// <summary>
        /// Renders the same min–max pair layout, with both inputs bounded to 0..10000 and 66px
        /// wide.
        /// </summary>
        internal void RenderCurrentReputationFilter(RenderTreeBuilder builder)
        {
            int maxReputation = 10000;
            builder.OpenElement(739, "div");
            builder.AddAttribute(740, "class", "fm-fbox");
            builder.OpenComponent<RadzenNumeric<int>>(741);
            builder.AddComponentParameter(742, "Min", (decimal?)0m);
            builder.AddComponentParameter(743, "Max", (decimal?)maxReputation);
            builder.AddComponentParameter(744, "Style", "width: 66px");
            builder.AddComponentParameter(745, "Value", _owner.Vm.MinCurrentReputation);
            builder.AddComponentParameter(746, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMinCurrentReputation));
            builder.AddComponentParameter(747, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MinCurrentReputation));
            builder.CloseComponent();
            builder.AddMarkupContent(748, "\n                                        &ndash;\n                                        ");
            builder.OpenComponent<RadzenNumeric<int>>(749);
            builder.AddComponentParameter(750, "Min", (decimal?)0m);
            builder.AddComponentParameter(751, "Max", (decimal?)maxReputation);
            builder.AddComponentParameter(752, "Style", "width: 66px");
            builder.AddComponentParameter(753, "Value", _owner.Vm.MaxCurrentReputation);
            builder.AddComponentParameter(754, "ValueChanged", EventCallback.Factory.Create<int>(_owner, SetMaxCurrentReputation));
            builder.AddComponentParameter(755, "ValueExpression", (Expression<Func<int>>)(() => _owner.Vm.MaxCurrentReputation));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Writes the current reputation minimum without checking it against the maximum.
        /// </summary>
        internal void SetMinCurrentReputation(int value)
        {
            _owner.Vm.MinCurrentReputation = value;
        }

        internal void SetMaxCurrentReputation(int value)
        {
            _owner.Vm.MaxCurrentReputation = value;
        }

        /// <summary>
        /// Passes the key "WorldReputation" to RemoveIdentity, following the same pattern as the
        /// other Remove methods.
        /// </summary>
        internal void RemoveWorldReputationFilter()
        {
            _owner.RemoveIdentity("WorldReputation");
        }
    }
}
