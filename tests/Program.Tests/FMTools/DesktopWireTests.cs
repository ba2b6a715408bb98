/*
 * Checks that projection requests and responses keep their values through DesktopWire's conversion
 * and a JSON round trip with its serializer options, and that trajectory requests reject values
 * out of range.
 */
using System.Text.Json;
using FMTools.Models.AllPositions;
using FMTools.Projection;
using IxreVia.Contracts.Desktop;
using IxreVia.Contracts.Errors;
using IxreVia.Wire;

namespace FMToolsTests;

public class DesktopWireTests
{
    /// <summary>
    /// Every optional field gets a value other than its default, so a dropped field would fail the
    /// round trip. Pressure stays null to check that null survives.
    /// </summary>
    private static HiddenProjectionInput Input() => new()
    {
        CurrentAttributes = PlayerAttributesFlattener.Flatten(FMToolsSample.Attributes(13)),
        Age = 18,
        Position = new Winger(),
        PotentialAbility = 150,
        CurrentAbility = 95,
        Professionalism = 17,
        Ambition = 12,
        Pressure = null,
        HeightCm = 181,
        IsGeneratedPlayer = true,
        GameEdition = 26,
        InjuryProneness = 4,
        Versatility = 9,
        CurrentReputation = 1200,
        PotentialAbilityMax = 160,
        PotentialAbilityIsRange = true,
    };

    [Fact]
    public void ProjectionBatchSurvivesTheWireAndJson()
    {
        var request = DesktopWire.ToWire([Input()]);
        var json = JsonSerializer.Serialize(request, DesktopWire.Json);
        // The request goes to JSON and back before FromWire, so both the conversion and
        // serialization are exercised.
        var received = DesktopWire.FromWire(JsonSerializer.Deserialize<ProjectionBatchRequest>(json, DesktopWire.Json)!);

        var input = Assert.Single(received);
        var sent = Input();
        // Sorted by key so the comparison does not depend on dictionary order.
        Assert.Equal(sent.CurrentAttributes.OrderBy(p => p.Key), input.CurrentAttributes.OrderBy(p => p.Key));
        Assert.IsType<Winger>(input.Position);
        Assert.Equal((18, 95, 150, 181), (input.Age, input.CurrentAbility, input.PotentialAbility, input.HeightCm));
        Assert.Equal((17, 12, (int?)null), (input.Professionalism, input.Ambition, input.Pressure));
        Assert.Equal((4, 9, 1200, 160, true), (input.InjuryProneness, input.Versatility, input.CurrentReputation, input.PotentialAbilityMax, input.PotentialAbilityIsRange));
        Assert.True(input.IsGeneratedPlayer);
        // The server projects on its own horizon, whatever the client had.
        Assert.Equal(ProjectionHorizon.Scout, input.Horizon);

        var outcome = new ProjectionOutcome(
            new Dictionary<AttributeType, int> { [AttributeType.Pace] = 16, [AttributeType.Finishing] = 14 },
            12.5, new HeightProjectionResult(181, 184, 182, 187, 3.2), ProjectionModel.Id);
        // The response is built against the request's attribute list, and each outcome is carried
        // back with it.
        var response = DesktopWire.ToWire(request.Attributes, [outcome]);
        var back = Assert.Single(DesktopWire.FromWire(JsonSerializer.Deserialize<ProjectionBatchResponse>(
            JsonSerializer.Serialize(response, DesktopWire.Json), DesktopWire.Json)!));
        Assert.Equal(outcome.ProjectedAttributes.OrderBy(p => p.Key), back.ProjectedAttributes.OrderBy(p => p.Key));
        Assert.Equal(outcome.Height, back.Height);
        Assert.Equal(ProjectionModel.Id, back.Model);
    }

    [Fact]
    public void TrajectoryRequestCarriesThePlayingPlanAndRefusesBadBounds()
    {
        // Target age 24, rotation overall, with a Regular entry for the first period.
        var request = DesktopWire.ToWire(Input(), 24, new PlayingTimePlan(PlayingTime.Rotation, [PlayingTime.Regular]));

        var (input, targetAge, playing) = DesktopWire.FromWire(request);
        Assert.Equal(24, targetAge);
        Assert.Equal(PlayingTime.Rotation, playing.Overall);
        Assert.Equal(PlayingTime.Regular, playing.For(0));
        Assert.Equal(18, input.Age);

        // An age of 41 is refused, and the exception names targetAge. An unknown playing-time word
        // is refused under playing.
        Assert.Equal("targetAge", Assert.Throws<ValidationException>(() => DesktopWire.FromWire(request with { TargetAge = 41 })).Field);
        Assert.Equal("playing", Assert.Throws<ValidationException>(() => DesktopWire.FromWire(request with { Playing = "Often" })).Field);
        Assert.Throws<ValidationException>(() => DesktopWire.FromWire(request with { Player = request.Player with { Position = "Sweeper" } }));
        // An attribute list cut to three entries is also refused.
        Assert.Throws<ValidationException>(() => DesktopWire.FromWire(request with { Attributes = request.Attributes.Take(3).ToList() }));
    }
}
