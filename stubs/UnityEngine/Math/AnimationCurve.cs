// Stand-in for Unity's UnityEngine.AnimationCurve (stubs/UnityEngine/Math): held by the scripts, never evaluated.
using System;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
    }
}
