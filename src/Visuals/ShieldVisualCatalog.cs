/*
 * Records which effect lists belong to shield status effects and which prefabs they spawn, so a
 * spawned object can be recognized either by the list that created it or by its name. Lists sit in
 * a weak table, so being catalogued does not keep them alive. Names are compared ordinally after
 * removing a trailing "(Clone)". Prefabs that contain a Character or a Piece are not recorded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ImprovedMagicShield.Visuals
{
    internal sealed class ShieldVisualCatalog
    {
        private ConditionalWeakTable<EffectList, object> lists = new ConditionalWeakTable<EffectList, object>();
        private readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

        public void Clear()
        {
            // ConditionalWeakTable has no Clear method, so a fresh table replaces the old one.
            lists = new ConditionalWeakTable<EffectList, object>();
            names.Clear();
        }

        public bool Contains(EffectList list) => list != null && lists.TryGetValue(list, out _);

        public bool Contains(GameObject root)
        {
            if (!root)
                return false;
            string name = root.name;
            // Unity adds this suffix when it instantiates an object, so a spawned "Bubble(Clone)"
            // matches a recorded "Bubble".
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - "(Clone)".Length);
            return names.Contains(name);
        }

        public void Register(SE_Shield shield)
        {
            if (!shield)
                return;
            Add(shield.m_startEffects);
            Add(shield.m_hitEffects);
            Add(shield.m_breakEffects);
            Add(shield.m_stopEffects);
        }

        private void Add(EffectList list)
        {
            if (list == null || list.m_effectPrefabs == null)
                return;
            // ConditionalWeakTable.Add throws on a key that is already present, which would happen
            // when the same shield is registered twice.
            if (!Contains(list))
                lists.Add(list, new object());
            foreach (EffectList.EffectData effect in list.m_effectPrefabs)
            {
                GameObject prefab = effect?.m_prefab;
                if (Eligible(prefab))
                    names.Add(prefab.name);
            }
        }

        internal static bool Eligible(GameObject root)
            => root && !root.GetComponentInChildren<Character>(true) && !root.GetComponentInChildren<Piece>(true);
    }
}
