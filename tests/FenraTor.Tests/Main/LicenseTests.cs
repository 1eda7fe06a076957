/*
 * Checks the licence helper and its view model under the redirected roaming folder. A missing or
 * forged licence never validates, and a forged file is not removed. Typed keys are upper-cased and
 * dashed into the helper's shared key. Only complete but badly formed keys show the format
 * message, and OK stays disabled in every case shown.
 */
using FenraTor.License;
using Strings = FenraTor.Resources.I18N.Strings;

namespace FenraTor.Tests.Main;

[Collection(nameof(TempAppData))]
public class LicenseTests
{
    /// <summary>
    /// The helper has no public constructor, so the tests create it through reflection.
    /// </summary>
    private static LicenseValidatorHelper NewHelper() =>
        (LicenseValidatorHelper)Activator.CreateInstance(typeof(LicenseValidatorHelper), nonPublic: true);

    [Theory]
    [InlineData(null)]
    [InlineData("ABCDE-12345-FGHIJ-67890")]
    public void IsValid_WithoutOrWithForgedLicenceFile_IsFalse(string forgedKey)
    {
        TempAppData.AssertRedirected();
        var path = LicenseValidatorHelper.LicensePath;
        // Confirms that the licence path lies under the temp folder before anything is written or
        // deleted there.
        Assert.StartsWith(TempAppData.Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (forgedKey == null) File.Delete(path);
        else File.WriteAllText(path, forgedKey);

        var helper = NewHelper();

        // The helper takes the file's text as the key, or null when there is no file.
        Assert.Equal(forgedKey, helper.License.Key);
        Assert.False(helper.IsValid());
        Assert.False(helper.IsValid(saveToLicFile: true));
        // Validating with saveToLicFile keeps an existing forged file and creates none when it was
        // missing.
        Assert.Equal(forgedKey != null, File.Exists(path));
        File.Delete(path);
    }

    [Theory]
    [InlineData("abcde12345fghij67890", "ABCDE-12345-FGHIJ-67890")]
    [InlineData("ABCDE-12345-FGHIJ-67890", "ABCDE-12345-FGHIJ-67890")]
    [InlineData("abcde1", "ABCDE-1")]
    public void LicenseViewModel_UpperCasesAndInsertsDashes_IntoTheSharedKey(string typed, string shown)
    {
        var helper = NewHelper();
        var model = new LicenseViewModel(helper) { License = typed };

        Assert.Equal(shown, model.License);
        Assert.Equal(shown, helper.License.Key);
    }

    [Theory]
    [InlineData("ABCDE-1", false)]
    [InlineData("ABCDE-12345-FGHIJ-6789!", true)]
    [InlineData("ABCDE-12345-FGHIJ-67890X", true)]
    public void LicenseViewModel_FlagsOnlyCompleteBadlyFormedKeys(string typed, bool flagged)
    {
        var model = new LicenseViewModel(NewHelper()) { License = typed };

        Assert.Equal(flagged ? Strings.BadLicenseFormatMessage : string.Empty, model.ValidationMessage);
        Assert.False(model.OkCommand.CanExecute());
    }

    [Fact]
    public void LicenseViewModel_WellFormedUnlicensedKey_CannotBeSaved()
    {
        // A well-formed key still leaves OK disabled when it is not a valid licence.
        var model = new LicenseViewModel(NewHelper()) { License = "ABCDE12345FGHIJ67890" };

        Assert.False(model.OkCommand.CanExecute());
    }
}
