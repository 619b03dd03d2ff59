/*
 * A 3D viewer camera offering two separate control schemes. The Euler scheme turns Yaw and Pitch
 * into Front, Right and Up, and builds a look-at view matrix from them. The quaternion scheme
 * turns RightAngle and UpAngle into Orientation, and builds a view matrix by rotating after
 * translating by the negated position. Mouse input enters through MouseDown and MouseMove, which
 * store the cursor delta in offsetMousePos; both ProcessMouseMovement variants read that shared
 * field. MapToSphere, CalculateQuaternion and the matrix helpers supply the pieces for
 * trackball-style rotation.
 */
using System;
using GarroLix.Common;
using geometry3Sharp.math;
using g3;

namespace SyviNor.Models.Camera
{
    public class Camera
    {
        private const float YAW = -90f;
        private const float PITCH = 0f;
        private const float SPEED = 0.01f;
        private const float SENSITIVITY = 0.05f;
        private const float ZOOM = 60f;

        public Vector3f Position { get; set; }
        public Vector3f Front { get; set; }
        public Vector3f Up { get; set; }
        public Vector3f Right { get; set; }
        public Vector3f WorldUp { get; set; }

        // eulerAngles
        public float Yaw { get; set; }
        public float Pitch { get; set; }

        // camera options
        public float MovementSpeed { get; set; }
        public float MouseSensitivity { get; set; }
        public float Zoom { get; set; }

        /// <summary>
        /// lastMousePos holds the previous cursor position. offsetMousePos holds the delta computed
        /// by MouseMove, which the mouse-movement methods scale by MouseSensitivity.
        /// </summary>
        private Vector2f lastMousePos = new Vector2f(0, 0);
        private Vector2f offsetMousePos = new Vector2f(0, 0);
        /// <summary>
        /// Start and current trackball points; CalculateQuaternion combines them into a rotation.
        /// </summary>
        public Vector3f startVector = new Vector3f(0, 0, 0);
        public Vector3f currentVector = new Vector3f(0, 0, 0);
        Matrix4f transformMatrix = Matrix4f.Identity;
        Matrix3f lastRotationMatrix = Matrix3f.Identity;
        Matrix3f thisRotationMatrix = Matrix3f.Identity;
        /// <summary>
        /// Screen-coordinate scale factors used by MapToSphere. At 1, inputs in the range 0..2 map
        /// to -1..1.
        /// </summary>
        float adjustWidth = 1;
        float adjustHeight = 1;




        /// <summary>
        /// Built only by UpdateCameraVectorsQ, which only the default constructor and
        /// ProcessMouseMovementQ call. The Q methods read it.
        /// </summary>
        private Quaterniond Orientation;
        /// <summary>
        /// Accumulated yaw and pitch of the quaternion scheme, in degrees. They are separate from
        /// Yaw and Pitch.
        /// </summary>
        private float RightAngle;
        private float UpAngle;

        // default constructor
        public Camera()
        {
            // Starts 160 units out on +Z. Yaw -90 with Pitch 0 makes Front (0,0,-1), so the camera
            // looks back at the origin.
            Position = new Vector3f(0, 0, 160);
            WorldUp = new Vector3f(0, 1, 0);
            Yaw = YAW;
            Pitch = PITCH;
            Front = new Vector3f(0, 0, -1);
            MovementSpeed = SPEED;
            MouseSensitivity = SENSITIVITY;
            Zoom = ZOOM;
            UpdateCameraVectors();
            UpdateCameraVectorsQ();
        }

        // constructor with vectors
        public Camera(Vector3f position, Vector3f up)
        {
            Position = position;
            WorldUp = up;
            Yaw = YAW;
            Pitch = PITCH;
            Front = new Vector3f(0, 0, -1);
            MovementSpeed = SPEED;
            MouseSensitivity = SENSITIVITY;
            Zoom = ZOOM;
            UpdateCameraVectors();
        }

