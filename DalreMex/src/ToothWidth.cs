/*
 * Measures the straight distance between two points picked on a model in a HelixViewport3D. The
 * measure is drawn as two spheres, a red tube, a bar across each end, two cones and a billboard
 * label showing the length rounded to two decimals. Picked points pass through GetPoint, which
 * replaces the coordinate of the one fixed axis (Y by default) with a stored value, so the measure
 * lies in a plane. Each visual is found again by Name plus a suffix such as "Line" or "Cone1", so
 * redraws update existing visuals instead of adding more. DrawPoint handles the clicks: the first
 * places the spheres and later ones drag a sphere, and each drag runs DrawLine, then ShowDistance,
 * then DrawSegmentDelimiters. SetEndPoint builds the same visuals from two known points without
 * picking.
 */
using HelixToolkit.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DalreMex
{
    public class ToothWidth
	{
		/// <summary>
		/// Scratch input for GetPoint: callers store a raw point here and then call GetPoint, so
		/// the order of these two steps matters in every method that uses it.
		/// </summary>
		private Point3D _tmpPoint;
		/// <summary>
		/// Replaces the X coordinate in GetPoint when X is the fixed axis; SetXCoord and
		/// GetNewPoint change it.
		/// </summary>
		public double CoordinateX = 0.0;
		/// <summary>
		/// The FixedX/FixedY/FixedZ setters keep at most one axis fixed; the constructors set Y
		/// directly.
		/// </summary>
		private bool _fixedX;
		private bool _fixedY;
		private bool _fixedZ;
		/// <summary>
		/// Click progress flags for DrawPoint; DrawPoint2 and SetEndPoint also set the second one.
		/// </summary>
		private bool _point1Done;
		private bool _point2Done;
		/// <summary>
		/// Visual picked at the start of a drag, kept across MoveMeasures calls until DrawPoint2
		/// clears it.
		/// </summary>
		private Visual3D _visualToMove;
		private bool _xInitialized = false;
		/// <summary>
		/// The sizes ending in 1 are chosen when Y is fixed and those ending in 2 otherwise;
		/// ConeHeight2 is also the cone offset distance when X is fixed.
		/// </summary>
		private const double SphereRadio1 = 0.4;
		private const double SphereRadio2 = 0.15;
		private const double ConeBaseRadius1 = 0.5;
		private const double ConeBaseRadius2 = 0.15;
		private const double ConeHeight1 = 2.5;
		private const double ConeHeight2 = 0.25;
		private const double LineDiameter1 = 0.2;
		private const double LineDiameter2 = 0.075;
		/// <summary>
		/// Written by DrawSegmentDelimiters and read by ShowDistance, so the label uses the
		/// position computed on the previous redraw.
		/// </summary>
		private Point3D textPosition;
		private double _coordinateY = -5;
		private double _coordinateZ = 1;

		/// <summary>
		/// Constructor para crear una region
		/// </summary>
		/// <param name="viewPort"></param>
		/// <param name="name"></param>
		public ToothWidth(HelixViewport3D viewPort, string name)
		{
			// A measure made here places its points in the plane Y = -25 when Name starts with
			// "U", and Y = 25 otherwise.
			DrawVp = viewPort;
			Name = name;

			if (Name.StartsWith("U"))
				_coordinateY = -25;
			else
				_coordinateY = 25;
			// Set through the field, so the other axes are not cleared; they already start false.
			_fixedY = true;
			Moving = false;
		}

		/// <summary>
		/// Constructor para crear un bocado
		/// </summary>
		/// <param name="name"></param>
		/// <param name="stPoint"></param>
		public ToothWidth(string name, Point3D stPoint)
		{
			// No viewport is given here, so SetEndPoint must assign DrawVp before anything is
			// drawn.
			Name = name;
			StartPoint = stPoint;

			// Uses the plane Y = -5 for names starting with "U", and Y = 5 otherwise.
			if (Name.StartsWith("U"))
				_coordinateY = -5;
			else
				_coordinateY = 5;

			_fixedY = true;
			Moving = false;
		}

		public HelixViewport3D DrawVp { get; set; }

		public Point3D StartPoint { get; set; }

		public Point3D EndPoint { get; set; }
		/// <summary>
		/// Setting any of the three axis flags clears the other two, even when the value set is
		/// false; then no axis is fixed, GetAngle works in the XY plane and GetConeOrigin returns
		/// (0,0,0).
		/// </summary>
		public bool FixedY
		{
			get { return _fixedY; }
			set
			{
				_fixedY = value;
				_fixedX = false;
				_fixedZ = false;
			}
		}

		public bool FixedX
		{
			get { return _fixedX; }
			set
			{
				_fixedX = value;
				_fixedY = false;
				_fixedZ = false;
			}
		}

		public bool FixedZ
		{
			get { return _fixedZ; }
			set
			{
				_fixedZ = value;
				_fixedY = false;
				_fixedX = false;
			}
		}

		public string Name { get; set; }

		/// <summary>
		/// Length between StartPoint and EndPoint; ShowDistance and Show round it to two decimals,
		/// for example 12.3456 becomes 12.35.
		/// </summary>
		public double ToothSize { get; set; }

		/// <summary>
		/// True while MoveMeasures is dragging a sphere, false when the cursor is not over one.
		/// </summary>
		public bool Moving { get; set; }

		/// <summary>
		/// Euclidean distance, for example (0,0,0) to (3,4,12) gives 13.
		/// </summary>
		private double distance3D(Point3D point1, Point3D point2)
		{
			double deltax = point1.X - point2.X;
			double deltay = point1.Y - point2.Y;
			double deltaz = point1.Z - point2.Z;
			return Math.Sqrt(Math.Pow(deltax, 2) + Math.Pow(deltay, 2) + Math.Pow(deltaz, 2));
		}

		public void DrawPoint(Point p)
		{
			// Projects the screen point onto the nearest model surface; nothing happens when the
			// cursor hits no geometry.
			Point3D? nearestPoint = DrawVp.FindNearestPoint(p);

			if (!nearestPoint.HasValue)
				return;

			_tmpPoint = nearestPoint.Value;
			// GetX marks X as initialized too, so this only repeats that step early.
			if (!_fixedY && !_xInitialized)
				_xInitialized = true;

			// First click: adds sphere 1 and two hidden cones at the picked point, which is
			// projected onto the fixed plane. For example, with Y fixed at -25 the pick (3, 7, -2)
			// becomes (3, -25, -2).
			if (!_point1Done)
			{
				var mM = MaterialHelper.CreateMaterial(Colors.CadetBlue);
				double radius = _fixedY ? SphereRadio1 : SphereRadio2;
				var firstTeethPoint = new SphereVisual3D()
				{
					Center = GetPoint(),
					Radius = radius,
					Material = mM
				};
				AttachedProperties.SetName(firstTeethPoint, Name + "TeethWidthPoint1");
				DrawVp.Children.Add(firstTeethPoint);
				_point1Done = true;

				// Stored in its projected form, so later distance and angle math works in the
				// plane.
				StartPoint = GetPoint();

				// The cones are created now because DrawSegmentDelimiters looks them up by name
				// and needs them to exist before any line is drawn.
				double height = _fixedY ? ConeHeight1 : ConeHeight2;
				double baseRadius = _fixedY ? ConeBaseRadius1 : ConeBaseRadius2;
				var defaultCone = new TruncatedConeVisual3D()
				{
					Origin = firstTeethPoint.Center,
					BaseRadius = baseRadius,
					Height = height,
					Material = mM,
					BackMaterial = MaterialHelper.CreateMaterial(Colors.Green),
					Visible = false

				};
				AttachedProperties.SetName(defaultCone, Name + "Cone1");
				DrawVp.Children.Add(defaultCone);

				var defaultCone2 = new TruncatedConeVisual3D()
				{
					Origin = firstTeethPoint.Center,
					BaseRadius = baseRadius,
					Height = height,
					Material = mM,
					BackMaterial = MaterialHelper.CreateMaterial(Colors.Green),
					Visible = false

				};
				AttachedProperties.SetName(defaultCone2, Name + "Cone2");
				DrawVp.Children.Add(defaultCone2);

				// Start and end both begin at the same spot, and DrawPoint2 adds sphere 2 there
				// and sets _point2Done, so the next call goes to MoveMeasures.
				EndPoint = GetPoint();
				DrawPoint2(p);
			}
			else if (!_point2Done)
			{
				// Reached only if DrawPoint2 placed no second sphere.
				EndPoint = GetPoint();
				DrawLine();
			}
			else
			{
				MoveMeasures(p);
			}
		}

		private void MoveMeasures(Point p)
		{
			// The nearest visual is looked up only at the start of a drag. Later steps keep moving
			// that same sphere even if the cursor slides onto another visual.
			if (_visualToMove == null)
				_visualToMove = DrawVp.FindNearestVisual(p);

			if (_visualToMove != null && AttachedProperties.GetName(_visualToMove) != null)
			{
				string name = AttachedProperties.GetName(_visualToMove);
				// Only spheres are dragged; any other named visual under the cursor ends the move.
				if (name.Contains("TeethWidthPoint"))
				{
					Moving = true;
					var t = (SphereVisual3D)_visualToMove;
					t.Radius = _fixedY ? SphereRadio1 : SphereRadio2;
					try
					{
						// The sphere keeps its own coordinate on the fixed axis. Its name suffix
						// decides whether StartPoint or EndPoint follows it, and exceptions while
						// moving are caught so that drag step is dropped.
						t.Center = GetNewPoint(p, t.Center);
						if (AttachedProperties.GetName(t).EndsWith("1"))
							StartPoint = t.Center;
						else
							EndPoint = t.Center;
						DrawLine();
					}
					catch (Exception)
					{
					}
				}
				else
				{
					Moving = false;
				}
			}
			else
				Moving = false;
		}

		/// <summary>
		/// Dibuja la linea del medidor
		/// </summary>
		private void DrawLine()
		{
			var lineP = new Point3DCollection();
			// GetY only reads _coordinateY when Y is fixed, so this assignment does not change the
			// points when Y is free.
			if (!FixedY)
				_coordinateY = StartPoint.Y;

			_tmpPoint = StartPoint;
			lineP.Add(GetPoint());

			if (!FixedY)
				_coordinateY = EndPoint.Y;

			_tmpPoint = EndPoint;
			lineP.Add(GetPoint());
			// Updates the tube's path if the tube already exists, so repeated drags never add more
			// tubes.
			var tube = (TubeVisual3D)DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains(Name + "Line"));

			if (tube != null)
				tube.Path = lineP;
			else
			{
				var mM = MaterialHelper.CreateMaterial(Colors.Red);
				tube = new TubeVisual3D();
				AttachedProperties.SetName(tube, Name + "Line");
				tube.Path = lineP;
				tube.Material = mM;
				double diameter = _fixedY ? LineDiameter1 : LineDiameter2;
				tube.Diameter = diameter;
				DrawVp.Children.Add(tube);
			}

			// Refreshes the label and end bars after the path changes.
			ShowDistance();
		}

		private void ShowDistance()
		{
			// Uses the stored points, which DrawPoint and MoveMeasures have already projected.
			ToothSize = distance3D(StartPoint, EndPoint);
			var text = (BillboardTextVisual3D)DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains(Name + "Text"));
			// The label is created once. It joins the viewport only when Y is fixed, otherwise it
			// stays detached and its text is never shown.
			if (text == null)
			{
				text = new BillboardTextVisual3D
				{
					Material = MaterialHelper.CreateMaterial(Colors.Red),
					FontSize = 18,
					FontFamily = new System.Windows.Media.FontFamily("Comic Sans MS")
				};
				AttachedProperties.SetName(text, Name + "Text");
				if (_fixedY)
					DrawVp.Children.Add(text);
			}
			// Moves the label 2 units in X or Z when it lies within 1 unit of the end point. For
			// example, a textPosition X of 4.5 with EndPoint X of 5 becomes 6.5. For "U" names Z
			// moves +2 and Y is drawn 2 lower; for other names Z moves -2 and Y is drawn 2 higher.
			double xDistToEndPoint = Math.Abs(textPosition.X - EndPoint.X);
			double zDistToEndPoint = Math.Abs(textPosition.Z - EndPoint.Z);
			if (Name.StartsWith("U"))
			{
				textPosition.X = (xDistToEndPoint < 1) ? textPosition.X + 2 : textPosition.X;
				textPosition.Z = (zDistToEndPoint < 1) ? textPosition.Z + 2 : textPosition.Z;
				text.Position = new Point3D(textPosition.X, textPosition.Y - 2, textPosition.Z);
			}
			else
			{
				textPosition.X = (xDistToEndPoint < 1) ? textPosition.X + 2 : textPosition.X;
				textPosition.Z = (zDistToEndPoint < 1) ? textPosition.Z - 2 : textPosition.Z;
				text.Position = new Point3D(textPosition.X, textPosition.Y + 2, textPosition.Z);
			}
			ToothSize = Math.Round(ToothSize, 2);
			text.Text = ToothSize.ToString();

			DrawSegmentDelimiters();
		}

		/// <summary>
		/// Adds sphere 2 only once. It always clears the cached drag target, so a caller can also
		/// use it to end a drag.
		/// </summary>
		public void DrawPoint2(Point p)
		{
			if (!_point2Done)
			{
				Point3D? nearestPoint = DrawVp.FindNearestPoint(p);

				if (nearestPoint.HasValue)
				{
					_tmpPoint = nearestPoint.Value;
					var mM = MaterialHelper.CreateMaterial(Colors.CadetBlue);
					double radius = _fixedY ? SphereRadio1 : SphereRadio2;
					var firstTeethPoint = new SphereVisual3D()
					{
						Center = GetPoint(),
						Radius = radius,
						Material = mM
					};
					AttachedProperties.SetName(firstTeethPoint, Name + "TeethWidthPoint2");
					DrawVp.Children.Add(firstTeethPoint);
					_point2Done = true;
				}
			}
			_visualToMove = null;
		}

		private void DrawSegmentDelimiters()
		{
			// The end bars run perpendicular to the segment: offsets of 1.5 at the angle ±π/2 are
			// added to X and Z at each end. Each bar therefore crosses its endpoint with a total
			// length of 3.
			var ang = GetAngle();

			var tube = (TubeVisual3D)DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains(Name + "Delimiter1"));
			var tube2 = (TubeVisual3D)DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains(Name + "Delimiter2"));
			var pointLine1 = new Point3DCollection();
			var pointLine2 = new Point3DCollection();

			var pm = getDelimiterPoint(ang + (Math.PI / 2));
			if (!FixedY)
				_coordinateY = StartPoint.Y;

			_tmpPoint = StartPoint;
			pointLine1.Add(new Point3D(StartPoint.X + (pm.X), _coordinateY, StartPoint.Z + (pm.Y)));

			if (!FixedY)
				_coordinateY = EndPoint.Y;

			pointLine2.Add(new Point3D(EndPoint.X + (pm.X), _coordinateY, EndPoint.Z + (pm.Y)));

			pm = getDelimiterPoint(ang - (Math.PI / 2));
			if (!FixedY)
				_coordinateY = StartPoint.Y;

			pointLine1.Add(new Point3D(StartPoint.X + (pm.X), _coordinateY, StartPoint.Z + (pm.Y)));

			if (!FixedY)
				_coordinateY = EndPoint.Y;

			pointLine2.Add(new Point3D(EndPoint.X + (pm.X), _coordinateY, EndPoint.Z + (pm.Y)));

			// Cone1 and Cone2 must already exist, or the property assignments below throw.
			// DrawPoint and SetEndPoint add them first.
			var cone1 = (TruncatedConeVisual3D)DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains(Name + "Cone1"));
			var cone2 = (TruncatedConeVisual3D)DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).FirstOrDefault(p => AttachedProperties.GetName(p).Contains(Name + "Cone2"));

			// Cone 1 points from start toward end and cone 2 the opposite way, each set back from
			// its endpoint by GetConeOrigin.
			cone1.Normal = GetConeNormal(1);
			cone2.Normal = GetConeNormal(2);

			cone1.Origin = GetConeOrigin(1);
			cone2.Origin = GetConeOrigin(2);

			// The label is anchored at the cone with the larger Z, projected onto the fixed plane.
			if (cone1.Origin.Z > cone2.Origin.Z)
			{
				_tmpPoint = cone1.Origin;
				textPosition = GetPoint();
			}
			else
			{
				_tmpPoint = cone2.Origin;
				textPosition = GetPoint();
			}

			// New bars are always created with the thicker diameter, whatever the fixed axis.
			if (tube == null)
			{
				var mM = MaterialHelper.CreateMaterial(Colors.Red);
				tube = new TubeVisual3D();
				AttachedProperties.SetName(tube, Name + "Delimiter1");
				tube.Path = pointLine1;
				tube.Material = mM;
				tube.Diameter = LineDiameter1;
				DrawVp.Children.Add(tube);
			}
			else
			{
				tube.Path = pointLine1;
			}

			if (tube2 == null)
			{
				var mM = MaterialHelper.CreateMaterial(Colors.Red);
				tube2 = new TubeVisual3D();
				AttachedProperties.SetName(tube2, Name + "Delimiter2");
				tube2.Path = pointLine2;
				tube2.Material = mM;
				tube2.Diameter = LineDiameter1;
				DrawVp.Children.Add(tube2);
			}
			else
			{
				tube2.Path = pointLine2;
			}

			// Cones are shown in both cases; the end bars are hidden when Y is not fixed.
			if (_fixedY)
			{
				cone1.Visible = true;
				cone2.Visible = true;
			}
			else
			{
				cone1.Visible = true;
				cone2.Visible = true;
				tube.Visible = false;
				tube2.Visible = false;
			}
		}

		/// <summary>
		/// Converts polar to Cartesian offsets, for example an angle of π/2 with radius 1.5 gives
		/// about (0, 1.5). Callers read X and Y as offsets on two 3D axes, such as X and Z when Y
		/// is fixed.
		/// </summary>
		private Point getDelimiterPoint(double ang, double radious = 1.5)
		{
			Point p;
			p = new Point();
			double deltaX = radious * Math.Cos(ang);
			double deltaY = radious * Math.Sin(ang);

			p.X = deltaX;
			p.Y = deltaY;

			return p;
		}

		/// <summary>
		/// Muestra o esconde el medidor
		/// </summary>
		/// <param name="show"></param>
		public void Show(bool show)
		{
			// Matches names across the whole viewport, not just this Name, so it toggles every
			// measure's lines, spheres and cones. Any visual whose name contains "Line" must be a
			// TubeVisual3D or the cast throws.
			var lines = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("Line"));
			foreach (var line in lines)
			{
				((TubeVisual3D)line).Visible = show;
			}
			var points = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("TeethWidthPoint"));
			foreach (var point in points)
			{
				((SphereVisual3D)point).Visible = show;
			}
			var cones = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("Cone"));
			foreach (var cone in cones)
			{
				((TruncatedConeVisual3D)cone).Visible = show;
			}
			// Bars and label exist in the viewport only for Y-fixed measures. Hiding the label
			// clears its text instead of setting a visibility flag.
			if (_fixedY)
			{
				var texts = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("Delimiter"));
				foreach (var line in texts)
				{
					((TubeVisual3D)line).Visible = show;
				}

				var listText = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains(Name + "Text"));
				ToothSize = distance3D(StartPoint, EndPoint);
				foreach (BillboardTextVisual3D item in listText)
				{
					if (show)
					{
						ToothSize = Math.Round(ToothSize, 2);
						item.Text = ToothSize.ToString();
					}
					else
						item.Text = string.Empty;
				}
			}
		}

		/// <summary>
		/// The string "null" stands for "use this measure's Name". The result is true when any
		/// line, sphere or bar name contains measureName; cone matches alone leave it false.
		/// </summary>
		public bool HighLightMeasures(string _name = "null")
		{
			bool found = false;

			string measureName = _name.Equals("null") ? Name : _name;



			// Matching visuals turn pink and all others revert to the normal colours, so
			// highlighting one measure unhighlights the rest.
			var tubes = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("Line"));
			foreach (TubeVisual3D tube in tubes)
			{
				if (AttachedProperties.GetName(tube).Contains(measureName))
				{
					tube.Diameter = _fixedY ? LineDiameter1 : LineDiameter2;
					tube.Material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.DeepPink);
					found = true;
				}
				else
				{
					tube.Diameter = _fixedY ? LineDiameter1 : LineDiameter2;
					tube.Material = MaterialHelper.CreateMaterial(Colors.Red);
				}
			}

			var spheres = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("TeethWidthPoint"));
			foreach (SphereVisual3D sphere in spheres)
			{
				if (AttachedProperties.GetName(sphere).Contains(measureName))
				{
					// Highlighted spheres grow to the cone base radius, for example from 0.4 to
					// 0.5 when Y is fixed.
					sphere.Radius = _fixedY ? ConeBaseRadius1 : ConeBaseRadius2;
					sphere.Material = MaterialHelper.CreateMaterial(Colors.LightPink);
					found = true;
				}
				else
				{
					sphere.Radius = _fixedY ? SphereRadio1 : SphereRadio2;
					sphere.Material = MaterialHelper.CreateMaterial(Colors.CadetBlue);
				}
			}

			var delimiters = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("Delimiter"));
			foreach (TubeVisual3D delimiter in delimiters)
			{
				if (AttachedProperties.GetName(delimiter).Contains(measureName))
				{
					delimiter.Diameter = _fixedY ? LineDiameter1 : LineDiameter2;
					delimiter.Material = MaterialHelper.CreateMaterial(Colors.DeepPink);
					found = true;
				}
				else
				{
					delimiter.Diameter = _fixedY ? LineDiameter1 : LineDiameter2;
					delimiter.Material = MaterialHelper.CreateMaterial(Colors.Red);
				}
			}

			var cones = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("Cone"));
			foreach (TruncatedConeVisual3D cone in cones)
			{
				if (AttachedProperties.GetName(cone).Contains(measureName))
				{
					cone.Material = MaterialHelper.CreateMaterial(Colors.DarkBlue);
				}
				else
				{
					cone.Material = MaterialHelper.CreateMaterial(Colors.CadetBlue);
				}
			}
			return found;
		}

		public void SetEndPoint(HelixViewport3D VP, Point3D ePoint)
		{
			// Only the sphere positions are projected. StartPoint and EndPoint keep the raw
			// values, so the distance here is measured between unprojected points.
			_tmpPoint = this.StartPoint;
			Point3D spp = GetPoint();

			EndPoint = ePoint;
			_tmpPoint = this.EndPoint;
			Point3D epp = GetPoint();


			ToothSize = distance3D(StartPoint, EndPoint);

			// DrawVp is assigned here, before the first viewport access, which a measure made
			// without a viewport needs.
			this.DrawVp = VP;
			var mM = MaterialHelper.CreateMaterial(Colors.CadetBlue);
			double radius = _fixedY ? SphereRadio1 : SphereRadio2;
			var firstTeethPoint = new SphereVisual3D()
			{
				Center = spp,
				Radius = radius,
				Material = mM
			};
			AttachedProperties.SetName(firstTeethPoint, Name + "TeethWidthPoint1");
			DrawVp.Children.Add(firstTeethPoint);
			_point1Done = true;

			double baseRadius = _fixedY ? ConeBaseRadius1 : ConeBaseRadius2;
			double height = _fixedY ? ConeHeight1 : ConeHeight2;
			var defaultCone = new TruncatedConeVisual3D()
			{
				Origin = firstTeethPoint.Center,
				BaseRadius = baseRadius,
				Height = height,
				Material = mM,
				BackMaterial = MaterialHelper.CreateMaterial(Colors.Green),
				Visible = false

			};
			AttachedProperties.SetName(defaultCone, Name + "Cone1");
			DrawVp.Children.Add(defaultCone);

			var secondTeethPoint = new SphereVisual3D()
			{
				Center = epp,
				Radius = radius,
				Material = mM
			};
			AttachedProperties.SetName(secondTeethPoint, Name + "TeethWidthPoint2");
			DrawVp.Children.Add(secondTeethPoint);
			_point2Done = true;

			var defaultCone2 = new TruncatedConeVisual3D()
			{
				Origin = secondTeethPoint.Center,
				BaseRadius = baseRadius,
				Height = height,
				Material = mM,
				BackMaterial = MaterialHelper.CreateMaterial(Colors.Green),
				Visible = false

			};
			AttachedProperties.SetName(defaultCone2, Name + "Cone2");
			DrawVp.Children.Add(defaultCone2);

			// Delimiters run first so textPosition is set before DrawLine calls ShowDistance,
			// which redraws the delimiters again.
			DrawSegmentDelimiters();
			DrawLine();
		}

		/// <summary>
		/// Obtiene un punto 3D
		/// </summary>
		/// <returns></returns>
		private Point3D GetPoint()
		{
			// Reads _tmpPoint, replacing the fixed axis with its stored coordinate.
			return new Point3D(GetX(), GetY(), GetZ());
		}

		private double GetX()
		{
			if (!_xInitialized)
				_xInitialized = true;

			// With X fixed the result uses CoordinateX; otherwise it uses the picked X.
			return !_fixedX ? _tmpPoint.X : CoordinateX;
		}

		private double GetY()
		{
			return !_fixedY ? _tmpPoint.Y : _coordinateY;
		}

		private double GetZ()
		{
			return !_fixedZ ? _tmpPoint.Z : _coordinateZ;
		}

		private double GetAngle()
		{
			double ang = 0;
			// Atan only returns values between -π/2 and π/2, so the direction along the segment is
			// lost. When the horizontal difference is 0, ±Infinity gives ±π/2; when start and end
			// are equal, 0/0 gives NaN.
			if (_fixedY)
				ang = Math.Atan(((EndPoint.Z - StartPoint.Z) / (EndPoint.X - StartPoint.X)));
			else if (_fixedX)
				ang = Math.Atan(((EndPoint.Y - StartPoint.Y) / (EndPoint.Z - StartPoint.Z)));
			else
				ang = Math.Atan(((EndPoint.Y - StartPoint.Y) / (EndPoint.X - StartPoint.X)));

			return ang;
		}

		private Vector3D GetConeNormal(int index)
		{
			Vector3D normal;
			// Zeros the component of the fixed axis, so each cone's axis stays in the measure's
			// plane.
			if (index == 1)
			{
				if (_fixedX)
					normal = new Vector3D(0, EndPoint.Y - StartPoint.Y, EndPoint.Z - StartPoint.Z);
				else if(_fixedY)
					normal = new Vector3D(EndPoint.X - StartPoint.X, 0, EndPoint.Z - StartPoint.Z);
				else
					normal = new Vector3D(EndPoint.X - StartPoint.X, EndPoint.Y - StartPoint.Y, 0);
			}
			else
			{
				if (_fixedX)
					normal = new Vector3D(0, StartPoint.Y - EndPoint.Y, StartPoint.Z - EndPoint.Z);
				else if(_fixedY)
					normal = new Vector3D(StartPoint.X - EndPoint.X, 0, StartPoint.Z - EndPoint.Z);
				else
					normal = new Vector3D(StartPoint.X - EndPoint.X, StartPoint.Y - EndPoint.Y, 0);
			}				
			return normal;
		}

		private Point3D GetConeOrigin(int index)
		{
			// src: https://math.stackexchange.com/questions/175896/finding-a-point-along-a-line-a-certain-distance-away-from-another-point
			Point3D conePoint;
			// Atan hides the direction, so the sign of the X difference picks the offset sign. For
			// example, start (0,·,0) and end (4,·,3) give an angle of about 0.6435 and an offset
			// of (1.6, 1.2). Cone 1 then sits at (2.4, 1.8), 2 units back from the end, and cone 2
			// sits at (1.6, 1.2), 2 units past the start.
			if (_fixedY)
			{
				var coneP = getDelimiterPoint(GetAngle(), 2);
				if (EndPoint.X - StartPoint.X < 0)
				{
					if (index == 1)
					{
						_tmpPoint = EndPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X + coneP.X, conePoint.Y, conePoint.Z + coneP.Y);
					}
					else
					{
						_tmpPoint = StartPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X - coneP.X, conePoint.Y, conePoint.Z - coneP.Y);
					}
				}
				else
				{
					if (index == 1)
					{
						_tmpPoint = EndPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X - coneP.X, conePoint.Y, conePoint.Z - coneP.Y);
					}
					else
					{
						_tmpPoint = StartPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X + coneP.X, conePoint.Y, conePoint.Z + coneP.Y);
					}
				}
			}
			else if (_fixedX)
			{
				// Here the offset is ConeHeight2. The cosine part goes to Z and the sine part to
				// Y, matching GetAngle's Y/Z slope, and the sign of the Z difference sets the
				// direction.
				var coneP = getDelimiterPoint(GetAngle(), ConeHeight2);
				if (EndPoint.Z - StartPoint.Z < 0)
				{
					if (index == 1)
					{
						_tmpPoint = EndPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X, conePoint.Y + coneP.Y, conePoint.Z + coneP.X);
					}
					else
					{
						_tmpPoint = StartPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X, conePoint.Y - coneP.Y, conePoint.Z - coneP.X);
					}
				}
				else
				{
					if (index == 1)
					{
						_tmpPoint = EndPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X, conePoint.Y - coneP.Y, conePoint.Z - coneP.X);
					}
					else
					{
						_tmpPoint = StartPoint;
						conePoint = GetPoint();
						conePoint = new Point3D(conePoint.X, conePoint.Y + coneP.Y, conePoint.Z + coneP.X);
					}
				}
			}
			else
			{
				// With Z fixed or no axis fixed, both cones go to the origin.
				conePoint = new Point3D();
			}
			return conePoint;
		}

		private Point3D GetNewPoint(Point p1, Point3D center)
		{
			// If no geometry is hit, the previous _tmpPoint is reused.
			Point3D? nearestPoint = DrawVp.FindNearestPoint(p1);

			if (nearestPoint.HasValue)
				_tmpPoint = nearestPoint.Value;

			// Temporarily swaps the sphere's own coordinates into the fixed-axis values so
			// GetPoint keeps its position on that axis. For example, with Y fixed, a center Y of
			// -25 and a pick of (5,3,1), the result is (5,-25,1). The old values are restored
			// afterwards.
			double tmpX = CoordinateX;
			double tmpY = _coordinateY;
			double tmpZ = _coordinateZ;
			CoordinateX = center.X;
			_coordinateY = center.Y;
			_coordinateZ = center.Z;

			Point3D newPoint = GetPoint();
			CoordinateX = tmpX;
			_coordinateY = tmpY;
			_coordinateZ = tmpZ;

			return newPoint;
		}

		private void MoveSpheres()
		{
			var spheres = DrawVp.Children.Where(p => AttachedProperties.GetName(p) != null).Where(p => AttachedProperties.GetName(p).Contains("TeethWidthPoint"));
			foreach (SphereVisual3D sphere in spheres)
			{
				// Moves only this measure's spheres: those ending in "1" go to StartPoint and the
				// others to EndPoint.
				if (AttachedProperties.GetName(sphere).Contains(Name))
				{
					sphere.Center = AttachedProperties.GetName(sphere).EndsWith("1") ? StartPoint : EndPoint;
				}
			}
		}

		public void SetXCoord(double x)
		{
			// Stores x for GetX and moves both endpoints to it. The line and spheres are redrawn,
			// but the bars, cones and label only update through DrawLine's chain.
			CoordinateX = x;
			StartPoint = new Point3D(x, StartPoint.Y, StartPoint.Z);
			EndPoint = new Point3D(x, EndPoint.Y, EndPoint.Z);
			DrawLine();
			MoveSpheres();
			_xInitialized = true;
		}

	}
}
