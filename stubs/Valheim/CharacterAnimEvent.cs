// Stand-in for the game's CharacterAnimEvent: receives animation events on the model and passes attack triggers to its character.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    private void OnAttackTrigger()
    {
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid != null)
        {
            humanoid.OnAttackTrigger();
        }
    }
}
