// Stand-in for the game's RoR2 (not the game): masters, player controllers and local users.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        GameObject bodyInstanceObject;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject ? bodyInstanceObject : null;
        /// <summary>
        /// Always false here. In the game this reports whether an extra-life revive is waiting to
        /// respawn the master's body.
        /// </summary>
        public bool IsExtraLifePendingServer() => false;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            // The position is where the body stands: its feet go there, not its centre.
            bodyObject.transform.position += position - body.footPosition;
            body.masterObject = gameObject;
            TeamComponent team = bodyObject.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            bodyInstanceObject = bodyObject;
            NetworkServer.Spawn(bodyObject);
            StandIn.Engine.Log($"{name} spawns {bodyObject.name} at {position}");
            return body;
        }

        public void DestroyBody()
        {
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
    }

    public class LocalUser
    {
        public int id;
        public Rewired.Player inputPlayer;
        public PlayerCharacterMasterController cachedMasterController;
        public RoR2.UI.MPEventSystem eventSystem;
        public CameraRigController cameraRigController;
        public bool isUIFocused;

        public CharacterMaster cachedMaster => cachedMasterController ? cachedMasterController.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();

        // Host: adds a local (split-screen) user driving the given player master.
        public static LocalUser AddUser(PlayerCharacterMasterController controller, Rewired.Player inputPlayer = null)
        {
            var user = new LocalUser
            {
                id = localUsersList.Count,
                cachedMasterController = controller,
                inputPlayer = inputPlayer ?? new Rewired.Player { name = "Player" + (localUsersList.Count + 1) },
            };
            localUsersList.Add(user);
            return user;
        }

        public static void ClearUsers() => localUsersList.Clear();
    }
}
