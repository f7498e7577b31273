/*
 * Activation outcomes. None is the zero value, so an unset status reads as None.
 */
namespace Elsavex.Front.SDK.Model.Licensing;

public enum ActivationStatus
{
	None,
	ActivationCreated,
	ExistingActivation,
	InvalidActivation,
	InvalidLicenseExpired,
	InvalidLicenseExceedLicenses,
	InvalidLicenseNotFound,
	InvalidLicenseExpiredGrace,
	InvalidDiscrepancy,
}
