/*
 * Domain module of the inventory: the entities, the consumption service and the opening stock
 * lock, registered by ABP's conventions, on top of ABP's DDD domain module.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Melteria.Inventory;

[DependsOn(typeof(AbpDddDomainModule))]
public class InventoryDomainModule : AbpModule
{
}