        // constructor with scalar values
        public Camera(float posX, float posY, float posZ, float upX, float upY, float upZ)
        {
            Position = new Vector3f(posX, posY, posZ);
            WorldUp = new Vector3f(upX, upY, upZ);
            Yaw = YAW;
            Pitch = PITCH;
            Front = new Vector3f(0, 0, -1);
            MovementSpeed = SPEED;
            MouseSensitivity = SENSITIVITY;
            Zoom = ZOOM;
            UpdateCameraVectors();
        }

        public Matrix4f GetViewMatrix()
        {
            // Looks from Position toward a point one Front step ahead, with Up kept consistent by
            // UpdateCameraVectors.
            return MatrixTransform.LookAt(Position, Position + Front, Up);
        }


        public Matrix4f GetViewMatrixQ()
        {

            // The conjugate inverts the camera's orientation, turning its world rotation into the
            // view rotation.
            Quaterniond orientation_conjugate = Orientation.Conjugate();
            Matrix3d rotation = orientation_conjugate.ToRotationMatrix();

            // The translation moves the world by -Position so the eye sits at the origin before
            // rotation.
            Matrix4f translation = MatrixTransform.translate(Matrix4f.Identity, -Position);

            Matrix4f rotation4f = Matrix4f.Identity;
            // FromOtherMatrix writes the 3x3 rotation entries, element by element, into the
            // upper-left block of the 4x4 matrix it receives.
            FromOtherMatrix(rotation4f, rotation);

            return rotation4f * translation; //Multiply matrices

        }



        // processes input recieved from any input system ( keyboard )
        public void ProcessKeyboard(CameraMovement direction, float deltaTime)
        {
            // Distance equals speed times elapsed time. For example, 0.01 × 16 gives 0.16 units
            // per call.
            var velocity = MovementSpeed * deltaTime;
            if (direction == CameraMovement.FORWARD)
                Position += Front * velocity;
            if (direction == CameraMovement.BACKWARD)
                Position -= Front * velocity;
            if (direction == CameraMovement.LEFT)
                Position -= Right * velocity;
            if (direction == CameraMovement.RIGHT)
                Position += Right * velocity;
        }


        public void ProcessKeyboardQ(CameraMovement direction, float deltaTime)
        {
            var velocity = MovementSpeed * deltaTime;

            // This rotates the forward vector (0,0,-1), written as a pure quaternion, by
            // Orientation using q·v·q*. The x, y and z parts of the result give the quaternion
            // forward direction.
            Quaterniond q = Orientation * new Quaterniond(0, 0, -1, 0) * Orientation.Conjugate();
            Vector3f qf = new Vector3f(q.x, q.y, q.z);
            // Strafing uses the Euler-derived Front crossed with world +Y, not the quaternion
            // forward.
            Vector3f rightf = Front.UnitCross(new Vector3f(0, 1, 0));

            if (direction == CameraMovement.FORWARD)
                Position += qf * velocity;
            if (direction == CameraMovement.BACKWARD)
                Position -= qf * velocity;
            if (direction == CameraMovement.LEFT)
                Position -= rightf * velocity;
            if (direction == CameraMovement.RIGHT)
                Position += rightf * velocity;



        }


        // processes input received from a mouse input system.Expects the offset value in both the x and y direction.
        public void ProcessMouseMovement(bool constrainPitch = true)
        {
            // The deltas come from offsetMousePos as set by MouseMove. For example, a 20-pixel
            // horizontal move × 0.05 adds 1 degree of yaw.
            var xoffset = offsetMousePos.x * MouseSensitivity;
            var yoffset = offsetMousePos.y * MouseSensitivity;

            Yaw += xoffset;
            Pitch += yoffset;

            // make sure that when pitch is out of bounds, screen doesn't get flipped
            if (constrainPitch)
            {
                // Pitch is clamped to ±89 degrees so Front never becomes parallel to WorldUp. At
                // that point their cross product in UpdateCameraVectors would collapse to zero
                // length.
                if (Pitch > 89.0f)
                    Pitch = 89.0f;
                if (Pitch < -89.0f)
                    Pitch = -89.0f;
            }

            UpdateCameraVectors();
        }

