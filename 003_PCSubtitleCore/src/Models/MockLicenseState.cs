/*
 * Five license states, with implicit values 0 through 4 in declaration order.
 */
namespace PCSubtitle.Core.Models;

public enum MockLicenseState
{
    NotActivated,
    Activated,
    Failed,
    Expired,
    WrongDevice,
}
