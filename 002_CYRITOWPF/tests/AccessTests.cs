/*
 * Tests the access rules: which capabilities each AccessMode allows, which parameters Lite can see
 * and edit under the approved profiles, how access codes are checked, and what entering Lite mode
 * announces and refuses. AccessPolicy and Authenticate keep static state. For that reason the
 * class is in the UserDataStore collection, which xUnit does not run in parallel with the other
 * classes in that collection.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using NORNEZO.Authorization;
using NORNEZO.Class;
using NORNEZO.Interface;
using NORNEZO.Properties;
using Xunit;
using static NORNEZO.Class.Static;

namespace CYRITO.Tests;

[Collection("UserDataStore")]
public class AccessTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the instance after every test, so profiles configured by one test do not
    /// reach the next.
    /// </summary>
    public void Dispose() => AccessPolicy.ClearParameterAccessProfiles();

    [Fact]
    public void LiteAllowsOnlyItsSevenCapabilitiesAndFullAllowsAll()
    {
        var all = Enum.GetValues<AppCapability>();

        // Full allows all 19 capabilities and Lite exactly 7; adding a capability changes these
        // counts.
        Assert.Equal(19, all.Length);
        Assert.All(all, capability => Assert.True(AccessPolicy.Allows(AccessMode.Full, capability)));
        Assert.Equal(7, all.Count(capability => AccessPolicy.Allows(AccessMode.Lite, capability)));
        Assert.False(AccessPolicy.Allows(AccessMode.Lite, AppCapability.ConfigureApplication));
    }

    [Fact]
    public void WithTheApprovedProfilesLiteSeesOnlyUserParametersOfProfiledDevices()
    {
        // The profiles are static and stay in force until Dispose clears them.
        AccessPolicy.ConfigureParameterAccessProfiles(ApprovedParameterAccessProfiles.All);

        Assert.True(AccessPolicy.IsParameterVisible(AccessMode.Lite, EDeviceType.MST, "LC"));
        Assert.False(AccessPolicy.IsParameterVisible(AccessMode.Lite, EDeviceType.MST, "A1"));
        Assert.True(AccessPolicy.IsParameterVisible(AccessMode.Full, EDeviceType.MST, "A1"));
        // MRT_6 keeps A1 visible in Lite, yet NastawEditable below still refuses MRT_6 settings
        // there.
        Assert.True(AccessPolicy.IsParameterVisible(AccessMode.Lite, EDeviceType.MRT_6, "A1"));
        Assert.Equal(ParameterCategory.Defrost, AccessPolicy.GetParameterCategory(EDeviceType.MSTX, "Et"));
        Authenticate.EnterLiteMode();
        Assert.True(JSONConverter.NastawEditable(new JSONConverter.NastawConf { deviceType = EDeviceType.MSTX }));
        Assert.False(JSONConverter.NastawEditable(new JSONConverter.NastawConf { deviceType = EDeviceType.MRT_6 }));
    }

    [Fact]
    public void TheShippedCodeConfigurationUnlocksNothing()
    {
        // With the shipped configuration, even a plausible code gives ConfigurationUnavailable and
        // not InvalidCode.
        Assert.Equal(AccessCodeVerificationStatus.ConfigurationUnavailable, AccessCodeVerifier.VerifyWithStatus("1234"));
        Assert.False(AccessCodeVerifier.Verify("1234"));
    }

    [Fact]
    public void AConfiguredSaltAndHashAcceptOnlyTheirCode()
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // PBKDF2 with SHA-256, 10000 iterations and 32 bytes over a fresh random salt; a code that
        // is one character short must give InvalidCode.
        string hash = Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2("test-code", salt, 10000, HashAlgorithmName.SHA256, 32));
        string saltBase64 = Convert.ToBase64String(salt);

        Assert.Equal(AccessCodeVerificationStatus.Success, AccessCodeVerifier.Verify("test-code", saltBase64, hash, 10000));
        Assert.Equal(AccessCodeVerificationStatus.InvalidCode, AccessCodeVerifier.Verify("test-cod", saltBase64, hash, 10000));
    }

    [Fact]
    public void LiteModeIsAnnouncedAndRefusesFullCapabilitiesWithoutPrompt()
    {
        var announced = new List<string?>();
        EventHandler<PropertyChangedEventArgs> record = (_, e) => announced.Add(e.PropertyName);
        Authenticate.AUTH_TYPE? type = null;
        Action<Authenticate.AUTH_TYPE> recordType = t => type = t;
        StaticPropertyChanged += record;
        Authenticate.UTypeChanged += recordType;
        // The handlers are removed in finally, so they do not outlive the test even if
        // EnterLiteMode throws.
        try
        {
            Authenticate.EnterLiteMode();
        }
        finally
        {
            StaticPropertyChanged -= record;
            Authenticate.UTypeChanged -= recordType;
        }

        Assert.Equal(Authenticate.AUTH_TYPE.USER, type);
        Assert.Contains(nameof(CurrentAccessMode), announced);
        Assert.Contains(nameof(IsLoggedAdmin), announced);
        Assert.False(IsFullMode);
        // With false as the second argument, a capability Lite lacks gives a plain false result.
        Assert.True(Authenticate.EnsureCapability(AppCapability.ReadParameters, false));
        Assert.False(Authenticate.EnsureCapability(AppCapability.ManageParameterSets, false));
    }

    [Fact]
    public void ASettingThatNeedsFullModeIsRefusedInLite()
    {
        Authenticate.EnterLiteMode();
        bool before = Settings.Default.ShouldAutoScanCOM;

        // The refused update has to throw before it changes the setting, and the next line checks
        // that the setting is unchanged.
        Assert.Throws<UnauthorizedAccessException>(() => PropertiesInterface.UpdateShouldAutoScanCOM(!before));
        Assert.Equal(before, Settings.Default.ShouldAutoScanCOM);
    }
}
