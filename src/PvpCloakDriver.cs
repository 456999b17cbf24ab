/*
 * Unity component that forwards each LateUpdate frame callback to PvpCloak.LateTick.
 */
using UnityEngine;

namespace HowToFishPvp
{
	internal sealed class PvpCloakDriver : MonoBehaviour
	{
		/// <summary>
		/// LateUpdate runs after every Update that frame.
		/// </summary>
		private void LateUpdate()
		{
			PvpCloak.LateTick();
		}
	}
}
