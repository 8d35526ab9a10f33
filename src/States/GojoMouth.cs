namespace GojoSatoruMod.States
{
    /// <summary>
    /// Red is zero and therefore the default technique.
    /// </summary>
    internal enum GojoTechnique { Red, Blue, Purple, WorldSplit }

    /// <summary>State that can own a technique-specific pose.</summary>
    internal interface IPurpleCastPose
    {
        bool DrivesPose { get; }
        float AnimationPhase { get; }
    }
}
