/*
 * Names gamepad buttons, with None first so a default-initialised value means no button.
 */
namespace GojoSatoruMod.Components
{
    internal enum PadButton
    {
        None,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        LeftStickPress,
        RightStickPress,
        A,
        B,
        X,
        Y,
        LB,
        RB,
        Back,
        Start,
    }
}
