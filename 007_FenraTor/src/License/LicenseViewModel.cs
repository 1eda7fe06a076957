/*
 * Backs the license entry window. Typed text is normalized into the hyphenated key format and
 * written straight into the shared LicenseKey, so validation always sees the latest input. Each
 * edit re-queries the OK command's CanExecute, which runs the validator, records the result in
 * _isValid and raises ValidationMessage, whose text depends on that flag. OK saves the key file
 * and exits; Cancel exits.
 */
using System.Linq;
using System.Resources;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using FenraTor.Resources.I18N;
using SKM.V3.Methods;
using Xceed.Wpf.Toolkit;

namespace FenraTor.License
{
    public class LicenseViewModel : BindableBase
    {
        private readonly LicenseValidatorHelper _licenseValidator;
        private string? _feedBack;
        private bool _isValid;
        private string _license;
        private readonly ResourceManager _rm = new ResourceManager(typeof(Strings));

        public LicenseViewModel(LicenseValidatorHelper licenseValidator)
        {
            _licenseValidator = licenseValidator;
            _license = _licenseValidator.License.Key ?? "";

            OkCommand = new DelegateCommand(SaveLicense, IsValidLicense);
            CancelCommand = new DelegateCommand(Cancel);
        }

        public DelegateCommand OkCommand { get; set; }
        public DelegateCommand CancelCommand { get; set; }

        public string? FeedBack
        {
            get => _feedBack;
            set => SetProperty(ref _feedBack, value);
        }

        public string License
        {
            get => _license;
            set
            {
                // A hyphen is inserted at positions 5, 11 and 17 only while there are fewer
                // hyphens than that group's number. For example, pasting "abcde12345fghij67890"
                // yields "ABCDE-12345-FGHIJ-67890", while hyphens the user typed elsewhere
                // suppress insertion.
                var license = value?.ToUpper();

                if (license.Length > 5 && license[5] != '-')
                {
                    if (license.Count(x => x == '-') < 1)
                    {
                        license = license.Insert(5, "-");
                    }
                }

                if (license.Length > 11 && license[11] != '-')
                {
                    if (license.Count(x => x == '-') < 2)
                    {
                        license = license.Insert(11, "-");
                    }
                }

                if (license.Length > 17 && license[17] != '-')
                {
                    if (license.Count(x => x == '-') < 3)
                    {
                        license = license.Insert(17, "-");
                    }
                }

                SetProperty(ref _license, license);
                _licenseValidator.License.Key = _license;
                // Re-runs IsValidLicense, which is what refreshes _isValid and the validation
                // text.
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public string ValidationMessage
        {
            get
            {
                // Text that does not yet match the key pattern shows nothing until it reaches the
                // full 23 characters, so partial input is not flagged as malformed.
                if (!LicenseValidatorHelper.KeyRegex.IsMatch(_license.Trim()))
                {
                    return _license.Length >= 23 ? _rm.GetString("BadLicenseFormatMessage") : string.Empty;
                }

                var license = _licenseValidator.License;
                // Without feature 1 the message stays empty. With it, expiry is reported first,
                // then the _isValid result from the last CanExecute check.
                if (license.HasFeature(1).IsValid())
                {
                    if (!license.HasFeature(1).HasNotExpired().IsValid())
                    {
                        return string.Format(_rm.GetString("ExpiredLicenseMessage"), license.Expires);
                    }

                    if (_isValid)
                    {
                        return string.Format(_rm.GetString("ValidLicenseMessage"), license.Customer?.Name,
                            license.Expires);
                    }

                    return _rm.GetString("InvalidLicenseMessage");
                }

                return string.Empty;
            }
        }

        private bool IsValidLicense()
        {
            // Only a key that is 23 characters after trimming reaches the validator, which may
            // contact the server; anything else counts as invalid.
            if (License != null && License.Trim().Length == 23)
            {
                _isValid = _licenseValidator.IsValid();
            }
            else
            {
                _isValid = false;
            }

            RaisePropertyChanged(nameof(ValidationMessage));
            return _isValid;
        }

        private void Cancel()
        {
            Application.Current.Shutdown();
        }

        private void SaveLicense()
        {
            // The License setter already copied the key into the shared LicenseKey, so saving here
            // persists what the user entered.
            _licenseValidator.SaveToFile();
            Xceed.Wpf.Toolkit.MessageBox.Show(_rm.GetString("SavedLicenseMessageBoxContent"), _rm.GetString("SavedLicenseMessageBoxTitle"), MessageBoxButton.OK);
            Application.Current.Shutdown();
        }
    }
}
