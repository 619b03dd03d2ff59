/*
 * Names the four directions a camera can move in.
 */
using g3;
using System.Windows;
using System.Windows.Media.Media3D;

namespace SyviNor.Models.Camera
{
	public enum CameraMovement
	{
		FORWARD,
		BACKWARD,
		LEFT,
		RIGHT
	}
}
