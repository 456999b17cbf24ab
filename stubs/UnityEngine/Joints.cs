// Stand-in for the Unity engine's ConfigurableJoint (PhysicsModule): the joint holds its
// connected body, motions, limits and drive; the plain physics has no solver, so nothing acts on them.
namespace UnityEngine
{
    /// <summary>
    /// Joint settings are only stored, and motions left unset read as Locked, whereas a
    /// ConfigurableJoint added in Unity starts with every motion Free.
    /// </summary>
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1 }
    public enum RotationDriveMode { Slerp = 1 }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public sealed class ConfigurableJoint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive slerpDrive { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
    }
}
