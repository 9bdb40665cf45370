/*
 * Domain module of the inventory, on top of ABP's DDD domain module.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Melteria.Inventory;

[DependsOn(typeof(AbpDddDomainModule))]
public class InventoryDomainModule : AbpModule
{
}