        // processes input received from a mouse input system.Expects the offset value in both the x and y direction.
        public void ProcessMouseMovementQ(bool constrainPitch = true)
        {
            var xoffset = offsetMousePos.x * MouseSensitivity;
            var yoffset = offsetMousePos.y * MouseSensitivity;

            // Angles accumulate without any clamping, and Orientation is rebuilt from the totals
            // each time.
            RightAngle += xoffset;
            UpAngle += yoffset;




            UpdateCameraVectorsQ();
        }

        // processes input received from a mouse scroll-wheel event. Only requires input on the vertical wheel-axis
        public void ProcessMouseScroll(float yoffset)
        {
            // Zoom moves by 0.01 per wheel unit, then is clamped to 1..250. For example, Zoom 60
            // with yoffset 120 gives 58.8.
            if (Zoom >= 1 && Zoom <= 250)
                Zoom -= yoffset * SPEED;
            if (Zoom <= 1)
                Zoom = 1;
            if (Zoom >= 250)
                Zoom = 250;
        }

        // calculates the front vector from the Camera's (updated) Euler Angles
        private void UpdateCameraVectors()
        {
            // Spherical-to-Cartesian conversion of Yaw and Pitch in degrees. Yaw -90 with Pitch 0
            // gives (cos(-90°), 0, sin(-90°)) = (0,0,-1).
            var front = new Vector3f(Math.Cos(Extensions.ToRadians(Yaw)) * Math.Cos(Extensions.ToRadians(Pitch)), Math.Sin(Extensions.ToRadians(Pitch)), Math.Sin(Extensions.ToRadians(Yaw)) * Math.Cos(Extensions.ToRadians(Pitch)));
            Front = front.Normalized;
            // also re-calculate the Right and Up vector
            front = Front;
            Right = front.UnitCross(WorldUp); // normalize the vectors, because their length gets closer to 0 the more you look up or down which results in slower movement.
            front = Right;
            // Up is Right × Front. From Front (0,0,-1) and WorldUp (0,1,0), Right is (1,0,0) and
            // Up is (0,1,0).
            Up = front.UnitCross(Front);
        }

        private void UpdateCameraVectorsQ()
        {
            // Yaw is a rotation about Y by -RightAngle, and pitch is a rotation about X by
            // UpAngle; ToRadians converts both from degrees. In RightQ * UpQ, pitch is applied
            // first and yaw second.
            Quaterniond RightQ = Quaterniond.AxisAngleR(new Vector3d(0, 1, 0), Extensions.ToRadians(-RightAngle));
            Quaterniond UpQ = Quaterniond.AxisAngleR(new Vector3d(1, 0, 0), Extensions.ToRadians(UpAngle));

            Orientation = RightQ * UpQ;
        }


        // in trackball mode

        public void MouseDown(float x, float y)
        {
            lastMousePos = new Vector2f(x, y);
        }

        public void MouseMove(float x, float y)
        {
            // The offset is the previous position minus the current one. Moving the cursor right
            // therefore gives a negative x offset and decreases Yaw.
            offsetMousePos.x = lastMousePos.x - x;
            offsetMousePos.y = lastMousePos.y - y;

            ProcessMouseMovement();

            // The position is stored after processing so the next MouseMove measures from here.
            lastMousePos.x = x;
            lastMousePos.y = y;
        }

        public void MouseUp(float x, float y)
        {
        }

        /// <summary>
        /// Returns the square root of the mean of the squared upper-left 3x3 entries, divided over
        /// three. That equals k for a rotation scaled uniformly by k; for example, the identity
        /// gives 1.
        /// </summary>
        private float Svd(Matrix4f matrix)
        {
            return (float)Math.Sqrt((matrix[0, 0] * matrix[0, 0] +
        matrix[0, 1] * matrix[0, 1] +
        matrix[0, 2] * matrix[0, 2] +
        matrix[1, 0] * matrix[1, 0] +
        matrix[1, 1] * matrix[1, 1] +
        matrix[1, 2] * matrix[1, 2] +
        matrix[2, 0] * matrix[2, 0] +
        matrix[2, 1] * matrix[2, 1] +
        matrix[2, 2] * matrix[2, 2]) / 3);
        }

