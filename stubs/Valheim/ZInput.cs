// Stand-in for the game's ZInput: named buttons bound to keys, read from Unity's Input.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static ZInput m_instance;

    private readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();

    public static ZInput instance => m_instance ?? (m_instance = new ZInput());

    public ZInput()
    {
        // Only these fixed keyboard and mouse bindings exist; unlike the game's ZInput, no gamepad
        // bindings or saved rebinds are read.
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Jump", KeyCode.Space);
        AddButton("Run", KeyCode.LeftShift);
        AddButton("Crouch", KeyCode.LeftControl);
        AddButton("Use", KeyCode.E);
        AddButton("Hide", KeyCode.R);
        AddButton("Sit", KeyCode.X);
        AddButton("AutoRun", KeyCode.Q);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("Map", KeyCode.M);
        AddButton("Attack", KeyCode.Mouse0);
        AddButton("Block", KeyCode.Mouse1);
        AddButton("SecondaryAttack", KeyCode.Mouse2);
    }

    public void AddButton(string name, KeyCode key)
    {
        m_buttons[name] = key;
    }

    public string GetBoundKeyString(string name)
    {
        return m_buttons.TryGetValue(name, out KeyCode key) ? key.ToString() : name;
    }

    public static bool GetButton(string name)
    {
        return instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        return instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }
}
