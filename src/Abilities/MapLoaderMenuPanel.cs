/*
 * On its first frame, turns off this object's canvas and its UI raycaster so the panel neither
 * shows nor takes clicks, then logs the move.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BoplReborn.Abilities
{
    internal sealed class MapLoaderMenuPanel : MonoBehaviour
    {
        private void Start()
        {
            if (TryGetComponent(out Canvas canvas)) canvas.enabled = false;
            if (TryGetComponent(out GraphicRaycaster raycaster)) raycaster.enabled = false;
            AbilitySession.Log("map_loader_menu_moved_to_reborn");
        }
    }
}
