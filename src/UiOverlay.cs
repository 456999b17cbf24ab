using FishNet.Managing;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HowToFishPvp
{
    internal sealed class PvpButtonLabel : MonoBehaviour
    {
        private void LateUpdate()
        {
            MenuPatch.ApplyPvpLabel(gameObject);
        }
    }

    internal sealed class PvpHostButtons : MonoBehaviour
    {
        internal RectTransform CreateRt;
        internal RectTransform PvpRt;

        private Vector2 _layoutPos;
        private Vector2 _placedPos;
        private int _appliedFrame = -1;
        private const float CreateDown = 8f;
        private const float BothDown = CreateDown + 8f;

        private void OnEnable()
        {
            Canvas.willRenderCanvases += AfterCanvas;
        }

        private void OnDisable()
        {
            Canvas.willRenderCanvases -= AfterCanvas;
        }

        private void LateUpdate()
        {
            MenuPatch.ApplyPvpLabel(gameObject);
        }

        private void AfterCanvas()
        {
            PlacePair();
        }

        private void PlacePair()
        {
            if (CreateRt == null || PvpRt == null) return;
            gameObject.SetActive(true);
            int f = Time.frameCount;
            if (_appliedFrame != f)
            {
                // Create's own shifted position is not a new layout position.
                if (_appliedFrame < 0 || CreateRt.anchoredPosition != _placedPos)
                    _layoutPos = CreateRt.anchoredPosition;
                _appliedFrame = f;
            }
            PvpRt.anchorMin = CreateRt.anchorMin;
            PvpRt.anchorMax = CreateRt.anchorMax;
            PvpRt.pivot = CreateRt.pivot;
            PvpRt.sizeDelta = CreateRt.sizeDelta;
            float h = CreateRt.rect.height;
            if (h < 8f) h = 42f;
            CreateRt.anchoredPosition = _placedPos = _layoutPos + new Vector2(0f, -24f);
            PvpRt.anchoredPosition = _layoutPos + new Vector2(0f, h + 2f - BothDown);
        }
    }
}
