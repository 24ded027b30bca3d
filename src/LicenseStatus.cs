/*
 * Outcomes of a license check, with explicit values; no member has the value 2.
 */
namespace MelveVo.Plugin.Misc.Gorgias;

public enum LicenseStatus
{
    Unregistered = 0,

    Registered = 1,

    Expired = 3,

    BadProof = 4,

    BadSerialNumber = 5,

    Development = 6,

    ContactToSupport = 7,

    TrialExpired = 8
}
