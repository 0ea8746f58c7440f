// Stand-in for the game's VisEquipment: shows a character's equipped items by attaching their models to its body and hands.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;

    private string m_leftItem = "";
    private string m_rightItem = "";
    private string m_chestItem = "";
    private string m_legItem = "";
    private string m_helmetItem = "";
    private string m_shoulderItem = "";
    private string m_utilityItem = "";
    private string m_hairItem = "";
    private int m_leftItemVariant;
    private int m_shoulderItemVariant;
    private int m_modelIndex;

    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentUtilityItemHash;
    private int m_currentHairItemHash;
    private int m_currentModelIndex = -1;

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private GameObject m_helmetItemInstance;
    private GameObject m_hairItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;
    private Player m_playerComponent;

    private void Awake()
    {
        m_playerComponent = GetComponent<Player>();
        m_isPlayer = m_isPlayer || m_playerComponent != null;
    }

    private void LateUpdate()
    {
        UpdateEquipmentVisuals();
    }

    /// <summary>
    /// Each Set call here only stores the name in this component. The game's VisEquipment also
    /// writes the equipped item hashes to the object's ZDO so that other clients show the same
    /// gear.
    /// </summary>
    public void SetLeftItem(string name, int variant)
    {
        m_leftItem = name ?? "";
        m_leftItemVariant = variant;
    }

    public void SetRightItem(string name)
    {
        m_rightItem = name ?? "";
    }

    public void SetChestItem(string name)
    {
        m_chestItem = name ?? "";
    }

    public void SetLegItem(string name)
    {
        m_legItem = name ?? "";
    }

    public void SetHelmetItem(string name)
    {
        m_helmetItem = name ?? "";
    }

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name ?? "";
        m_shoulderItemVariant = variant;
    }

    public void SetUtilityItem(string name)
    {
        m_utilityItem = name ?? "";
    }

    public void SetHairItem(string name)
    {
        m_hairItem = name ?? "";
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
    }

    private static int Hash(string name)
    {
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        UpdateBaseModel();
        int right = Hash(m_rightItem);
        if (right != m_currentRightItemHash)
        {
            DestroyInstance(ref m_rightItemInstance);
            m_currentRightItemHash = right;
            if (right != 0)
            {
                m_rightItemInstance = AttachItem(right, 0, m_rightHand);
            }
        }
        int left = Hash(m_leftItem);
        if (left != m_currentLeftItemHash)
        {
            DestroyInstance(ref m_leftItemInstance);
            m_currentLeftItemHash = left;
            if (left != 0)
            {
                m_leftItemInstance = AttachItem(left, m_leftItemVariant, m_leftHand);
            }
        }
        int helmet = Hash(m_helmetItem);
        if (helmet != m_currentHelmetItemHash)
        {
            DestroyInstance(ref m_helmetItemInstance);
            m_currentHelmetItemHash = helmet;
            if (helmet != 0)
            {
                m_helmetItemInstance = AttachItem(helmet, 0, m_helmet);
            }
        }
        int hair = Hash(m_hairItem);
        if (hair != m_currentHairItemHash)
        {
            DestroyInstance(ref m_hairItemInstance);
            m_currentHairItemHash = hair;
            if (hair != 0)
            {
                m_hairItemInstance = AttachItem(hair, 0, m_helmet);
            }
        }
        UpdateArmor(Hash(m_chestItem), 0, ref m_currentChestItemHash, ref m_chestItemInstances);
        UpdateArmor(Hash(m_legItem), 0, ref m_currentLegItemHash, ref m_legItemInstances);
        UpdateArmor(Hash(m_shoulderItem), m_shoulderItemVariant, ref m_currentShoulderItemHash, ref m_shoulderItemInstances);
        UpdateArmor(Hash(m_utilityItem), 0, ref m_currentUtilityItemHash, ref m_utilityItemInstances);
    }

    private void UpdateBaseModel()
    {
        if (m_modelIndex == m_currentModelIndex || m_bodyModel == null || m_models == null || m_models.Length == 0)
        {
            return;
        }
        m_currentModelIndex = m_modelIndex;
        PlayerModel model = m_models[Mathf.Clamp(m_modelIndex, 0, m_models.Length - 1)];
        if (model == null)
        {
            return;
        }
        if (model.m_mesh != null)
        {
            m_bodyModel.sharedMesh = model.m_mesh;
        }
        if (model.m_baseMaterial != null)
        {
            m_bodyModel.sharedMaterial = model.m_baseMaterial;
        }
    }

    private void UpdateArmor(int hash, int variant, ref int current, ref List<GameObject> instances)
    {
        if (hash == current)
        {
            return;
        }
        if (instances != null)
        {
            foreach (GameObject go in instances)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            instances = null;
        }
        current = hash;
        if (hash != 0)
        {
            instances = AttachArmor(hash, variant);
        }
    }

    private static void DestroyInstance(ref GameObject instance)
    {
        if (instance != null)
        {
            UnityEngine.Object.Destroy(instance);
        }
        instance = null;
    }

    private static GameObject ItemPrefab(int itemHash)
    {
        return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
    }

    /// <summary>
    /// The variant argument is ignored here as well, so shoulder variants set through
    /// SetShoulderItem never change how the worn pieces look. In the game, the variant selects the
    /// item's style.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        GameObject prefab = ItemPrefab(itemHash);
        if (prefab == null)
        {
            return null;
        }
        List<GameObject> made = new List<GameObject>();
        foreach (Transform child in prefab.transform)
        {
            if (!child.name.StartsWith("attach_skin"))
            {
                continue;
            }
            made.Add(Wear(child.gameObject));
        }
        return made;
    }

    // Worn gear: a copy of an item's attach_skin on the character, its skinned meshes on the body's skeleton.
    private GameObject Wear(GameObject skin)
    {
        GameObject go = UnityEngine.Object.Instantiate(skin, transform, false);
        go.SetActive(true);
        if (m_bodyModel != null)
        {
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.rootBone = m_bodyModel.rootBone;
                smr.bones = m_bodyModel.bones;
            }
        }
        return go;
    }

    /// <summary>
    /// This stub ignores the variant, enableEquipEffects and backAttach arguments. The game's
    /// AttachItem uses the variant to set the attached item's visual style.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true,
        bool backAttach = false)
    {
        GameObject prefab = ItemPrefab(itemHash);
        if (prefab == null || joint == null)
        {
            return null;
        }
        // The item's first child named attach (held on the joint) or attach_skin (worn on the body's skeleton).
        Transform attach = null;
        foreach (Transform child in prefab.transform)
        {
            if (child.name == "attach" || child.name == "attach_skin")
            {
                attach = child;
                break;
            }
        }
        if (attach == null)
        {
            return null;
        }
        GameObject go = attach.name == "attach_skin" ? Wear(attach.gameObject) : UnityEngine.Object.Instantiate(attach.gameObject, joint, false);
        go.SetActive(true);
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.Destroy(c);
        }
        return go;
    }
}
