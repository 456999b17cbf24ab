/*
 * Forwards each collider staying in this object's trigger to the scene's MainLava through
 * TouchLava, looking the lava up on every call.
 */
using UnityEngine;

namespace HowToFishPvp
{
    internal sealed class PvpLavaKill : MonoBehaviour
    {
        private void OnTriggerStay(Collider col)
        {
            if (col == null) return;
            try
            {
                MainLava lava = FindObjectOfType<MainLava>();
                if (lava != null) lava.TouchLava(col);
            }
            catch { }
        }
    }
}
