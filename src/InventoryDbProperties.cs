/*
 * Table prefix and schema that every inventory entity configuration maps its tables with.
 */
namespace Melteria.Inventory;

public static class InventoryDbProperties
{
    public static string DbTablePrefix { get; set; } = "Inventory";

    public static string? DbSchema { get; set; } = null;
}
