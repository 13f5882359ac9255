// Stand-in for the Valheim game classes the plug-in touches: the item drop and its data, hit
// data's damage modifiers, the player, its equipment and the cloth wind shelter.
using System;
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public sealed class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public sealed class HitData
{
    public enum DamageType { Fire, Frost }
    public enum DamageModifier { Normal, Resistant, VeryResistant }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

public sealed class Player : MonoBehaviour { }

public sealed class VisEquipment : MonoBehaviour
{
    public Player m_playerComponent;
    public List<ColliderComponent> m_clothColliders = new List<ColliderComponent>();
}

public sealed class PlayerClothWindShelter : MonoBehaviour
{
    private Player _player;
    public void SetPlayer(Player player) => _player = player;
}
