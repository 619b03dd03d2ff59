/*
 * Turns the child meshes of a Model3DGroup into typed view objects according to the parent model's
 * type, and keeps them in three lists. LoadChilds creates one visual per child. It records each
 * one in a name-and-visual entry in Childrens, in Model3DVisual and in the list it returns.
 * Model3DVisual and the returned list cover only the current call, while Childrens grows across
 * calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Media3D;
using GarroLix.Tools;

namespace DalreMex.Modeling
{
    public class Model
    {
        public GalronexVisual3D Visual3D { get; set; }
        public string Name { get; set; }
    }


    public class ModelList
    {
        /// <summary>
        /// LoadChilds never clears this list, so repeated loads append to the entries already here.
        /// </summary>
        public List<Model> Childrens { get; set; }

        public ModelList()
        {
            Childrens = new List<Model>();
        }

        public List<GalronexVisual3D> Model3DVisual { get; set; }

        /// <summary>
        /// With no index, the children get 0, 1, 2, … in order; with an index, every child shares
        /// it. The counter only advances when index is null, because ?? skips i++ otherwise.
        /// </summary>
        public List<GalronexVisual3D> LoadChilds(Model3DGroup models, TheModel parentTheModel, GalronexViewPort viewPort, int? index = null)
        {
            List<GalronexVisual3D> visual3Ds = new List<GalronexVisual3D>();
            // Replaced on every call, so it holds only this call's visuals.
            Model3DVisual = new List<GalronexVisual3D>();
            var i = 0;
            foreach (Model3D visual3D in models.Children)
            {
                GalronexVisual3D newVisual;
               
                switch (parentTheModel.ModelType)
                {
                    case ModelTypes.Base:
                        newVisual = new BaseGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;
                    case ModelTypes.Bracket:
                        newVisual = new BracketGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;
                    case ModelTypes.Tooth:
                        newVisual = new ToothGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;
                    case ModelTypes.Jig:
                        newVisual = new JigGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;
                    case ModelTypes.Root:
                        newVisual = new RootGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;
                    case ModelTypes.TemporaryRoot:
                        newVisual = new TemporaryRootGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;
                    case ModelTypes.Print:
                        newVisual = new PrintGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;
                    case ModelTypes.PostTreatmentSetup:
                        newVisual = new PostTreatmentGalronexVisual3D(index ?? i++, parentTheModel, viewPort, visual3D);
                        break;

                    // Unrecognized model types yield a null visual, which is still added to all
                    // three lists.
                    default:
                        newVisual = null;
                        break;
                }
                
                // Every child gets the same name, taken from the parent model's file path.
                var fileName = Path.GetFileName(parentTheModel.Path);
                Childrens.Add(new Model
                {
                    Visual3D = newVisual,
                    Name = fileName
                });
                Model3DVisual.Add(newVisual);
                visual3Ds.Add(newVisual);
            }

            return visual3Ds;
        }
    }
}
