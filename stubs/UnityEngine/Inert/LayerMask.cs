// Stand-in for Unity's LayerMask and Gradient (stubs/UnityEngine): layer names to bits; a Gradient is only held, never evaluated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers and the project's own user layer that the scripts name (its settings are not in src).
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 }, { "planets", 8 }
        };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer;
                if (s_layers.TryGetValue(layerName, out layer)) mask |= 1 << layer;
            }
            return mask;
        }
    }

    [Serializable]
    public class Gradient
    {
    }
}
