/*
 * Builds a TheModel that holds the given arch and model type, plus a Model named by the builder.
 * AddVisualGetFinalTheModel links the visual to TheModel, attaches it to Model and adds Model to
 * TheModel's children before returning TheModel.
 */
using System.Windows;
using DalreMex.Modeling;
using GarroLix.Tools;
using Model = DalreMex.Modeling.Model;

namespace DalreMex
{
    public class TheModelBuilder
    {
        readonly string _name;
        readonly Arches _arch;

        public TheModelBuilder(string name, Arches arch, ModelTypes modelType)
        {
            _name = name;
            _arch = arch;
            TheModel = new TheModel
            {
                Arch = _arch,
                ModelType = modelType
            };
            Model = new Model
            {
                Name = _name
            };
        }
        public Model Model { get; set; }
        public TheModel AddVisualGetFinalTheModel(ArcadVisual3D visual)
        {
            visual.ParentTheModel = TheModel;
            Model.Visual3D = visual;
            TheModel.Models.Childrens.Add(Model);
            return TheModel;
        }
        public TheModel TheModel { get; set; }

    }
}
