// Stands in for the vendor framework's IInterlockChecker (MECF.Framework.Common.OperationCenter): a check that OP runs before an operation.
namespace MECF.Framework.Common.OperationCenter
{
    public interface IInterlockChecker
    {
        bool CanDo(out string reason, object[] args);
    }
}
