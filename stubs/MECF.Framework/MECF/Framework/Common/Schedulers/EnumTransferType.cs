// Stands in for the vendor framework's EnumTransferType (MECF.Framework.Common.Schedulers): the kind of a wafer hand-over at a module.
namespace MECF.Framework.Common.Schedulers
{
    public enum EnumTransferType
    {
        Pick,
        Place,
        Retrieve,
        Pendown,
        Pendup,
        LoaderPick,
        LoaderPlace,
    }
}
