/*
 * Turns portal and fixture names into enum values and builds the objects that drive an export for
 * one case. GetPortalExporter picks an exporter class by portal, then overlays settings from the
 * company configuration service. GetGalronexClientPortal builds a client portal from that same
 * configuration and fills in defaults and range limits. Both block on the async HTTP helpers with
 * Wait and log any failure instead of throwing, returning whatever was set before it. The helpers
 * themselves turn every error into an empty string.
 */
using GarroLix.Common;
using GarroLix.Tools;
using TorviLio;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace GarroTor.Portals
{
    public class PortalsTools
    {
        private static GalronexLog _logger = GalronexLog.Instance;

        /// <summary>
        /// Maps a trimmed, case-insensitive portal name to a PortalName; null maps to Galronex and
        /// any unknown name maps to PrintDefault.
        /// </summary>
        public static PortalName GetPortalFromString(string portal)
        {
            // Whitespace-only input trims to an empty string and so reaches default as
            // PrintDefault; only null gets the Galronex fallback.
            var p = portal?.Trim().ToLowerInvariant() ?? "brivira"; // Default

            switch (p)
            {
                case "drarafen":
                    return PortalName.DraraFen;

                case "zenmeria":
                    return PortalName.ZenmeRia;

                case "valritix":
                    return PortalName.Valritix;

                case "jalronor":
                    return PortalName.Candid;

                case "doc":
                    return PortalName.DOC;

                case "dalnerex":
                    return PortalName.Dalnerex;

                // Both names share the PridaLin exporter.
                case "pridalin":
                case "pribeno":
                    return PortalName.PridaLin;

                case "brivira":
                    return PortalName.Galronex;

                case "ixmerio":
                    return PortalName.Ixmerio;

                case "jalrenors":
                    return PortalName.JalreNors;

                case "weltera":
                    return PortalName.Weltera;

                default:
                    return PortalName.PrintDefault;
            }
        }

        /// <summary>
        /// Factory-like method, that returns the correct exporter to be used
        /// </summary>
        /// <param name="portal"></param>
        /// <returns></returns>
        public static PortalExporter GetPortalExporter(PortalName portal, CaseMetaData metaData, bool isPrintJob, string userId)
        {
            PortalExporter portalExporter;

            switch (portal)
            {
                // Galronex and ZenmeRia both get the Galronex exporter class.
                case PortalName.Galronex:
                    portalExporter = new GalronexExporter(metaData, isPrintJob);
                    break;

                case PortalName.DraraFen:
                    portalExporter = new DraraFenExporter(metaData, isPrintJob);
                    break;

                case PortalName.ZenmeRia:
                    portalExporter = new GalronexExporter(metaData, isPrintJob);
                    break;

                case PortalName.Candid:
                    portalExporter = new CandidExporter(metaData, isPrintJob);
                    break;

                case PortalName.DOC:
                    portalExporter = new DOCExporter(metaData, isPrintJob);
                    break;

                case PortalName.PrintDefault:
                    // PrintDefault and every portal without its own case get this exporter with
                    // false as the second argument, while Dalnerex passes true.
                    portalExporter = new DefaultExporter(metaData, false, isPrintJob);
                    break;

                case PortalName.Dalnerex:

                    portalExporter = new DefaultExporter(metaData, true, isPrintJob);
                    // This setting lasts only if the company config fails to load, because a
                    // loaded config overwrites ExportBaseTag below.
                    portalExporter.ExportBaseTag = false;
                    break;

                // The PridaLin constructor already sets ExportBaseTag to false, so this line
                // repeats that default.
                case PortalName.PridaLin:
                    portalExporter = new PridaLinExporter(metaData, isPrintJob);
                    portalExporter.ExportBaseTag = false;
                    break;

                case PortalName.Ixmerio:
                    portalExporter = new IxmerioExporter(metaData, isPrintJob);
                    break;

                case PortalName.Weltera:
                    portalExporter = new WelteraExporter(metaData, isPrintJob);
                    break;

                case PortalName.JalreNors:
                    portalExporter = new JalreNorExporter(metaData, isPrintJob);
                    break;

                default:
                    //Client doesn´t have a specific client. Then use the Default
                    portalExporter = new DefaultExporter(metaData, false, isPrintJob);
                    break;
            }

            // If loading or parsing fails partway, the exception is logged and the exporter keeps
            // its constructor settings plus whatever was copied before the failure.
            try
            {
                //Gets custom client configuration from galronexCore with company configuration
                var serviceAnswer = GetCompanyConfig(metaData.CaseNumber, userId);
                // Wait blocks until the request finishes; the helper catches its own errors, so a
                // failed request yields an empty Result rather than an exception.
                serviceAnswer.Wait();

                // An empty reply deserializes to null, and the check below then leaves the
                // constructor defaults untouched.
                var config = JsonConvert.DeserializeObject<CompanyExportConfig>(serviceAnswer.Result);
                if (config != null)
                {
                    // Each assignment replaces the exporter's own setting, even when the config
                    // holds a default such as false or 0.
                    portalExporter.Repair = config.PortalConfig.Repair;
                    portalExporter.ExportToothTag = config.PortalConfig.ExportToothTag;
                    portalExporter.ExportBaseTag = config.PortalConfig.ExportBaseTag;
                    portalExporter.ExportBar = config.PortalConfig.ExportBar;
                    portalExporter.CutLowerBaseThickness = config.PortalConfig.CutLowerBaseThickness;
                    portalExporter.CutUpperBaseThickness = config.PortalConfig.CutUpperBaseThickness;
                    portalExporter.FixtureLineOnePattern = config.PortalConfig.FixtureLineOne;
                    portalExporter.FixtureLineTwoPattern = config.PortalConfig.FixtureLineTwo;
                    portalExporter.FixtureAuxiliaryLinePattern = config.PortalConfig.FixtureAuxiliaryLine;
                    portalExporter.ExportRetainer = config.PortalConfig.ExportRetainer;
                    // A null reference number becomes an empty WelteraId.
                    portalExporter.WelteraId = config.Order.ReferenceNo ?? string.Empty;

                    // Portal is the value each exporter sets on itself, so JalreNorExporter matches
                    // here even though its base constructor receives Galronex.
                    if (portalExporter.Portal == PortalName.Alrovan || portalExporter.Portal == PortalName.JalreNors)
                    {
                        //Gets Alrovan specific configuration from galronexCore
                        var serviceAnswerAlrovan = GetAlrovanId(metaData.CaseNumber);
                        serviceAnswerAlrovan.Wait();

                        var alrovanId = JsonConvert.DeserializeObject<AlrovanServiceModelMessage>(serviceAnswerAlrovan.Result);
                        // A missing reply or a missing id leaves AlrovanId empty.
                        portalExporter.AlrovanId = alrovanId?.AlrovanId ?? string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                // Lookup failures end here, so a failed config never stops the exporter from being
                // returned.
                _logger.LogException("MessageProcessor => FindPortalExporter", e);
            }

            return portalExporter;
        }

        public static PortalFixture GetFixtureFromString(string fixtureName)
        {
            // Matching ignores case but not surrounding spaces, so " lac_fixture" becomes
            // DefaultFixture; a null name throws here, which is why the client-portal builder
            // passes "default_fixture" in its place.
            fixtureName = fixtureName.ToLowerInvariant();

            switch (fixtureName)
            {
                case "drarafen_fixture":
                    return PortalFixture.DraraFenFixture;
                case "weltera_fixture":
                    return PortalFixture.WelteraFixture;
                case "alrovan_fixture":
                    return PortalFixture.AlrovanFixture;
                case "lanrenor_fixture":
                    return PortalFixture.LanreNorFixture;
                case "renrelia_fixture":
                    return PortalFixture.CandidFixture;
                case "ralneno_fixture":
                    return PortalFixture.OrthoFixture;
                case "jalvolor_fixture":
                    return PortalFixture.JalvoLorFixture;
                case "lac_fixture":
                    return PortalFixture.LacFixture;
                // This name maps to ParaSolidFixture, not AlrovanFixture, so it does not trigger
                // the Alrovan id lookup in GetGalronexClientPortal.
                case "lac_fixture_alrovan":
                    return PortalFixture.ParaSolidFixture;
                case "default_fixture":
                default:
                    return PortalFixture.DefaultFixture;
            }
        }

        /// <summary>
        /// Builds a client portal for one case: the constructor receives only the portal, and the
        /// company config then supplies numbering, text, gum, cut, fixture and movement settings,
        /// with defaults for unset values.
        /// </summary>
        public static GalronexClientPortal GetGalronexClientPortal(PortalName portal, int caseNumber, string userId)
        {
            var clientPortalNew = new GalronexClientPortal(portal);

            try
            {
                //Gets custom client configuration from galronexCore with company configuration (Includes custom client configuration from garroTor)
                var serviceAnswer = GetCompanyConfig(caseNumber, userId);
                serviceAnswer.Wait();

                var config = JsonConvert.DeserializeObject<CompanyExportConfig>(serviceAnswer.Result);
                // With an empty reply, config is null and this line throws into the catch, so the
                // portal keeps only what its constructor set.
                clientPortalNew.RxNumerationType = config.PortalConfig.RxNumerationType;
                clientPortalNew.WelteraId = config.Order.ReferenceNo ?? string.Empty;
                clientPortalNew.TextSize = config.PortalConfig.TextSize;
                clientPortalNew.ExportTagTooth = config.PortalConfig.ExportToothTag;
                clientPortalNew.GumTagPatern = config.PortalConfig.GumTextPattern;
                // A gum text size outside 1.6 to 4.0, including 0, falls back to 1.6; for example
                // 5.0 becomes 1.6, not 4.0.
                clientPortalNew.GumTextSize = config.PortalConfig.gumTextSize >= 1.6 && config.PortalConfig.gumTextSize <= 4.0 ? config.PortalConfig.gumTextSize : 1.6;
                // "00" stands in when the order has no reference number, while WelteraId above
                // gets an empty string.
                clientPortalNew.OrderReferenceNumber = config.Order.ReferenceNo ?? "00";
                clientPortalNew.DoctorName = config.Patient.DoctorName;
                clientPortalNew.Overcompensation = config.PortalConfig.Overcompensation;
                //Gets custom client configuration from garroTor
                if (clientPortalNew.TextSize == 0) clientPortalNew.TextSize = 2.45;
                clientPortalNew.SpacingText = config.PortalConfig.Spacing;
                if (clientPortalNew.SpacingText == 0) clientPortalNew.SpacingText = 0.85;
                // A null fixture name is replaced so that GetFixtureFromString never receives null
                // from here.
                clientPortalNew.Fixture = GetFixtureFromString(config.PortalConfig.FixtureName ?? "default_fixture");
                clientPortalNew.CutLowerBaseThickness = config.PortalConfig.CutLowerBaseThickness;
                clientPortalNew.CutUpperBaseThickness = config.PortalConfig.CutUpperBaseThickness;

                // Besides these portals, an Alrovan fixture from the config also triggers the
                // Alrovan id lookup.
                if (portal == PortalName.Alrovan || portal == PortalName.JalreNors ||
                    clientPortalNew.Fixture == PortalFixture.AlrovanFixture)
                {
                    //Gets Alrovan specific configuration from galronexCore
                    var serviceAnswer2 = GetAlrovanId(caseNumber);
                    serviceAnswer2.Wait();

                    var alrovanId = JsonConvert.DeserializeObject<AlrovanServiceModelMessage>(serviceAnswer2.Result);
                    clientPortalNew.AlrovanId = alrovanId?.AlrovanId ?? string.Empty;
                }

                // These two flags can only be switched on here, so a missing SmileStudioConfig
                // leaves their constructor values in place.
                if (config.SmileStudioConfig != null && config.SmileStudioConfig.MouseButtonsInverted)
                    clientPortalNew.MouseButtonsInverted = true;

                if (config.SmileStudioConfig != null && config.SmileStudioConfig.PreTreatmentDisplay)
                    clientPortalNew.PreTreatmentDisplay = true;

                clientPortalNew.MovementThresholds = config.Thresholds;
                clientPortalNew.MovementSpeeds = config.MoveSpeed;

                // Any non-null MoveSpeed turns on splitting by movement, while the thresholds are
                // copied whether or not they are null.
                if (config.MoveSpeed != null)
                {
                    clientPortalNew.SplitByMovement = true;
                }

                clientPortalNew.PortalId = config.PortalConfig.PortalId;
            }
            catch (Exception e)
            {
                _logger.LogException("MessageProcessor => FindPortalExporter", e);
            }

            return clientPortalNew;
        }

        /// <summary>
        /// Sends a POST with no body to the client's base address plus GetCompanyConfiguration,
        /// with the order public id and user id as query values, and returns the raw JSON text. Any
        /// failure is logged and becomes an empty string, so callers never see an exception from
        /// here.
        /// </summary>
        private static async Task<string> GetCompanyConfig(int caseNumber, string userId)
        {
            try
            {
                // An exception while converting the case number to the order's public id also ends
                // in the empty-string result.
                var orderPublicId = Utils.GetOrderPublicId(caseNumber);
                using (var httpClient = new PortalCoreHttpClient())
                {
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    // The path is appended with no separator of its own, so the base address has
                    // to end in a slash already.
                    var portalApiUri = httpClient.BaseAddress.ToString();
                    portalApiUri = $"{portalApiUri}api/public/GetCompanyConfiguration?orderPublicId={orderPublicId}&userId={userId}";
                    // ConfigureAwait(false) keeps the continuation off the captured context, so
                    // the callers' blocking Wait cannot deadlock on a single-threaded
                    // synchronization context.
                    var response = await httpClient.PostAsync(new Uri(portalApiUri), null).ConfigureAwait(false);
                    // A non-success status throws here and is caught below, so the caller receives
                    // an empty string.
                    response.EnsureSuccessStatusCode();
                    var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    _logger.Log($"MessageProcessor => GetCompanyConfig response ({result})", LoggingLevel.DEBUG);

                    return result;
                }
            }
            catch (Exception e)
            {
                _logger.LogException("MessageProcessor => GetCompanyConfig", e);
            }

            return string.Empty;
        }

        /// <summary>
        /// Unlike GetCompanyConfig, this uses the portal's own host rather than the client's base
        /// address; the program's configuration may point it elsewhere.
        /// </summary>
        private static async Task<string> GetAlrovanId(int caseNumber)
        {
            try
            {
                var orderPublicId = Utils.GetOrderPublicId(caseNumber);
                using (var httpClient = new PortalCoreHttpClient())
                {
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    var _portalApiUri = ConfigurationManager.AppSettings["PortalBaseAddress"] ?? "https://portal.example/";
                    var portalApiUri = $"{_portalApiUri}api/public/GetAlrovanOrderData?orderPublicId={orderPublicId}";
                    // Unlike GetCompanyConfig, this is a GET request and sends no user id.
                    var response = await httpClient.GetAsync(new Uri(portalApiUri)).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    _logger.Log($"MessageProcessor => GetCompanyConfig response ({result})", LoggingLevel.DEBUG);

                    return result;
                }
            }
            catch (Exception e)
            {
                _logger.LogException("MessageProcessor => GetCompanyConfig", e);
            }

            return string.Empty;
        }
    }
    /// <summary>
    /// Passes Galronex to the base constructor, then sets Portal to JalreNors, so Portal reports
    /// JalreNors.
    /// </summary>
    public class JalreNorExporter : PortalExporter
    {
        /// <summary>
        /// Sets tooth tags on, the base tag and vertical support off, and both cut thicknesses to
        /// 7; a loaded company config later overwrites all of these except VerticalSupport.
        /// </summary>
        public JalreNorExporter(CaseMetaData info, bool isPrintJob)
            : base(info, isPrintJob, PortalName.Galronex)
        {
            ExportToothTag = true;
            ExportBaseTag = false;
            VerticalSupport = false;
            Portal = PortalName.JalreNors;
            CutUpperBaseThickness = 7;
            CutLowerBaseThickness = 7;
        }
    }


}
