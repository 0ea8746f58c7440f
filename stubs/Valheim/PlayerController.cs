// Stand-in for the game's PlayerController: reads the named input buttons each physics step and hands them to the local player's controls.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer || m_character.IsDead())
        {
            return;
        }
        Vector3 look = m_character.GetLookDir();
        look.y = 0f;
        look = look.sqrMagnitude > 1e-4f ? look.normalized : m_character.transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, look);
        float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        float side = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        Vector3 movedir = look * forward + right * side;
        if (movedir.sqrMagnitude > 1f)
        {
            movedir.Normalize();
        }
        bool attack = ZInput.GetButtonDown("Attack");
        bool attackHold = ZInput.GetButton("Attack");
        bool secondary = ZInput.GetButtonDown("SecondaryAttack");
        bool secondaryHold = ZInput.GetButton("SecondaryAttack");
        bool block = ZInput.GetButtonDown("Block");
        bool blockHold = ZInput.GetButton("Block");
        bool jump = ZInput.GetButtonDown("Jump");
        bool crouch = ZInput.GetButtonDown("Crouch");
        bool run = ZInput.GetButton("Run");
        bool autoRun = ZInput.GetButtonDown("AutoRun");
        m_character.SetControls(movedir, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch,
            run, autoRun);
        // In the game, Player itself reads the Use and Sit buttons every frame. Here this physics
        // step drives interacting and sitting.
        if (ZInput.GetButtonDown("Use"))
        {
            m_character.Interact(m_character.GetHoverObject(), false, false);
        }
        if (ZInput.GetButtonDown("Sit"))
        {
            if (m_character.IsSitting())
            {
                m_character.StartEmote("", true);
            }
            else
            {
                m_character.StartEmote("sit", false);
            }
        }
    }
}
