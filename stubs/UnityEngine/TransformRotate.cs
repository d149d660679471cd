// Stand-in for the Unity engine: turning a transform by Euler angles in world or local axes.
namespace UnityEngine
{
    public partial class Transform
    {
        /// <summary>Turns by the Euler angles (Z, then X, then Y), about the world's axes or the object's own.</summary>
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.World) rotation = turn * rotation;
            else localRotation = localRotation * turn;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(xAngle, yAngle, zAngle, Space.Self);
    }
}
