/*
 * Holds the session-wide static state the viewer reads: case id, user, portal, role flags,
 * branding and step-bar colours. OnStartup fills this state from command-line arguments. GetArgs
 * parses those arguments once into a case-insensitive dictionary, and Arg and Flag read values
 * from it under alias keys. Exceptions the dispatcher leaves unhandled go to ErrorClient, which
 * writes them to the log. UpdateStepBarColors can later overwrite some step colours from
 * application resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TorviLio;

namespace DalreMex
{
    /// <summary>
    /// The program's start.
    /// </summary>
    public partial class App : Application
    {
        public static GalronexLog logger = GalronexLog.Instance;
        public static ErrorClient _client = new ErrorClient();

        /// <summary>
        /// Stays -1 when no case argument parses as an integer.
        /// </summary>
        public static int Caseid { get; set; } = -1;
        public static string Portal { get; set; } = string.Empty;
        public static string UserId { get; set; } = string.Empty;
        public static string UserRole { get; set; }
        public static string SpecialtyRole { get; set; }
        public static string PatientName { get; set; }
        public static string ShowOnly { get; set; }
        public static string ApproveOnly { get; set; }
        public static bool OldUI { get; set; }
        public static bool ReadOnly { get; set; }
        public static bool IsGuest { get; set; }
        public static bool EvenAligners { get; set; }
        public static bool StopEditingStaging { get; set; }
        public static WorkType WorkType { get; set; }
        public static Role CurrentRole { get; set; }
        public static CaseInfo CaseInfo { get; set; } = new CaseInfo();
        public static GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();
        public static CustomUIModel CustomPortal { get; set; }
        public static List<Coordinate> Signature { get; set; }
        public static Color PrimaryColor { get; set; } = Color.FromRgb(0x00, 0x4F, 0x52);
        public static Color SecundaryColor { get; set; } = Color.FromRgb(0xE5, 0xF0, 0xF2);

        /// <summary>
        /// Colours of the aligner step bars, by step kind.
        /// </summary>
        public static Dictionary<string, Color> StepBarColors { get; } = new Dictionary<string, Color>
        {
            ["Standard"] = Color.FromRgb(0x00, 0x4F, 0x52),
            ["Lite"] = Color.FromRgb(0x7F, 0xB8, 0xBA),
            ["Hard"] = Color.FromRgb(0x00, 0x28, 0x29),
            ["Delay"] = Colors.LightGray,
            ["Passive"] = Colors.Gainsboro,
            ["Intrude"] = Colors.SteelBlue,
            ["Traslation"] = Colors.SeaGreen,
            ["Rotation"] = Colors.DarkOrange,
        };

        /// <summary>
        /// Filled by the first GetArgs call and returned unchanged on every later call.
        /// </summary>
        private static Dictionary<string, string> _args;

        /// <summary>
        /// The command line as key/value pairs: each argument is split into "key=value" parts at
        /// '&amp;' (a whole "a=1&amp;b=2" string or separate arguments); a bare word such as
        /// "exportaligners" is stored under its own name.
        /// </summary>
        public static Dictionary<string, string> GetArgs()
        {
            if (_args != null)
                return _args;
            // Keys are compared ignoring case, so "CaseId=5" and "caseid=5" set the same entry.
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
            {
                foreach (var part in arg.Split(new[] { '&', '?' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = part.IndexOf('=');
                    // A part without '=' becomes both key and value. This is what lets Flag accept
                    // a bare word such as "guest".
                    var key = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq)).Trim();
                    var value = eq < 0 ? key : Uri.UnescapeDataString(part.Substring(eq + 1)).Trim();
                    // a "scheme://" prefix (started from a link) is not a key
                    var scheme = key.IndexOf("://", StringComparison.Ordinal);
                    if (scheme >= 0)
                        key = key.Substring(scheme + 3).Trim('/');
                    // Empty keys, such as the one from "=5", are dropped. A repeated key keeps its
                    // last value.
                    if (key.Length > 0)
                        args[key] = value;
                }
            }
            return _args = args;
        }

        /// <summary>
        /// Tries the keys in the order given and returns the first with a non-empty value, or null.
        /// For example, Arg("caseid", "case") with only "case=7" present returns "7".
        /// </summary>
        private static string Arg(params string[] keys)
        {
            var args = GetArgs();
            foreach (var key in keys)
                if (args.TryGetValue(key, out var value) && value.Length > 0)
                    return value;
            return null;
        }

        private static bool Flag(params string[] keys)
        {
            var value = Arg(keys);
            // True for "true" in any case, for "1", or for a bare word equal to one of the keys.
            // Any other value, or no value at all, gives false.
            return value != null && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" || keys.Any(k => k.Equals(value, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Reads the case, user and portal the viewer was started for, before MainWindow (the
        /// StartupUri) is built from them.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Each exception the dispatcher reports is handed to ErrorClient, which only logs it.
            DispatcherUnhandledException += (s, args) => _client.Send(args.Exception);
            if (int.TryParse(Arg("caseid", "case", "id", "order"), out var caseid))
                Caseid = caseid;
            PatientName = Arg("patientname", "patient", "name");
            // Portal and UserId fall back to empty strings rather than null.
            Portal = Arg("portal") ?? string.Empty;
            UserId = Arg("userid", "user", "username") ?? string.Empty;
            UserRole = Arg("userrole", "role");
            SpecialtyRole = Arg("usertype", "specialtyrole");
            ShowOnly = Arg("showonly");
            ApproveOnly = Arg("approveonly");
            OldUI = Flag("oldui");
            ReadOnly = Flag("readonly");
            IsGuest = Flag("guest", "isguest");
            EvenAligners = Flag("evenaligners");
            // Parsed ignoring case, so "drts" gives Drts. Anything unparsable leaves WorkType at
            // its default, Aligners.
            if (Enum.TryParse(Arg("worktype") ?? "", true, out WorkType workType))
                WorkType = workType;
            // A missing role argument makes the current role "Doctor".
            CurrentRole = new Role { Name = UserRole ?? "Doctor" };
            // With no email argument, the user id is used as the email.
            GlobalSettings.Email = Arg("email") ?? UserId;
            CaseInfo.IsAutomatic = Flag("automatic", "isautomatic");
            CaseInfo.TreatmentPlanApprove = Flag("treatmentplanapprove");
            // CustomPortal stays null unless at least one branding argument is present. Each of
            // its members may still be null on its own.
            if (Arg("title", "titlebarlogo", "icon", "poweredbylogo") != null)
                CustomPortal = new CustomUIModel
                {
                    Title = Arg("title"),
                    TitleBarLogo = Arg("titlebarlogo"),
                    Icon = Arg("icon"),
                    PoweredByLogo = Arg("poweredbylogo"),
                };
            base.OnStartup(e);
        }

        /// <summary>
        /// Keeps the report of an error the viewer could not handle in the log folder.
        /// </summary>
        public class ErrorClient
        {
            /// <summary>
            /// Writes the exception to the shared logger under a fixed context label.
            /// </summary>
            public void Send(Exception ex) => logger.LogException("App => error report", ex);
        }

        /// <summary>
        /// Takes the step colours from the branding resources a portal's UI update has just set.
        /// </summary>
        public static void UpdateStepBarColors()
        {
            // A missing resource key or a non-Color value fails the `is Color` test, so that step
            // colour keeps its current value.
            var resources = Current?.Resources;
            if (resources?["GalronexSliderEndColor"] is Color end)
            {
                StepBarColors["Standard"] = end;
                // Hard is the end colour with each channel halved: end (200,100,50) gives
                // (100,50,25).
                StepBarColors["Hard"] = Color.FromRgb((byte)(end.R / 2), (byte)(end.G / 2), (byte)(end.B / 2));
            }
            if (resources?["GalronexSliderStartColor"] is Color start)
                StepBarColors["Lite"] = start;
        }
    }

    public enum WorkType
    {
        Aligners,
        Drts,
    }

    public class Role
    {
        public string Name { get; set; }
    }

    public class CaseInfo
    {
        public bool IsAutomatic { get; set; }
        public bool TreatmentPlanApprove { get; set; }
        public bool IsAligned { get; set; }
    }

    public class GlobalSettings
    {
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// A portal's branding: window title, title-bar logo, icon and "powered by" logo.
    /// </summary>
    public class CustomUIModel
    {
        public string Title { get; set; }
        public string TitleBarLogo { get; set; }
        public string Icon { get; set; }
        public string PoweredByLogo { get; set; }
    }

    /// <summary>
    /// One point of the doctor's signature stroke.
    /// </summary>
    [Serializable]
    public class Coordinate
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
