// The code names each of these classes both ways ("Arcad" and "Galronex"); the Arcad names are the same classes.
global using ArcadVisual3D = DalreMex.Modeling.GalronexVisual3D;
global using BaseArcadVisual3D = DalreMex.Modeling.BaseGalronexVisual3D;
global using BracketArcadVisual3D = DalreMex.Modeling.BracketGalronexVisual3D;
global using ToothArcadVisual3D = DalreMex.Modeling.ToothGalronexVisual3D;
global using RootArcadVisual3D = DalreMex.Modeling.RootGalronexVisual3D;
global using TemporaryRootArcadVisual3D = DalreMex.Modeling.TemporaryRootGalronexVisual3D;
global using WireArcadVisual3D = DalreMex.Modeling.WireGalronexVisual3D;
global using WirePlaneArcadVisual3D = DalreMex.Modeling.WirePlaneGalronexVisual3D;
global using JigArcadVisual3D = DalreMex.Modeling.JigGalronexVisual3D;
global using ToothBoxArcadVisual = DalreMex.Modeling.ToothBoxGalronexVisual;
global using ArcadViewPort = DalreMex.GalronexViewPort;
global using ArcadToolBarCanvasButton = DalreMex.CustomUIs.GalronexToolBarCanvasButton;
global using ArcadBillboardTextVisual3D = DalreMex.Modeling.GalronexBillboardTextVisual3D;
