// Stands in for the licence types of the Tobii Pro SDK (Tobii.Research): the keys applied to an
// eye tracker and the ones it refused.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Tobii.Research
{
    public class LicenseKey
    {
        private readonly byte[] licenseKey;

        public LicenseKey(byte[] licenseKey)
        {
            this.licenseKey = licenseKey;
        }
    }

    public class LicenseCollection : ReadOnlyCollection<LicenseKey>
    {
        public LicenseCollection(IList<LicenseKey> licenseKeys)
            : base(licenseKeys)
        {
        }
    }

    public class FailedLicense
    {
        public FailedLicense(LicenseKey licenseKey, int validationResult)
        {
            LicenseKey = licenseKey;
            ValidationResult = validationResult;
        }

        public LicenseKey LicenseKey { get; }
        public int ValidationResult { get; }
    }

    public class FailedLicenseCollection : ReadOnlyCollection<FailedLicense>
    {
        public FailedLicenseCollection(IList<FailedLicense> failedLicenses)
            : base(failedLicenses)
        {
        }
    }
}
