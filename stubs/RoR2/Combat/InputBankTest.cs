// Stand-in for Risk of Rain 2's InputBankTest: button states and aim; the local player's body reads the driver's keys and mouse each tick.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justReleased => !down && wasDown;
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public static Vector3 playerAimDirection = Vector3.forward;
        public static bool readDriverInput = true;

        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, activateEquipment, ping;
        public Vector3 moveVector;
        public int emoteRequest = -1;
        private Vector3 _aimDirection = Vector3.forward;
        private CharacterBody body;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set { if (value.sqrMagnitude > 0.000001f) _aimDirection = value.normalized; }
        }

        public Vector3 aimOrigin
        {
            get
            {
                if (!body) body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        public bool CheckAnyButtonDown() => skill1.down || skill2.down || skill3.down || skill4.down || interact.down || jump.down || sprint.down || activateEquipment.down || ping.down;

        protected virtual void Awake() { body = GetComponent<CharacterBody>(); }

        protected virtual void FixedUpdate()
        {
            if (!body) body = GetComponent<CharacterBody>();
            // Only the local player's body reads this host's keys; a remote player's input does not come from here.
            PlayerCharacterMasterController player = body && body.master ? body.master.playerCharacterMasterController : null;
            if (!readDriverInput || !player || !player.networkUser || player.networkUser.localUser == null) return;
            aimDirection = playerAimDirection;
            skill1.PushState(Input.GetMouseButton(0));
            skill2.PushState(Input.GetMouseButton(1));
            skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            skill4.PushState(Input.GetKey(KeyCode.R));
            jump.PushState(Input.GetKey(KeyCode.Space));
            sprint.PushState(Input.GetKey(KeyCode.LeftControl));
            interact.PushState(Input.GetKey(KeyCode.E));
            activateEquipment.PushState(Input.GetKey(KeyCode.Q));
            ping.PushState(Input.GetMouseButton(2));

            Vector3 forward = aimDirection; forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = transform.forward;
            forward.Normalize();
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += forward;
            if (Input.GetKey(KeyCode.S)) move -= forward;
            if (Input.GetKey(KeyCode.D)) move += right;
            if (Input.GetKey(KeyCode.A)) move -= right;
            moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
        }
    }
}
