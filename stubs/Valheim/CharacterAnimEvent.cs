// Stand-in for the game's CharacterAnimEvent: receives animation events on the model and passes attack triggers to its character.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
}
