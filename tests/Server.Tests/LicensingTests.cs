using Autofac;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;
using Xunit;

namespace Server.Tests;

public class LicensingTests
{
    private readonly IContainer _container = TestContainer.Build();

    private string StoredClientSettings() =>
        _container.Resolve<GlobalAppSettings>().GetSnapshotForGlobalScope().GetClientSettings().Global;

    private async Task StoreLicenseAsync(string license)
    {
        using var updater = await _container.Resolve<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
        updater.SetClientSettings(new ClientSettingsDto { Global = $"{{\"Other\":1,\"Licensing\":{{\"License\":\"{license}\"}}}}" });
        await updater.CommitAsync(default);
    }

    [Fact]
    public async Task A_usual_licence_is_refused_and_the_settings_stay_unchanged()
    {
        await StoreLicenseAsync("emptyHacked");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _container.Resolve<LicenseSettingsUpdater>().ApplyLicenseAsync(LicenseSpec.CreateLicensed("Someone", "KEY-1")));

        Assert.Equal("{\"Other\":1,\"Licensing\":{\"License\":\"emptyHacked\"}}", StoredClientSettings());
    }

    [Fact]
    public async Task The_unlicensed_marker_is_stored_beside_other_entries_and_resolves_as_unlicensed()
    {
        await StoreLicenseAsync("Someone:KEY-1");

        await _container.Resolve<LicenseSettingsUpdater>().ApplyLicenseAsync(LicenseSpec.Empty);

        Assert.Equal("{\"Other\":1,\"Licensing\":{\"License\":\"emptyHacked\"}}", StoredClientSettings());
        Assert.Same(LicenseInfo.Unlicensed, _container.Resolve<LicenseService>().Resolve());
    }

    [Fact]
    public async Task A_stored_usual_licence_resolves_to_null_and_a_missing_one_too()
    {
        Assert.Null(_container.Resolve<LicenseService>().Resolve());

        await StoreLicenseAsync("Someone:KEY-1");

        Assert.Null(_container.Resolve<LicenseService>().Resolve());
    }

    [Fact]
    public async Task A_stored_key_not_in_the_stored_form_throws()
    {
        await StoreLicenseAsync("no-colon");

        Assert.Throws<InvalidOperationException>(() => _container.Resolve<LicenseService>().Resolve());
    }

    [Fact]
    public void The_status_service_refuses_a_key()
    {
        Assert.Null(_container.Resolve<ILicenseInfoSource>().GetLicenseInfo("Someone", "ABCDEFGHJK"));
    }

    [Fact]
    public void The_key_provider_writes_reads_and_deletes_a_licence_file()
    {
        var provider = _container.Resolve<LicenseKeyProvider>();
        var path = Path.Combine(LicenseFileHelper.GetLicenseDirectory(null, null), "test.lic");

        provider.SaveLicense("test.lic", new LicenseRecord("KEY-1", "data"));
        Assert.Equal("KEY-1", File.ReadLines(path).First());

        Assert.Null(provider.GetLicense("test.lic"));

        provider.DeleteLicenseFile("test.lic");
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void No_licence_key_is_made()
    {
        var provider = _container.Resolve<LicenseKeyProvider>();
        var state = new LicenseCryptoState();
        state.Load("crypto data");

        Assert.Throws<InvalidOperationException>(() => provider.CreateLicenseKey(state, "Someone", 5));
        Assert.Null(provider.ActivateLicense("crypto data", "ABCDEFGHJK"));
    }

    [Theory]
    [InlineData(false, null, null, "emptyHacked")]
    [InlineData(true, " Someone ", " KEY ", "Someone:KEY")]
    [InlineData(true, "Someone", "  ", "")]
    [InlineData(true, null, "KEY", "")]
    public void BuildKey_gives_the_stored_form(bool usual, string name, string value, string key)
    {
        Assert.Equal(key, new LicenseSpec(usual ? LicenseType.UsualLicense : LicenseType.None, name, value).BuildKey());
    }

    [Fact]
    public void Parse_reads_the_stored_form_back()
    {
        Assert.Null(LicenseSpec.Parse(" "));
        Assert.Equal(LicenseSpec.Empty, LicenseSpec.Parse("emptyHacked"));
        Assert.Equal(LicenseSpec.CreateLicensed("a", "b"), LicenseSpec.Parse("a:b:c"));
        Assert.Throws<IndexOutOfRangeException>(() => LicenseSpec.Parse("a"));
    }

    [Fact]
    public void The_key_hash_is_the_base64_of_its_md5()
    {
        Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", LicenseKeyHashGenerator.GenerateHash("abc"));
    }
}
