/*
 * Sets the display name on a creature prefab's Character to a token, and does nothing when the
 * creature, prefab, Character or token is missing or empty.
 */
using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Yuletide.Creatures
{
    internal static class MobNames
    {
        public static void Restore(Jotunn.Entities.CustomCreature creature, string token)
        {
            GameObject go = creature?.Prefab;
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null || string.IsNullOrEmpty(token))
                return;
            c.m_name = token;
            // A token without a leading $ is still assigned, but a warning is logged.
            if (!token.StartsWith("$"))
                Jotunn.Logger.LogWarning($"Yuletide: {go.name} display name '{token}' is not a $token");
        }
    }
}
