// Stand-in for the game's enemy HUD (the game is not rebuilt here): after each frame it puts a
// health bar over every living character near the local player, at the character's top point.
using System.Collections.Generic;
using UnityEngine;

public sealed class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 10f;
    /// <summary>Where each shown bar sits, for the host to read.</summary>
    public readonly Dictionary<Character, Vector3> m_huds = new Dictionary<Character, Vector3>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate()
    {
        m_huds.Clear();
        Player player = Player.m_localPlayer;
        if (!player) return;
        foreach (Character character in Character.GetAllCharacters())
            if (character && character != player && !character.IsDead() && Vector3.Distance(character.transform.position, player.transform.position) <= m_maxShowDistance)
                m_huds[character] = character.GetTopPoint();
    }
}
