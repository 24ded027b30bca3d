// Stand-in for the maker's licence component and its licence server: it always refuses.
// No serial number, store, date, setting or subclass makes it report a valid licence.
using Nop.Core;

namespace MelveVo.Plugin.Misc.Gorgias;

/// <summary>
/// Licence service of the plugin (stand-in): the licence is always reported as an expired trial
/// </summary>
public sealed class TestDataPlugin(IStoreContext storeContext)
{
    private const string REFUSAL = "The licence of the Gorgias plugin could not be confirmed: the trial period has expired. Please contact the plugin's vendor for a licence.";

    private readonly List<string> _errors = new();

    public Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.TrialExpired);

    public Task<string> GetMessageAboutLicenceAsync() => Task.FromResult(REFUSAL);

    public Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Clear();
        _errors.Add(REFUSAL);

        return Task.FromResult(false);
    }

    public bool HasErrors() => _errors.Count > 0;

    public IList<string> GetErrors() => _errors;

    public Task RefreshRegisterAsync() => Task.CompletedTask;

    public async Task<string> GetStoreUrlAsync() => (await storeContext.GetCurrentStoreAsync())?.Url ?? string.Empty;

    public string GetTrialPeriodEnd() => string.Empty;
}
