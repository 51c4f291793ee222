/*
 * Names plan features, including access, support and count limits; None is the zero default.
 */
namespace SytaRen.TransferModel.Enum
{
    public enum PlanFeature
    {
        None,
        StudentAccess,
        StudentHelp,
        SupportPhone,
        SupportPriority,
        EyeTrackerCount,
        BookCount,
        StudentCount,
        ParentAccess,
        DistrictAccess,
    }
}
