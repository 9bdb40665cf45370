/*
 * Jobs 1 to 5 as the example host runs them: each test reads the step of the example's output that
 * its job prints, with the FEFO, costing, BOM, idempotency and reversal rules it rests on.
 */
using Melteria.Inventory.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melteria.Inventory.Tests;

public class ExampleTests
{
    private static readonly Lazy<string> PerLot = new(() => Run(null));

    private static string Run(string? costingMethod)
    {
        var console = Console.Out;
        using var output = new StringWriter();
        Environment.SetEnvironmentVariable("Settings__GeneralLedger.InventoryCostingMethod", costingMethod);
        Console.SetOut(output);
        try
        {
            typeof(InventoryExampleModule).Assembly.EntryPoint!.Invoke(null, new object[] { Array.Empty<string>() });
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("Settings__GeneralLedger.InventoryCostingMethod", null);
        }
        return output.ToString();
    }

    // The step prints as many lines as given, among them every expected one.
    private static void AssertStep(string output, string step, int count, params string[] expected)
    {
        var lines = output.Split("-- ").Single(s => s.StartsWith(step)).Split('\n', StringSplitOptions.TrimEntries)[1..^1];
        Assert.Equal(count, lines.Length);
        Assert.Subset(lines.ToHashSet(), expected.ToHashSet());
    }

    [Fact]
    public void Decrement_takes_the_branch_BOM_from_the_earliest_lots_once() => AssertStep(PerLot.Value, "DecrementAsync twice", 7,
        "event consumed 23.5: 22 in category, 1.5", "lot G-LATE 2", "U1 Out Gauze 5 @2 lot G-EARLY auto Active");

    [Fact]
    public void Decrement_costs_at_the_weighted_average_when_the_setting_says_so() =>
        AssertStep(Run("WeightedAverage"), "DecrementAsync twice", 7, "event consumed 25.5: 24 in category, 1.5");

    [Fact]
    public void Decrement_again_after_a_reversal_and_from_the_no_branch_BOM_with_a_shortfall() =>
        AssertStep(PerLot.Value, "DecrementAsync for U1 again", 11, "event consumed 6: 6 in category", "U3 Out Gauze 1 @3 lot - auto Active");

    [Fact]
    public void Manual_issue_adds_duplicate_lines_and_is_all_or_nothing() => AssertStep(PerLot.Value, "IssueForOrderServiceAsync", 8,
        "Blocked", "InsufficientStock, short 50, has 0", "lot S-1 1", "U2 Out Gauze 2 @4 lot G-LATE manual Active");

    [Fact]
    public void Manual_reversal_reverses_one_live_manual_movement_only() =>
        AssertStep(PerLot.Value, "ReverseManualMovementAsync", 7, "True", "False", "lot S-1 2");

    [Fact]
    public void Reverse_by_order_service_returns_the_lots_once() =>
        AssertStep(PerLot.Value, "ReverseByOrderServiceAsync", 10, "event reversed 23.5: 22 in category, 1.5", "lot G-EARLY 5");

    [Fact]
    public void Reverse_by_order_reverses_the_live_auto_movements_of_every_unit() => AssertStep(PerLot.Value, "ReverseByOrderAsync", 15,
        "event order reversed 29.5: 28 in category, 1.5", "lot G-OTHER 1", "U3 Out Gauze 1 @3 lot - auto Reversed");
}
