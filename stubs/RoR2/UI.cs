// Stand-in for the game's local user, camera and HUD (RoR2, RoR2.UI): the one local user views the
// first player; a camera rig follows that player's body; the HUD has the skill and equipment icons and
// writes the player's health, level and gold as its text line.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    /// <summary>A connected user on the network; here the local user.</summary>
    public class NetworkUser : UnityEngine.Networking.NetworkBehaviour
    {
        public LocalUser localUser;
        public string userName => localUser?.userName;
        public CharacterMaster master => localUser?.cachedMaster;
        public GameObject GetCurrentBody() { CharacterBody b = localUser?.cachedBody; return b ? b.gameObject : null; }
    }

    /// <summary>The player at this machine.</summary>
    public class LocalUser
    {
        public int id;
        public string userName = "Player 1";
        private NetworkUser _networkUser;
        /// <summary>This user's network presence (created once, kept across scenes).</summary>
        public NetworkUser currentNetworkUser
        {
            get
            {
                if (_networkUser) return _networkUser;
                // In the game this is set when the network spawns the user's NetworkUser; this
                // stub instead builds a bare one on the first read.
                var go = new GameObject("NetworkUser");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _networkUser = go.AddComponent<NetworkUser>();
                _networkUser.localUser = this;
                return _networkUser;
            }
        }
        /// <summary>The master of the first player of the run.</summary>
        public CharacterMaster cachedMaster
        {
            get
            {
                // The game takes a local user's master from that user's own network user; this
                // stub always returns the master of the first live player controller, whichever
                // LocalUser asks.
                PlayerCharacterMasterController pc = PlayerCharacterMasterController.instances.FirstOrDefault(p => p);
                return pc ? pc.master : null;
            }
        }
        public CharacterBody cachedBody { get { CharacterMaster m = cachedMaster; return m ? m.GetBody() : null; } }
        public GameObject cachedBodyObject { get { CharacterBody b = cachedBody; return b ? b.gameObject : null; } }
    }

    public static class LocalUserManager
    {
        /// <summary>
        /// The list always starts with one LocalUser and nothing here adds or removes users, while
        /// in the game it stays empty until a user signs in, so GetFirstLocalUser never returns
        /// null in this stub.
        /// </summary>
        private static readonly List<LocalUser> s_users = new() { new LocalUser() };
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = new(s_users);
        public static LocalUser GetFirstLocalUser() => s_users.Count > 0 ? s_users[0] : null;
    }

    /// <summary>The camera that follows the local user's body.</summary>
    public class CameraRigController : MonoBehaviour
    {
        private static readonly List<CameraRigController> s_instances = new();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = new(s_instances);
        public Camera sceneCam;
        public LocalUser localUserViewer;
        public GameObject target;
        public Vector3 offset = new Vector3(0f, 3f, -8f);
        private void Awake() { s_instances.Add(this); }
        private void OnDestroy() { s_instances.Remove(this); }
        private void LateUpdate()
        {
            CharacterBody b = localUserViewer?.cachedBody;
            target = b ? b.gameObject : null;
            if (!b) return;
            transform.position = b.transform.position + b.transform.rotation * offset;
            transform.rotation = Quaternion.LookRotation(b.corePosition - transform.position);
        }

        /// <summary>Creates the camera rig and HUD of the local user once (kept across stages).</summary>
        public static CameraRigController EnsureForLocalUser()
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            CameraRigController rig = s_instances.FirstOrDefault(r => r && r.localUserViewer == user);
            if (rig) return rig;
            var go = new GameObject("CameraRig");
            DontDestroyOnLoad(go);
            go.tag = "MainCamera";
            rig = go.AddComponent<CameraRigController>();
            rig.localUserViewer = user;
            rig.sceneCam = go.AddComponent<Camera>();
            UI.HUD.Create(user, rig);
            return rig;
        }
    }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }

    public class SkillIcon : MonoBehaviour
    {
        public int skillSlot;
        public HGTextMeshProUGUI stockText;
    }

    public class EquipmentIcon : MonoBehaviour
    {
        public Inventory targetInventory;
        public HGTextMeshProUGUI cooldownText;
    }

    /// <summary>The local user's heads-up display.</summary>
    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> s_instances = new();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = new(s_instances);
        public LocalUser localUserViewer;
        public CameraRigController cameraRigController;
        public GameObject mainContainer;
        public SkillIcon[] skillIcons = Array.Empty<SkillIcon>();
        public EquipmentIcon[] equipmentIcons = Array.Empty<EquipmentIcon>();
        private HGTextMeshProUGUI _status;

        public CharacterMaster targetMaster => localUserViewer?.cachedMaster;
        public CharacterBody targetBodyObject => localUserViewer?.cachedBody;

        private void Awake() { s_instances.Add(this); }
        private void OnDestroy() { s_instances.Remove(this); }

        public static HUD Create(LocalUser user, CameraRigController rig)
        {
            var root = new GameObject("HUDSimple", typeof(RectTransform));
            DontDestroyOnLoad(root);
            HUD hud = root.AddComponent<HUD>();
            hud.localUserViewer = user;
            hud.cameraRigController = rig;
            hud.mainContainer = new GameObject("MainContainer", typeof(RectTransform));
            hud.mainContainer.transform.SetParent(root.transform, false);
            var bar = new GameObject("SkillsBar", typeof(RectTransform));
            bar.transform.SetParent(hud.mainContainer.transform, false);
            hud.skillIcons = Enumerable.Range(0, 4).Select(i =>
            {
                var g = new GameObject("Skill" + (i + 1), typeof(RectTransform));
                g.transform.SetParent(bar.transform, false);
                ((RectTransform)g.transform).anchoredPosition = new Vector2(i * 62f, 0f);
                ((RectTransform)g.transform).sizeDelta = new Vector2(58f, 58f);
                SkillIcon s = g.AddComponent<SkillIcon>();
                s.skillSlot = i;
                return s;
            }).ToArray();
            var eq = new GameObject("EquipmentSlot", typeof(RectTransform));
            eq.transform.SetParent(bar.transform, false);
            ((RectTransform)eq.transform).anchoredPosition = new Vector2(4 * 62f, 0f);
            ((RectTransform)eq.transform).sizeDelta = new Vector2(58f, 58f);
            hud.equipmentIcons = new[] { eq.AddComponent<EquipmentIcon>() };
            var status = new GameObject("Status", typeof(RectTransform));
            status.transform.SetParent(hud.mainContainer.transform, false);
            hud._status = status.AddComponent<HGTextMeshProUGUI>();
            return hud;
        }

        private void Update()
        {
            if (!_status) return;
            CharacterMaster m = targetMaster;
            CharacterBody b = m ? m.GetBody() : null;
            if (equipmentIcons.Length > 0 && equipmentIcons[0]) equipmentIcons[0].targetInventory = m ? m.inventory : null;
            if (!Run.instance || !m) { _status.text = ""; return; }
            HealthComponent hc = b ? b.healthComponent : null;
            _status.text = b && hc
                ? $"[HUD] {Util.GetBestMasterName(m)}  HP {hc.health:0}/{b.maxHealth:0}  shield {hc.shield:0}  lvl {b.level:0}  gold ${m.money}"
                : $"[HUD] {Util.GetBestMasterName(m)}  dead  gold ${m.money}";
        }
    }
}
