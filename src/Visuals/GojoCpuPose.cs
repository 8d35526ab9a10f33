/*
 * Declares the pose set and an interface through which a state reports whether it drives the pose,
 * along with pose, phase, bob, pitch, slash hold and priority. Two small interfaces expose glide
 * charge and hovering.
 */
namespace GojoSatoruMod.Visuals
{
    /// <summary>
    /// Idle is 0, so it is also the default for an unset pose field; each later member's numeric
    /// value follows its position.
    /// </summary>
    internal enum GojoCpuPose
    {
        Idle,
        Lobby,
        Walk,
        Sprint,
        RunTurn,
        RunBackward,
        Jump,
        Fall,
        Flight,
        FlightCast,
        PunchLeft,
        PunchRight,
        SpinKick,
        Red,
        Blue,
        Purple,
        Heal,
        Domain,
        Cast,
        Stomp,
        SprintStop,
        RunTurnLeft,
        RunTurnRight,
        BladeSkate,
        SpreadFlight,
        SwordSlash,
        Crouch,
        Counter,
    }

    /// <summary>State that can drive the character's pose.</summary>
    internal interface IPosedState
    {
        bool DrivesPose { get; }
        GojoCpuPose Pose { get; }
        float PosePhase { get; }
        float PoseBob { get; }
        float PosePitch { get; }
        bool HoldsSlashPose { get; }
        int PosePriority { get; }
    }

    internal interface IGlideCharge
    {
        float Charge { get; }
    }

    internal interface IHoverSource
    {
        bool IsHovering { get; }
    }
}
