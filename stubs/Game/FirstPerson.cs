// Stand-in for Unity Standard Assets' first-person controller on the player object
// (__SYSTEM/FPS Home/FPSController - Prince), as its IL2CPP proxy names it: only the two speeds.
using UnityEngine;

namespace Il2CppUnityStandardAssets.Characters.FirstPerson
{
    /// <summary>
    /// Unlike the real controller, this stub has no movement logic.
    /// </summary>
    public class FirstPersonController : MonoBehaviour
    {
        public float m_WalkSpeed;
        public float m_RunSpeed;
    }
}
