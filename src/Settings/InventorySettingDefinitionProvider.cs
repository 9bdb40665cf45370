/*
 * The costing method setting. No default: null costs each movement at its lot's cost.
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
