// Stand-in for Risk of Rain 2's InputBankTest: button states and aim; the local player's body reads the driver's buttons each frame and its aim and movement keys each tick.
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
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        public static Vector3 playerAimDirection = Vector3.forward;

        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, ping;
        public Vector3 moveVector;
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

        protected virtual void Awake() { body = GetComponent<CharacterBody>(); }

        // The driver's keys are read every frame; a press stays down until a fixed step has pushed it, so a one-frame tap is not lost.
        private static readonly KeyCode[] keys = { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.LeftShift, KeyCode.R, KeyCode.Space, KeyCode.LeftControl, KeyCode.E, KeyCode.Mouse2 };
        private readonly bool[] latched = new bool[keys.Length];
        private bool pushed;

        private bool ReadsDriver()
        {
            if (!body) body = GetComponent<CharacterBody>();
            // Only the local player's body reads this host's keys; a remote player's input does not come from here.
            PlayerCharacterMasterController player = body && body.master ? body.master.playerCharacterMasterController : null;
            return player && player.networkUser && player.networkUser.localUser != null;
        }

        protected virtual void FixedUpdate()
        {
            if (!ReadsDriver()) return;
            aimDirection = playerAimDirection;
            skill1.PushState(latched[0]);
            skill2.PushState(latched[1]);
            skill3.PushState(latched[2]);
            skill4.PushState(latched[3]);
            jump.PushState(latched[4]);
            sprint.PushState(latched[5]);
            interact.PushState(latched[6]);
            ping.PushState(latched[7]);
            pushed = true;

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

        protected virtual void Update()
        {
            if (!ReadsDriver()) return;
            for (int i = 0; i < keys.Length; i++) latched[i] = Input.GetKey(keys[i]) || (latched[i] && !pushed);
            pushed = false;
        }
    }
}
