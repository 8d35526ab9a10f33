/*
 * Tracks an on/off stance per body that only the body's authoritative player toggles, by turning
 * the held stance key into single presses in Update. Each local change is stamped with Time.time,
 * stored in a static dictionary under rememberAs so a later body with the same key starts in the
 * same state, and sent as a JujutsuStanceMessage. A client sends to the server; the server applies
 * the report through ApplyReported and relays it to the clients, where Accept applies it on each
 * copy except the authoritative one. Initialize has to run before any Publish so the message type
 * is registered.
 */
using System.Collections.Generic;
using GojoSatoruMod.Content;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Components
{
    /// <summary>
    /// A character's toggled stance. The owning player flips it with the
    /// stance key; the choice is remembered under a key for the next body and
    /// broadcast to the other players. The labels, icons and colour the
    /// stance button draws come from here.
    /// </summary>
    internal sealed class JujutsuStance : MonoBehaviour
    {
        /// <summary>The stance last set under each rememberAs key.</summary>
        private static readonly Dictionary<string, bool> remembered = new Dictionary<string, bool>( 4 );

        /// <summary>
        /// Guards Initialize so the message type is registered only once per process.
        /// </summary>
        private static bool hooked;

        [SerializeField] private string engagedLabel;
        [SerializeField] private string restingLabel;
        [SerializeField] private Color engagedAccent = Color.white;
        [SerializeField] private Sprite engagedIcon;
        [SerializeField] private Sprite restingIcon;

        /// <summary>
        /// A null or empty key turns off both remembering in Set and restoring in Update.
        /// </summary>
        [SerializeField] private string rememberAs;

        private CharacterBody body;
        private bool engaged;
        /// <summary>
        /// Starting far in the past keeps a new stance from flashing: the button's age is at least
        /// 1000 seconds, far past its burst length.
        /// </summary>
        private float changedAt = -1000.0f;
        /// <summary>
        /// The key state on the previous checked frame, so a held key counts as one press.
        /// </summary>
        private bool wasDown;
        /// <summary>
        /// Restoring happens once per component, on the first Update that passes the authority
        /// checks.
        /// </summary>
        private bool restored;

        internal bool Engaged => engaged;
        internal bool HasLabels => !string.IsNullOrEmpty( engagedLabel );

        internal static void Initialize()
        {
            if ( hooked )
            {
                return;
            }

            hooked = true;
            NetworkingAPI.RegisterMessageType<JujutsuStanceMessage>();
        }

        /// <summary>
        /// A null prefab gives null. An empty engagedLabel makes HasLabels false, and the button
        /// then stays hidden for this body.
        /// </summary>
        internal static JujutsuStance Attach(GameObject bodyPrefab, string engagedLabel, string restingLabel, Color engagedAccent, string rememberAs,
            Sprite engagedIcon = null, Sprite restingIcon = null)
        {
            if ( !bodyPrefab )
            {
                return null;
            }

            JujutsuStance stance = bodyPrefab.AddComponent<JujutsuStance>();
            stance.engagedLabel = engagedLabel;
            stance.restingLabel = restingLabel;
            stance.engagedAccent = engagedAccent;
            stance.rememberAs = rememberAs;
            stance.engagedIcon = engagedIcon;
            stance.restingIcon = restingIcon;
            return stance;
        }

        internal static bool IsEngaged(GameObject bodyObject)
        {
            // A null object or a body without the component reads as not engaged.
            JujutsuStance stance = bodyObject ? bodyObject.GetComponent<JujutsuStance>() : null;
            return stance && stance.engaged;
        }

        internal Sprite CurrentIcon => engaged ? engagedIcon : restingIcon;
        internal string CurrentLabel => engaged ? engagedLabel : restingLabel;
        internal Color EngagedAccent => engagedAccent;

        /// <summary>Time.time when the stance last changed; the change's flash reads it.</summary>
        internal float ChangedAt => changedAt;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Update()
        {
            // Only the owning player's copy reads the key. Clearing wasDown means the next checked
            // frame treats a key that is already down as a fresh press.
            if ( !body || !body.isPlayerControlled || !Util.HasEffectiveAuthority( gameObject ) )
            {
                wasDown = false;
                return;
            }

            if ( !restored )
            {
                restored = true;

                // The stored value goes straight into engaged instead of through Set, so changedAt
                // is not stamped and no flash plays. Publish still sends it so the other players
                // match.
                if ( !string.IsNullOrEmpty( rememberAs ) && remembered.TryGetValue( rememberAs, out bool held ) )
                {
                    engaged = held;
                    Publish();
                }
            }

            bool down = JujutsuInput.GetKey( JujutsuConfig.StanceKey );
            // True only on the frame the key goes from up to down.
            bool pressed = down && !wasDown;
            wasDown = down;

            if ( pressed )
            {
                Set( !engaged );
            }
        }

        /// <summary>The body's own owner changes the stance; everyone else is told.</summary>
        internal void Set(bool value)
        {
            // An unchanged value sends nothing and leaves changedAt alone.
            if ( engaged == value )
            {
                return;
            }

            engaged = value;
            changedAt = Time.time;

            if ( !string.IsNullOrEmpty( rememberAs ) )
            {
                // The dictionary is static, so the value outlives this body and is shared by every
                // body with the same key.
                remembered[ rememberAs ] = value;
            }

            Publish();
        }

        internal static void ApplyReported(NetworkInstanceId bodyId, bool value)
        {
            GameObject bodyObject = Util.FindNetworkObject( bodyId );
            JujutsuStance stance = bodyObject ? bodyObject.GetComponent<JujutsuStance>() : null;

            // An unknown id, a body without the component, or a report Accept refuses ends here,
            // so a report that changes nothing is not passed on.
            if ( !stance || !stance.Accept( value ) )
            {
                return;
            }

            // The server passes a client's report on to the other clients.
            if ( NetworkServer.active )
            {
                // Every client gets the relay. The reporting client's own copy has authority, so
                // its Accept turns the relay away.
                new JujutsuStanceMessage( bodyId, value ).Send( NetworkDestination.Clients );
            }
        }

        private bool Accept(bool value)
        {
            // The authoritative copy never takes a report, so its owner's choice cannot be
            // overwritten. A copy that already holds the value is left alone.
            if ( Util.HasEffectiveAuthority( gameObject ) || engaged == value )
            {
                return false;
            }

            engaged = value;
            // Stamping here lets remote copies flash on a change too.
            changedAt = Time.time;
            return true;
        }

        private void Publish()
        {
            if ( !body )
            {
                return;
            }

            // A host sends straight to the clients. A client sends to the server, which applies
            // the report and relays it from ApplyReported.
            new JujutsuStanceMessage( body.netId, engaged ).Send( NetworkServer.active ? NetworkDestination.Clients : NetworkDestination.Server );
        }
    }

    /// <summary>Reports one fighter's own stance to the other players.</summary>
    public sealed class JujutsuStanceMessage : INetMessage
    {
        private NetworkInstanceId bodyId;
        private bool engaged;

        /// <summary>
        /// Used when the message is built from received data, before Deserialize fills it.
        /// </summary>
        public JujutsuStanceMessage()
        {
        }

        public JujutsuStanceMessage(NetworkInstanceId bodyId, bool engaged)
        {
            this.bodyId = bodyId;
            this.engaged = engaged;
        }

        public void Serialize(NetworkWriter writer)
        {
            // The write order must match the read order in Deserialize.
            writer.Write( bodyId );
            writer.Write( engaged );
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            engaged = reader.ReadBoolean();
        }

        public void OnReceived()
        {
            // Runs on whichever side received the message, server or client.
            JujutsuStance.ApplyReported( bodyId, engaged );
        }
    }
}
