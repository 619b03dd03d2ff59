using System.Collections.Generic;
using System.Linq;
using DalreMex.Tools;
using GarroLix.Tools;

namespace DalreMex
{
    /// <summary>Members the window's pieces read of the view model (approval, curves, case type).</summary>
    public partial class MainViewModel
    {
        /// <summary>The name the doctor sees for the case: the patient's name, or the case id without one.</summary>
        public string CaseName => string.IsNullOrWhiteSpace(mainWindow.PatientName) ? mainWindow.caseid.ToString() : mainWindow.PatientName;

        /// <summary>
        /// The order service's proxy for approvals (OrderDto.ApproveOrder), kept encrypted. The cipher text is hidden
        /// from this source, so a placeholder stands in it, which StringCipher refuses.
        /// </summary>
        public string ProxyServerEncrypted => "<PROXY_SERVER_ENCRYPTED>";

        /// <summary>The portal host whose API finalizes an approved order.</summary>
        public string PortalHost => Properties.Settings.Default.ApiBaseAddress;

        /// <summary>The vault session's tokens; no sign-in service is rebuilt, so nothing sets them.</summary>
        public string ApiAuth { get; set; }
        public string ApiRefresh { get; set; }

        /// <summary>The corners of each arch's wire plane, in the case's space.</summary>
        public IEnumerable<PlanePoint> UpperPlanePoints => WirePlanePoints(GarroLix.Tools.Arches.Upper);
        public IEnumerable<PlanePoint> LowerPlanePoints => WirePlanePoints(GarroLix.Tools.Arches.Lower);

        private IEnumerable<PlanePoint> WirePlanePoints(GarroLix.Tools.Arches arch)
        {
            foreach (var plane in AllVisuals.OfType<Modeling.WireGalronexVisual3D>().Where(w => w.ParentTheModel.Arch == arch && w.Plane != null).Select(w => w.Plane))
            {
                var box = plane.Content.Bounds;
                foreach (var x in new[] { box.X, box.X + box.SizeX })
                    foreach (var z in new[] { box.Z, box.Z + box.SizeZ })
                        yield return new PlanePoint { Position = plane.Transform.Transform(new System.Windows.Media.Media3D.Point3D(x, box.Y + box.SizeY / 2, z)) };
            }
        }

        /// <summary>Finalizes an approved order on the portal.</summary>
        public ExportControl exportControl { get; } = new ExportControl();

        /// <summary>Set when the doctor's approval closed the case.</summary>
        public bool GalronexDoctorClosedTheCase { get; set; }

        /// <summary>Whether the arch curves follow the teeth as they move; suspended while both curves are rebuilt.</summary>
        public bool AutomaticCurveUpdate { get; set; } = true;

        /// <summary>The arch the viewer shows alone: lower when only the lower arch is visible, otherwise upper.</summary>
        public ViewerType ViewerType => UpperOpacity <= 0 && LowerOpacity > 0 ? ViewerType.Lower : ViewerType.Upper;

        /// <summary>The 3Shape import's pre-treatment upper and lower meshes (TAXUD.stl, TAXLD.stl in the case folder).</summary>
        public string LoadedStl1 { get; set; }
        public string LoadedStl2 { get; set; }

        /// <summary>The 3Shape import's stage meshes, upper (setups1) and lower (setups2), one per stage in stage order.</summary>
        public List<string> setups1 { get; set; } = new List<string>();
        public List<string> setups2 { get; set; } = new List<string>();

        /// <summary>Where approved revisions are kept locally (a folder per case and revision number, with the signature).</summary>
        public SaveInfo saveInfo { get; } = new SaveInfo { SaveRevPath = System.IO.Path.Combine(Tools.Tools.PathTemp, "Revisions") };

        /// <summary>The aligners handed out for each arch: the arch's stages in order (stage keys are aligner numbers times 100).</summary>
        public Appointment UpperAppointment => new Appointment { Aligners = UpperAligners?.Keys.OrderBy(k => k).Select(k => k / 100).ToList() ?? new List<int>() };
        public Appointment LowerAppointment => new Appointment { Aligners = LowerAligners?.Keys.OrderBy(k => k).Select(k => k / 100).ToList() ?? new List<int>() };

        /// <summary>Which arches the case has: one arch alone, or None for both (both curves are rebuilt).</summary>
        public CaseType SelectedCaseType
        {
            get
            {
                var arches = FileList?.Models.Select(p => p.Arch).Where(a => a == Arches.Upper || a == Arches.Lower).Distinct().ToList();
                if (arches == null || arches.Count != 1)
                    return CaseType.None;
                return arches[0] == Arches.Upper ? CaseType.Upper : CaseType.Lower;
            }
        }
    }

    public class SaveInfo
    {
        public string SaveRevPath { get; set; }
    }

    public class Appointment
    {
        public List<int> Aligners { get; set; }
    }

    public class PlanePoint
    {
        public System.Windows.Media.Media3D.Point3D Position { get; set; }
    }

    /// <summary>
    /// Tells the portal that the doctor's decision on an order is final, through its order-status
    /// call ("Approved" or "Revision").
    /// </summary>
    public class ExportControl
    {
        public async System.Threading.Tasks.Task<bool> FinalizeAsync(string apiUrl, string order, string username, string password, string comment, bool approved, string email)
        {
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    var uri = $"{apiUrl}Verify/ChangeOrderStatus?id={order}&status={(approved ? "Approved" : "Revision")}";
                    var response = await client.GetAsync(new System.Uri(uri));
                    response.EnsureSuccessStatusCode();
                    return true;
                }
            }
            catch (System.Exception e)
            {
                TorviLio.GalronexLog.Instance.LogException("ExportControl => FinalizeAsync", e);
                return false;
            }
        }
    }
}
