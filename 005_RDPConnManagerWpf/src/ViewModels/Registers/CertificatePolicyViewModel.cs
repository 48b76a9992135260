/*
 * Edits the certificate admission policy as text and checkbox fields, turns them back into a
 * CertificatePolicy and saves it through the registry API. The constructor renders the incoming
 * policy into these fields. Build parses them back with fallbacks. Save sends the built policy,
 * stores the API's reply in Result and closes with true, or shows the error and stays open.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Registers;

namespace RDPConnManager.Wpf.ViewModels.Registers;

/// <summary>The org-wide certificate admission policy.</summary>
public sealed class CertificatePolicyViewModel : WindowViewModel
{
    private readonly IRegistryApi _api;
    private string _minRsa;
    private string _maxDays;
    private string _renewal;
    private bool _p256;
    private bool _p384;
    private bool _p521;
    private bool _sha1;
    private string _error = "";

    public IReadOnlyList<string> RsaOptions { get; } = new[] { "2048", "3072", "4096" };

    public CertificatePolicyViewModel(IRegistryApi api, CertificatePolicy policy)
    {
        _api = api;
        _minRsa = policy.MinRsaBits.ToString(CultureInfo.InvariantCulture);
        // A MaxValidityDays of zero or less shows as an empty box, and Build maps an empty box
        // back to 0.
        _maxDays = policy.MaxValidityDays > 0 ? policy.MaxValidityDays.ToString(CultureInfo.InvariantCulture) : "";
        _renewal = policy.RenewalDays.ToString(CultureInfo.InvariantCulture);
        // Only these three curve names map to checkboxes; any other curve in the incoming policy
        // has no field and is left out when Build rebuilds the list.
        _p256 = policy.AllowedCurves.Contains("P-256");
        _p384 = policy.AllowedCurves.Contains("P-384");
        _p521 = policy.AllowedCurves.Contains("P-521");
        _sha1 = policy.ForbidSha1;
        SaveCommand = new RelayCommand(Save);
    }

    // Strings on purpose: a bound TextBox must not detonate the whole form on
    // "28bb8"; anything unparseable falls back to the default at build time.
    public string MinRsaBits
    {
        get => _minRsa;
        set => Set(ref _minRsa, value ?? "");
    }

    public string MaxValidityDays
    {
        get => _maxDays;
        set => Set(ref _maxDays, value ?? "");
    }

    public string RenewalDays
    {
        get => _renewal;
        set => Set(ref _renewal, value ?? "");
    }

    public bool P256
    {
        get => _p256;
        set => Set(ref _p256, value);
    }

    public bool P384
    {
        get => _p384;
        set => Set(ref _p384, value);
    }

    public bool P521
    {
        get => _p521;
        set => Set(ref _p521, value);
    }

    public bool ForbidSha1
    {
        get => _sha1;
        set => Set(ref _sha1, value);
    }

    public string Error
    {
        get => _error;
        private set => Set(ref _error, value);
    }

    public CertificatePolicy? Result { get; private set; }

    public System.Windows.Input.ICommand SaveCommand { get; }

    public CertificatePolicy Build()
    {
        // Parses with the current culture, while the constructor formats with the invariant one;
        // text that does not parse yields the fallback, for example "abc" in RenewalDays gives 30.
        static int Parse(string text, int fallback)
            => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var n) ? n : fallback;

        // Curves are rebuilt from the checkboxes in the fixed order P-256, P-384, P-521; with none
        // checked the list is empty.
        var curves = new List<string>();
        if (_p256) curves.Add("P-256");
        if (_p384) curves.Add("P-384");
        if (_p521) curves.Add("P-521");

        // Whitespace-only MaxValidityDays becomes 0, the same value an unparsable entry gets.
        return new CertificatePolicy
        {
            MinRsaBits = Parse(_minRsa, 2048),
            AllowedCurves = curves,
            ForbidSha1 = _sha1,
            MaxValidityDays = string.IsNullOrWhiteSpace(_maxDays) ? 0 : Parse(_maxDays, 0),
            RenewalDays = Parse(_renewal, 30),
        };
    }

    public void Save()
    {
        try
        {
            // Result holds the policy returned by the API, not the locally built one.
            Result = _api.SaveCertificatePolicy(Build());
            RequestClose(true);
        }
        catch (System.Exception ex) when (RegistryText.IsExpected(ex))
        {
            // Only exceptions accepted by RegistryText.IsExpected are shown here; the window stays
            // open so the fields can be corrected.
            Error = ex.Message;
        }
    }
}
