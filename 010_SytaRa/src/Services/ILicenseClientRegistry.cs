/*
 * Contract for preparing an authentication client from a license and reporting success.
 */
using SytaRa.AsyncTasks.DTOs;

namespace SytaRa.Services;

public interface ILicenseClientRegistry
{
    bool EnsureClientFor(LicenseDto lic);
}