        /// <summary>
        /// All three overloads copy only the 3x3 upper-left block and leave any fourth row and
        /// column untouched. The Matrix3d overload narrows each value to float.
        /// </summary>
        public void FromOtherMatrix(Matrix4f m, Matrix3f rhs)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    m[i, j] = rhs[i, j];
                }
            }
        }

        public void FromOtherMatrix(Matrix4f m, Matrix3d rhs)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    m[i, j] = (float)rhs[i, j];
                }
            }
        }

        public void FromOtherMatrix(Matrix3f m, Matrix3f rhs)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    m[i, j] = rhs[i, j];
                }
            }
        }

        private void Matrix4fSetRotationFromMatrix3f(ref Matrix4f transform, Matrix3f matrix)
        {
            // The scale is measured before FromOtherMatrix overwrites the 3x3 block, which would
            // otherwise replace the values it depends on.
            float scale = Svd(transform);
            FromOtherMatrix(transform, matrix);

            Vector4f scaleVec = new Vector4f(scale, 3, 3, 1);
            transform.Multiply(ref scaleVec);

        }

        private Matrix3f Matrix3fSetRotationFromQuat4f(float[] q1)
        {
            // Quaternion components are stored as x, y, z, w, with w at index 3. Dividing by the
            // squared norm through s = 2/n handles non-unit input. A zero quaternion gives s = 0
            // and yields the identity matrix.
            float n = (q1[0] * q1[0]) + (q1[1] * q1[1]) + (q1[2] * q1[2]) + (q1[3] * q1[3]);
            float s = (n > 0.0f) ? (2.0f / n) : 0.0f;
            float xs = q1[0] * s, ys = q1[1] * s, zs = q1[2] * s;
            float wx = q1[3] * xs, wy = q1[3] * ys, wz = q1[3] * zs;
            float xx = q1[0] * xs, xy = q1[0] * ys, xz = q1[0] * zs;
            float yy = q1[1] * ys, yz = q1[1] * zs, zz = q1[2] * zs;
            Matrix3f returnMe = new Matrix3f()
            {
                [0, 0] = 1.0f - (yy + zz),
                [1, 0] = xy - wz,
                [2, 0] = xz + wy,
                [0, 1] = xy + wz,
                [1, 1] = 1.0f - (xx + zz),
                [2, 1] = yz - wx,
                [0, 2] = xz - wy,
                [1, 2] = yz + wx,
                [2, 2] = 1.0f - (xx + yy)
            };

            return returnMe;
        }

        public Vector3f MapToSphere(float x, float y)
        {
            // The y coordinate is negated so screen-down becomes negative. For example, x = 1.3
            // and y = 1 give (0.3, 0, 0).
            float nx = (x * adjustWidth) - 1f;
            float ny = (y * adjustHeight) - 1f;
            Vector3f pos = new Vector3f(nx, -ny, 0);

            float d = pos.x * pos.x + pos.y * pos.y;
            // Inside d ≤ 0.125, the point lies on a sphere of radius 0.5. Outside it, z follows
            // 0.125/√d. Both give √0.125 ≈ 0.354 at the boundary. For example, d = 0.09 gives z =
            // √0.16 = 0.4.
            if (d <= 0.125f)
                pos.z = (float)Math.Sqrt((0.25f) - d);
            else
                pos.z = 0.125f / (float)Math.Sqrt(d);



            return pos;
        }

        float[] CalculateQuaternion()
        {
            // The result array is laid out as [cross.x, cross.y, cross.z, dot], in the x, y, z, w
            // order that Matrix3fSetRotationFromQuat4f expects.
            Vector3f cross = startVector.Cross(currentVector);
            if (cross.Length > 0.00001)
            {
                return new float[] { cross.x, cross.y, cross.z, startVector.Dot(currentVector) };
            }
            // Near-parallel points return all zeros, which Matrix3fSetRotationFromQuat4f turns
            // into the identity.
            return new float[4];
        }


    }

}
