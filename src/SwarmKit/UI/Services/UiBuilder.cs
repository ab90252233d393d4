/*
 * Builds the mod's UI objects under the game's canvas: the root canvas itself, plain children with
 * a RectTransform on their parent's layer, and text labels.
 */
using Il2CppTMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SwarmKit.UI.Services;

public static class UiBuilder
{
    private static Canvas? _canvas;

    /// <summary>The game's root canvas, found once and kept while it is alive.</summary>
    public static Canvas Canvas
    {
        get
        {
            if (_canvas == null || !_canvas)
            {
                _canvas = Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.transform.parent == null);
            }
            return _canvas!;
        }
    }

    public static GameObject CreateChild(Transform parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent, false);
        child.layer = parent.gameObject.layer;
        return child;
    }

    public static TextMeshProUGUI AddLabel(Transform parent, string name, string text, float size = 24f,
        TextAlignmentOptions align = TextAlignmentOptions.Center)
    {
        var label = CreateChild(parent, name).AddComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = size;
        label.alignment = align;
        return label;
    }
}
