/*
 * Defines the costing method setting that StockConsumptionService reads. It has no default: null
 * costs each movement at its lot's cost, and "WeightedAverage" at the average of the lots on hand.
 */
using Volo.Abp.Settings;

namespace Melteria.Inventory.Settings;

public class InventorySettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        context.Add(new SettingDefinition("GeneralLedger.InventoryCostingMethod"));
    }
}
