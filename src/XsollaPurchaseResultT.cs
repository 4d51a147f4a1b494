/*
 * Purchase outcome states; Cancelled is 0, so a default value reads as cancelled.
 */
namespace BrisaTec.Ccg
{
    enum XsollaPurchaseResultT
    {
        Cancelled,
        InProgress,
        Failed,
        Succeeded,
    }
}
