// Stand-in for the game's Player: the local player with foods, stamina and eitr, known materials, messages, controls, sitting and attaching.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_staminaRegen = 6f;
    public float m_runStaminaDrain = 10f;
    public float m_eitrRegen = 2f;
    public float m_autoPickupRange = 2f;
    public float m_maxInteractDistance = 3f;
    public int m_maxFoods = 3;

    private List<Food> m_foods = new List<Food>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private long m_playerID;
    private string m_playerName = "";
    private int m_modelIndex;
    private string m_hairItem = "";
    private float m_stamina;
    private float m_eitr;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_noPlacementCost;
    private bool m_crouchToggled;
    private bool m_autoRun;
    private string m_emoteState = "";
    private bool m_teleporting;
    private bool m_attached;
    private Transform m_attachPoint;
    private string m_attachAnimation = "";
    private Vector3 m_detachOffset;
    private float m_maxAirAltitude = -10000f;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_stamina = m_baseStamina;
        UpdateFood(0f, true);
        SetHealth(GetMaxHealth());
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null || p.IsDead())
            {
                continue;
            }
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist)
            {
                best = p;
                bestDist = d;
            }
        }
        return best;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public int GetPlayerModel()
    {
        return m_modelIndex;
    }

    public void SetPlayerModel(int index)
    {
        m_modelIndex = index;
        if (m_visEquipment != null)
        {
            m_visEquipment.SetModel(index);
        }
    }

    public string GetHair()
    {
        return m_hairItem;
    }

    public void SetHair(string hair)
    {
        m_hairItem = hair ?? "";
        if (m_visEquipment != null)
        {
            m_visEquipment.SetHairItem(m_hairItem);
        }
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public bool InGodMode()
    {
        return m_godMode;
    }

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item != null && !string.IsNullOrEmpty(item.m_shared.m_name))
        {
            m_knownMaterial.Add(item.m_shared.m_name);
        }
    }

    protected override void OnInventoryChanged()
    {
        base.OnInventoryChanged();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            AddKnownItem(item);
        }
    }

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
        {
            if (food.m_item != null && food.m_item.m_shared.m_name == item.m_shared.m_name
                && food.m_time > item.m_shared.m_foodBurnTime * 0.5f)
            {
                if (showMessages)
                {
                    Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                }
                return false;
            }
        }
        return true;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false))
        {
            return false;
        }
        string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        Food food = m_foods.Find(f => f.m_name == name);
        if (food == null)
        {
            // With all slots taken, this stub drops the food with the least time left, so it
            // always makes room. The game refuses instead with a full-stomach message unless some
            // food has already burned at least half its time.
            if (m_foods.Count >= m_maxFoods)
            {
                Food weakest = m_foods[0];
                foreach (Food f in m_foods)
                {
                    if (f.m_time < weakest.m_time)
                    {
                        weakest = f;
                    }
                }
                m_foods.Remove(weakest);
            }
            food = new Food();
            m_foods.Add(food);
        }
        food.m_name = name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        bool isFood = s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f;
        if (isFood && !EatFood(item))
        {
            return false;
        }
        return base.ConsumeItem(inventory, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFood(float dt, bool forceUpdate)
    {
        float regen = 0f;
        foreach (Food food in new List<Food>(m_foods))
        {
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.Remove(food);
                continue;
            }
            if (food.m_item != null)
            {
                regen += food.m_item.m_shared.m_foodRegen;
            }
        }
        // In this stub each food adds its full health until it expires. In the game, a food's
        // health, stamina and eitr shrink as its time runs down.
        float health = m_baseHP;
        foreach (Food food in m_foods)
        {
            health += food.m_health;
        }
        SetMaxHealth(health);
        if (regen > 0f && dt > 0f)
        {
            Heal(regen * dt / 10f, false);
        }
    }

    public override float GetStamina()
    {
        return m_stamina;
    }

    public override float GetMaxStamina()
    {
        float stamina = m_baseStamina;
        foreach (Food food in m_foods)
        {
            stamina += food.m_stamina;
        }
        return stamina;
    }

    public override void AddStamina(float v)
    {
        m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    }

    public void UseStamina(float v)
    {
        if (!m_godMode)
        {
            m_stamina = Mathf.Max(0f, m_stamina - v);
        }
    }

    public bool HaveStamina(float amount = 0f)
    {
        return m_godMode || m_stamina > amount;
    }

    public float GetMaxEitr()
    {
        float eitr = 0f;
        foreach (Food food in m_foods)
        {
            eitr += food.m_eitr;
        }
        return eitr;
    }

    public override void AddEitr(float v)
    {
        m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());
    }

    public bool HaveEitr(float amount = 0f)
    {
        return m_godMode || m_eitr >= amount;
    }

    public void UseEitr(float v)
    {
        if (!m_godMode)
        {
            m_eitr = Mathf.Max(0f, m_eitr - v);
        }
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsEncumbered()
    {
        return m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    }

    public override bool IsCrouching()
    {
        return m_crouchToggled;
    }

    private void SetCrouch(bool crouch)
    {
        m_crouchToggled = crouch;
        if (m_zanim != null)
        {
            m_zanim.SetBool("crouching", crouch);
        }
    }

    public void StartEmote(string emote, bool oneshot = true)
    {
        if (string.IsNullOrEmpty(emote))
        {
            StopEmote();
            return;
        }
        m_emoteState = emote;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("emote_" + m_emoteState);
        }
    }

    private void StopEmote()
    {
        if (m_emoteState.Length > 0 && m_zanim != null)
        {
            m_zanim.SetTrigger("emote_stop");
        }
        m_emoteState = "";
    }

    public bool IsSitting()
    {
        if (m_emoteState == "sit")
        {
            return true;
        }
        return m_attached && (m_attachAnimation == "attach_chair" || m_attachAnimation == "attach_sitship"
            || m_attachAnimation == "attach_throne");
    }

    protected override float GetMoveSpeed()
    {
        float speed = base.GetMoveSpeed();
        speed *= Mathf.Max(0f, 1f + GetEquipmentMovementModifier());
        if (IsEncumbered())
        {
            speed = Mathf.Min(speed, m_walkSpeed);
        }
        return speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsDead())
        {
            return;
        }
        if (m_attached)
        {
            if (jump || movedir.sqrMagnitude > 0.01f)
            {
                AttachStop();
            }
            return;
        }
        if (autoRun)
        {
            m_autoRun = !m_autoRun;
        }
        if (movedir.sqrMagnitude > 0.01f || attack || secondaryAttack)
        {
            m_autoRun = false;
            StopEmote();
        }
        if (crouch)
        {
            SetCrouch(!m_crouchToggled);
        }
        Vector3 move = m_autoRun ? m_lookDir : movedir;
        move.y = 0f;
        bool running = run && !m_crouchToggled && HaveStamina() && !IsEncumbered();
        SetRun(running);
        SetMoveDir(move);
        if (move.sqrMagnitude > 0.01f)
        {
            SetLookDir(move, 0f);
        }
        // In this stub jumping costs no stamina, and the dodge argument is never read. In the game
        // both jumping and dodging use stamina.
        if (jump && IsOnGround() && m_body != null)
        {
            Vector3 v = m_body.velocity;
            m_body.velocity = new Vector3(v.x, m_jumpForce, v.z);
        }
        if (attack || attackHold)
        {
            StartAttack(null, false);
        }
        else if (secondaryAttack || secondaryAttackHold)
        {
            StartAttack(null, true);
        }
    }

    public override bool IsAttached()
    {
        return m_attached;
    }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached)
        {
            AttachStop();
        }
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation ?? "";
        m_detachOffset = detachOffset;
        SetMoveDir(Vector3.zero);
        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, true);
        }
        if (m_body != null)
        {
            m_body.velocity = Vector3.zero;
            m_body.isKinematic = true;
        }
        UpdateAttach();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        }
        if (m_zanim != null && m_attachAnimation.Length > 0)
        {
            m_zanim.SetBool(m_attachAnimation, false);
        }
        m_attached = false;
        m_attachPoint = null;
        m_attachAnimation = "";
        if (m_body != null)
        {
            m_body.isKinematic = false;
            m_body.position = transform.position;
            m_body.velocity = Vector3.zero;
        }
        m_maxAirAltitude = transform.position.y;
    }

    private void UpdateAttach()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null)
        {
            m_body.position = transform.position;
            m_body.rotation = transform.rotation;
            m_body.velocity = Vector3.zero;
        }
    }

    public override GameObject GetHoverObject()
    {
        GameObject best = null;
        float bestDist = m_maxInteractDistance;
        Vector3 eye = GetEyePoint();
        // This stub finds hover targets with an overlap sphere around the eye point, limited to a
        // 60 degree cone around the look direction. The game casts a ray from the camera and takes
        // the nearest interactable within reach.
        foreach (Collider c in Physics.OverlapSphere(eye, m_maxInteractDistance))
        {
            if (c == null || c.transform.IsChildOf(transform))
            {
                continue;
            }
            Interactable interactable = c.GetComponentInParent<Interactable>();
            if (interactable == null)
            {
                continue;
            }
            Vector3 to = c.bounds.ClosestPoint(eye) - eye;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 1e-4f && Vector3.Angle(m_lookDir, flat) > 60f)
            {
                continue;
            }
            if (to.magnitude < bestDist)
            {
                bestDist = to.magnitude;
                best = ((Component)interactable).gameObject;
            }
        }
        return best;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead() || InAttack())
        {
            return false;
        }
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        if (m_attached)
        {
            AttachStop();
        }
        // This stub ignores distantTeleport and moves the body at once. In the game the move waits
        // behind a screen fade, and the flag clears once the target area has loaded.
        m_teleporting = true;
        transform.position = pos;
        transform.rotation = rot;
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.rotation = rot;
            m_body.velocity = Vector3.zero;
        }
        m_lookDir = rot * Vector3.forward;
        m_maxAirAltitude = pos.y;
        return true;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_teleporting && (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(transform.position)))
        {
            m_teleporting = false;
        }
        if (IsDead())
        {
            return;
        }
        UpdateAttach();
        if (IsOnGround() || m_attached)
        {
            m_maxAirAltitude = transform.position.y;
        }
        else
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        }
        if (this == m_localPlayer)
        {
            AutoPickup();
            if (IsSitting() && !m_seman.HaveStatusEffect(SEMan.s_statusEffectRested)
                && SE_Rested.CalculateComfortLevel(this) > 1)
            {
                m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
            }
        }
    }

    private void AutoPickup()
    {
        foreach (ItemDrop drop in new List<ItemDrop>(ItemDrop.GetAllInstances()))
        {
            if (drop == null || !drop.m_autoPickup || !drop.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (Vector3.Distance(drop.transform.position, GetCenterPoint()) > m_autoPickupRange)
            {
                continue;
            }
            if (m_inventory.CanAddItem(drop.m_itemData))
            {
                // This stub picks up items within range at once. In the game they are first pulled
                // toward the player and taken only when very close.
                drop.Pickup(this);
            }
        }
    }

    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        UpdateFood(dt, false);
        UpdateAttach();
        float staminaRegen = m_staminaRegen;
        m_seman.ModifyStaminaRegen(ref staminaRegen);
        if (IsRunning() && IsOnGround())
        {
            float drain = m_runStaminaDrain;
            m_seman.ModifyRunStaminaDrain(m_runStaminaDrain, ref drain);
            UseStamina(drain * dt);
            if (!HaveStamina())
            {
                SetRun(false);
            }
        }
        else
        {
            AddStamina(staminaRegen * dt);
        }
        float eitrRegen = m_eitrRegen;
        m_seman.ModifyEitrRegen(ref eitrRegen);
        AddEitr(eitrRegen * dt);
    }

    protected override void OnDeath()
    {
        // In this stub death clears only the foods and leaves the inventory on the player. The
        // game moves the carried items into a tombstone at the body.
        MarkDead();
        m_deathEffects.Create(transform.position, transform.rotation, transform, 1f);
        m_foods.Clear();
        m_onDeath?.Invoke();
    }
}
