// Stand-in for the LicenseSpring SDK (licence client), which no registry here serves.
// Its licence server always refuses: no key, activation file or date gives a licence,
// so no licence is ever installed and CurrentLicense() is always null.
using System;
using System.Collections.Generic;

namespace LicenseSpring
{
    /// <summary>A licence key as typed by the user.</summary>
    public sealed class LicenseID
    {
        private LicenseID(string key) => Key = key;

        public string Key { get; }

        public static LicenseID FromKey(string key) => new(key ?? throw new ArgumentNullException(nameof(key)));

        public override string ToString() => Key;
    }

    /// <summary>Raised when the licence server refuses a request.</summary>
    public class LicenseSpringException : Exception
    {
        public LicenseSpringException(string message) : base(message) { }
    }

    /// <summary>The person a licence is issued to.</summary>
    public sealed class Customer
    {
        public string Email { get; init; } = string.Empty;
        public string FirstName { get; init; } = string.Empty;
        public string LastName { get; init; } = string.Empty;
        public string CompanyName { get; init; } = string.Empty;
    }

    /// <summary>A feature a licence grants, with its own expiry.</summary>
    public sealed class LicenseFeature
    {
        public string Code { get; init; } = string.Empty;
        public DateTime? ExpiryDate { get; init; }
    }

    /// <summary>An installed licence.</summary>
    public interface ILicense
    {
        string Key();
        string Id();
        bool IsValid();
        bool IsFloating();
        DateTime? ValidityPeriod();
        Customer Owner();
        IReadOnlyList<LicenseFeature> Features();
        /// <summary>Checks the licence with the licence server.</summary>
        void Check();
        void Deactivate();
        void DeactivateOffline(string requestFilePath);
        void Release(bool offline);
    }

    /// <summary>The licence client of one product.</summary>
    public interface ILicenseManager
    {
        string ProductCode { get; }
        ILicense? CurrentLicense();
        ILicense ActivateLicense(LicenseID id);
        ILicense ActivateLicenseOffline(string licenseFilePath);
        string GetOfflineActivationFile(LicenseID id, string? requestFilePath);
    }

    /// <summary>Licence client whose server always refuses.</summary>
    public sealed class LicenseManager : ILicenseManager
    {
        public LicenseManager(string productCode)
        {
            ProductCode = string.IsNullOrWhiteSpace(productCode)
                ? throw new ArgumentException("A product code is required.", nameof(productCode))
                : productCode;
        }

        public string ProductCode { get; }

        public ILicense? CurrentLicense() => null;

        public ILicense ActivateLicense(LicenseID id) => throw Refused(id);

        public ILicense ActivateLicenseOffline(string licenseFilePath) => throw Refused(null);

        public string GetOfflineActivationFile(LicenseID id, string? requestFilePath) => throw Refused(id);

        private LicenseSpringException Refused(LicenseID? id) =>
            new($"The licence server refused the request for product '{ProductCode}'" + (id is null ? "." : $" and key '{id.Key}'."));
    }
}
