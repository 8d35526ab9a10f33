/*
 * Declares two public single-method hooks: ammo-pack refill and pin reanchoring.
 */
namespace GojoSatoruMod.Components
{
    public interface IJujutsuAmmoPackRefill
    {
        void RefillFromAmmoPack();
    }

    public interface IJujutsuPin
    {
        void Reanchor();
    }
}
