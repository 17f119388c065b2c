/*
 * The other half of Search.Parts: the button face that every key and the text box are built on.
 */
using UnityEngine;

namespace BodyMallSearch;

internal static partial class Search
{
    private sealed partial class Parts
    {
        /// <summary>
        /// A copy of the mall's page arrow, centred at pos inside the parent and size big, so a key
        /// has the game's own border, hover and click. The copied collider is resized to the new
        /// face, or the pointer would only hit an arrow-sized patch of it.
        /// </summary>
        private GameObject Face(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = Object.Instantiate(Arrow, parent, false);
            go.name = name;
            go.SetActive(true);
            var rt = go.GetComponent<RectTransform>();
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            var box = go.GetComponent<BoxCollider>();
            if (box != null) box.size = new Vector3(size.x, size.y, box.size.z);
            return go;
        }
    }
}
