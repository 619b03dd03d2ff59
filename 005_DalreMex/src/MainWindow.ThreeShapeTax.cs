// A 3Shape import of another version of the program (it needs a TAX library that exists nowhere), kept for reference; nothing calls it and the project file leaves it out (NotYetBuilt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using GalronexMenus;

namespace DalreMex
{
    // 3Shape import of another version: nothing calls it (CaseAlignersTasks runs ThreeShapeImport.Process);
    // it needs the TAX library (GalronexMenus.ThreeShape), which exists nowhere. Kept out of the build.
    public partial class MainWindow
    {
        private async Task<Boolean> ImportFromThreeShapeAsync()
        {
            await Task.Run(() =>
            {
              

                // This runs on a pool thread and reads Taxfile.json from the tool temp folder.
                // Teeth and brackets are written into the case folder under the "TAXBlue" name.
                var TAX = new GalronexMenus.ThreeShape.TAXmodel(
                                JsonConvert.DeserializeObject<GalronexMenus.ThreeShape.TAXroot>(File.ReadAllText(Path.Combine(DalreMex.Tools.Tools.PathTemp, "Taxfile.json"))),
                                Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString()), "TAXBlue");

                TAX.WriteoutTeeth();
                TAX.WriteoutBrackets();

                // These paths assume the writes above produce TAXUD.stl and TAXLD.stl in the case
                // folder.
                MainViewModel.LoadedStl1 = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), "TAXUD.stl");
                MainViewModel.LoadedStl2 = Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), "TAXLD.stl");

                MainViewModel.setups1 = new List<string>();
                MainViewModel.setups2 = new List<string>();
                // Each stage adds one upper and one lower path, named by StageNumber, so setups1
                // and setups2 stay the same length. Stage 3, for example, gives stage3UD.stl and
                // stage3LD.stl.
                foreach (RestStage stage in TAX.Stages)
                {
                    MainViewModel.setups1.Add(Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), $"stage{stage.StageNumber}UD.stl"));
                    MainViewModel.setups2.Add(Path.Combine(Path.GetTempPath(), "AViewer", caseid.ToString(), $"stage{stage.StageNumber}LD.stl"));
                }
            }).ContinueWith((t) =>
            {
            }, TaskScheduler.FromCurrentSynchronizationContext());


            SimpleLog.Log("setups1.count = " + this.MainViewModel.setups1.Count);
            // With no stages the user is warned, but loading still goes on below.
            if (this.MainViewModel.setups1.Count < 1)
            {
                System.Windows.MessageBox.Show("No setups returned from the Lab. Cannot continue.", "Error", MessageBoxButton.OK);
                SimpleLog.Log("return <- CreateViewPortBegin because No setups returned from the Lab.");
            }

            SimpleLog.Log("LOADING TEETH");
            try
            {
               
                ViewPort1.LoadTeeth(PatientState.Stage0Nr);
            }
            catch (Exception e)
            {
                SimpleLog.Log(e);
                // The error is logged here and then rethrown unchanged to the caller.
                throw;
            }

            return true;
        }
    }
}
