/*
 * Licence result codes and states; RegSysLicenceStatus uses -1 for Unknown, so its default value,
 * 0, is Valid rather than Unknown.
 */
namespace PrideVex
{
    public enum LicenceDetailsResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
    }

    public enum LicenceState
    {
        Valid = 0,
        Expired = 1,
        Invalid = 2,
        Missing = 3,
    }

    public enum RegSysLicenceStatus
    {
        Unknown = -1,
        Valid = 0,
        ValidBeta = 1,
        ValidGuest = 2,
        ValidGuest2 = 3,
        ValidGuest3 = 4,
        Expired = 5,
        Cancelled = 6,
        Abused = 7,
        AbusedRepeat = 8,
        Blocked = 9,
    }
}
