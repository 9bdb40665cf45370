/*
 * Table prefix and schema of the inventory's tables.
 */
namespace Melteria.Inventory;

public static class InventoryDbProperties
{
    public static string DbTablePrefix { get; set; } = "Inventory";

    public static string? DbSchema { get; set; }
}
